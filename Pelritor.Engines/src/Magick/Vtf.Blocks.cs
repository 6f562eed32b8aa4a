/*
 * Expands a DXT1, DXT3 or DXT5 image into RGBA, four bytes a pixel. The source is read block after
 * block, one row of blocks at a time, and each 4×4 block writes the pixels it covers from its
 * colour indices and, for DXT3 and DXT5, its alpha.
 */
using System.Buffers.Binary;

namespace Pelritor.Engines.Magick;

internal static partial class Vtf
{
    /// <summary>
    /// Decodes DXT1/3/5 4×4 blocks into RGBA <paramref name="pixels"/>; texels past the picture's edge are dropped.
    /// </summary>
    static void DecodeBlocks(ReadOnlySpan<byte> source, Format format, int width, int height, Span<byte> pixels)
    {
        // A DXT1 block holds only its 8-byte colour half, while DXT3 and DXT5 put 8 bytes of alpha
        // before it.
        var blockBytes = format is Format.Dxt1 or Format.Dxt1OneBitAlpha ? 8 : 16;
        Span<byte> colours = stackalloc byte[16];
        Span<byte> alphas = stackalloc byte[8];
        var offset = 0;
        for (var by = 0; by < Blocks(height); by++)
        {
            for (var bx = 0; bx < Blocks(width); bx++)
            {
                var block = source.Slice(offset, blockBytes);
                offset += blockBytes;
                var colour = blockBytes == 8 ? block : block[8..];
                // Only DXT1 knows the three-colour mode with a transparent fourth entry.
                Palette(colour, colours, threeColourMode: blockBytes == 8);
                // Bytes 4 to 7 of the colour half hold sixteen 2-bit palette indices, and texel t
                // uses bits 2t and 2t+1.
                var indices = BinaryPrimitives.ReadUInt32LittleEndian(colour[4..]);
                ulong alphaBits = 0;
                if (format == Format.Dxt5)
                {
                    AlphaPalette(block[0], block[1], alphas);
                    // The six bytes after the two alpha endpoints form 48 bits, three for each
                    // texel.
                    for (var i = 0; i < 6; i++)
                    {
                        alphaBits |= (ulong)block[2 + i] << (8 * i);
                    }
                }

                for (var texel = 0; texel < 16; texel++)
                {
                    int x = (bx * 4) + (texel & 3), y = (by * 4) + (texel >> 2);
                    // Edge blocks can reach past the picture: with width 6 the second block column
                    // covers x 4 to 7, so x 6 and 7 are skipped.
                    if (x >= width || y >= height)
                    {
                        continue;
                    }

                    var entry = (int)((indices >> (2 * texel)) & 3);
                    var target = pixels.Slice((int)(((long)y * width + x) * 4), 4);
                    colours.Slice(entry * 4, 4).CopyTo(target);
                    if (format == Format.Dxt3)
                    {
                        // DXT3 stores alpha as two texels to a byte, so even texels take the low
                        // nibble and odd texels the high one.
                        target[3] = Nibble(block[texel / 2] >> (4 * (texel & 1)));
                    }
                    else if (format == Format.Dxt5)
                    {
                        target[3] = alphas[(int)((alphaBits >> (3 * texel)) & 7)];
                    }
                }
            }
        }
    }
}
