namespace Pelritor.Core.Gallery;

/// <summary>Decodes a gallery picture fully, to confirm what its header says.</summary>
public interface IGalleryImageDecoder
{
	GalleryImageDecode Decode(byte[] data);
}
