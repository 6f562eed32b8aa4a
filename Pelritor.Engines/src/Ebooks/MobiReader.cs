using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;
using Pelritor.Core.Conversion;
using Pelritor.Engines.Hwp.Hwpx;

namespace Pelritor.Engines.Ebooks;

/// <summary>
/// Reads a MOBI / AZW / AZW3 / PRC book (a Palm database): its text records, uncompressed or PalmDOC-compressed,
/// joined into its HTML, its pictures from their records, its title and EXTH metadata. Encrypted (DRM) books and
/// Huffman-compressed ones are refused.
/// </summary>
internal static partial class MobiReader
{
    private const long MaxBytes = 512L * 1024 * 1024;

    public static Book ReadBook(string path, string work, CancellationToken cancellationToken)
    {
        var file = new FileInfo(path);
        if (file.Length > MaxBytes) throw new ConversionRefusedException("error.document_too_large");
        var data = File.ReadAllBytes(path);
        if (data.Length < 78) throw new InvalidDataException("The file is no MOBI book.");
        int count = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(76));
        var offsets = new int[count + 1];
        for (var i = 0; i < count; i++)
            offsets[i] = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(78 + i * 8));
        offsets[count] = data.Length;
        byte[] Record(int index) => index < 0 || index >= count || offsets[index] > offsets[index + 1] || offsets[index + 1] > data.Length
            ? [] : data[offsets[index]..offsets[index + 1]];

        var header = Record(0);
        if (header.Length < 16) throw new InvalidDataException("The MOBI book has no header.");
        int compression = BinaryPrimitives.ReadUInt16BigEndian(header);
        int textRecords = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(8));
        if (BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(12)) != 0) throw new ConversionRefusedException("error.ebook_drm");
        if (compression is not (1 or 2)) throw new ConversionRefusedException("error.ebook_unsupported_compression");

        var mobi = header.Length >= 24 && Encoding.ASCII.GetString(header, 16, 4) == "MOBI";
        var headerLength = mobi ? (int)BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(20)) : 0;
        var encoding = mobi && BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(28)) == 65001 ? Encoding.UTF8 : Encoding.Latin1;
        var title = mobi && header.Length >= 92 ? Slice(header, (int)BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(84)), (int)BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(88))) : null;
        var firstImage = mobi && header.Length >= 112 ? (int)BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(108)) : -1;
        var trailing = mobi && headerLength >= 0xE4 && header.Length >= 0xF4 ? BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(0xF2)) : 0;

        var text = new MemoryStream();
        for (var i = 1; i <= textRecords && i < count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var record = Record(i);
            record = record[..Math.Max(0, record.Length - TrailingSize(record, trailing))];
            var part = compression == 2 ? PalmDoc(record) : record;
            if (text.Length + part.Length > MaxBytes) throw new ConversionRefusedException("error.document_too_large");
            text.Write(part);
        }
        var html = encoding.GetString(text.ToArray());

        var metadata = new BookMetadata { Title = title is null ? null : encoding.GetString(title) };
        if (mobi && header.Length >= 132 && (BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(128)) & 0x40) != 0)
            Exth(header, 16 + headerLength, encoding, metadata);

        // Pictures are referred to by record number (recindex, counted from one at the first picture record).
        var media = EbookFiles.NewFolder(work, "mobi");
        html = RecIndex().Replace(html, match =>
        {
            if (firstImage < 0 || !int.TryParse(match.Groups[2].Value, out var index)) return match.Value;
            var bytes = Record(firstImage + index - 1);
            var extension = bytes is [0xFF, 0xD8, ..] ? ".jpg" : bytes is [0x89, 0x50, ..] ? ".png" : bytes is [0x47, 0x49, ..] ? ".gif" : null;
            if (extension is null) return match.Value;
            var name = $"image{index:00000}{extension}";
            File.WriteAllBytes(Path.Combine(media, name), bytes);
            return match.Groups[1].Value + "src=\"" + name + "\"";
        });
        var content = HtmlReader.Parse(html, new HtmlReadOptions { BaseFolder = media, MediaFolder = media, ResourceRoot = media }, true);
        var document = HtmlReader.ToDocument(content);
        document.Title = metadata.Title;
        return new Book(document, metadata);
    }

    [GeneratedRegex(@"(<img\b[^>]*?)recindex=[""']?0*(\d+)[""']?", RegexOptions.IgnoreCase)]
    private static partial Regex RecIndex();

    private static byte[]? Slice(byte[] bytes, int offset, int length) =>
        offset >= 0 && length is > 0 and < 4096 && offset + length <= bytes.Length ? bytes[offset..(offset + length)] : null;

    /// <summary>EXTH records: 100 author, 103 description, 503 updated title, 524 language.</summary>
    private static void Exth(byte[] header, int at, Encoding encoding, BookMetadata metadata)
    {
        if (at + 12 > header.Length || Encoding.ASCII.GetString(header, at, 4) != "EXTH") return;
        var records = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(at + 8));
        var position = at + 12;
        for (var i = 0; i < records && position + 8 <= header.Length; i++)
        {
            var type = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(position));
            var length = (int)BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(position + 4));
            if (length < 8 || position + length > header.Length) return;
            var value = encoding.GetString(header, position + 8, length - 8).Trim();
            switch (type)
            {
                case 100: metadata.Authors.Add(value); break;
                case 103: metadata.Description = value; break;
                case 503: metadata.Title = value; break;
                case 524: metadata.Language = value; break;
            }
            position += length;
        }
    }

    /// <summary>The bytes the reader's extra data flags say a text record carries after its text.</summary>
    private static int TrailingSize(byte[] record, int flags)
    {
        var size = 0;
        for (var bit = 15; bit > 0; bit--)
        {
            if ((flags & (1 << bit)) == 0) continue;
            // A backward-read variable-width size: seven bits a byte, the first byte read (the last in the record) flagged.
            int value = 0, shift = 0, end = record.Length - size;
            while (end > 0)
            {
                var b = record[end - 1];
                value |= (b & 0x7F) << shift;
                shift += 7;
                end--;
                if ((b & 0x80) != 0 || shift >= 28) break;
            }
            size += value;
        }
        if ((flags & 1) != 0 && record.Length - size - 1 >= 0)
            size += (record[record.Length - size - 1] & 3) + 1;
        return Math.Clamp(size, 0, record.Length);
    }

    /// <summary>PalmDOC's LZ77: literals, runs of copied bytes, back references and space-plus-character pairs.</summary>
    private static byte[] PalmDoc(byte[] input)
    {
        var output = new List<byte>(input.Length * 2);
        for (var i = 0; i < input.Length;)
        {
            var c = input[i++];
            if (c is >= 1 and <= 8)
            {
                for (var k = 0; k < c && i < input.Length; k++) output.Add(input[i++]);
            }
            else if (c < 0x80) output.Add(c);
            else if (c >= 0xC0)
            {
                output.Add((byte)' ');
                output.Add((byte)(c ^ 0x80));
            }
            else if (i < input.Length)
            {
                var pair = (c << 8) | input[i++];
                var distance = (pair >> 3) & 0x7FF;
                var length = (pair & 7) + 3;
                if (distance == 0 || distance > output.Count) continue;
                for (var k = 0; k < length; k++) output.Add(output[^distance]);
            }
        }
        return [.. output];
    }
}
