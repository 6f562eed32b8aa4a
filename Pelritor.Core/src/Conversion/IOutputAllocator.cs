namespace Pelritor.Core.Conversion;

/// <summary>Hands a converter the path each output of a step goes to.</summary>
public interface IOutputAllocator
{
	/// <summary>
	/// The path for the next output, with the extension given and the suffix after the name;
	/// null when the output is to be skipped (the name is taken and the preset says skip).
	/// </summary>
	string? Allocate(string extension, string? suffix = null);

	/// <summary>Where an allocated path is published in the end; the path itself unless it is staged.</summary>
	string TargetOf(string allocated) => allocated;
}
