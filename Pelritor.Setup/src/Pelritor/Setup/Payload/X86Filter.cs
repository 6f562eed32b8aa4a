namespace Pelritor.Setup.Payload;

/// Undoes the x86 converter's work on a single extracted file.
public static class X86Filter
{
    /// Restores an x86 image that was transformed in place.
    public static void Decode(Span<byte> data) => Convert(data, encoding: false);

    /// <summary>
    /// True only for 0x00 and 0xFF, the two values a near address's top byte takes when it lies
    /// within 16 MB either way of zero.
    /// </summary>
    private static bool IsMsByte(byte b) => (b + 1 & 0xFE) == 0;

    private static void Convert(Span<byte> data, bool encoding)
    {
        // Under five bytes there is no room for an opcode and its four-byte operand.
        if (data.Length < 5)
        {
            return;
        }

        // An opcode at or past this index would have its operand run off the end.
        var limit = data.Length - 4;
        uint mask = 0;

        var i = 0;
        while (true)
        {
            // A jump or call starts with the opcode; the operand has to stay
            // clear of the end.
            var found = i;
            while (found < limit && (data[found] & 0xFE) != 0xE8)
            {
                found++;
            }

            // How many bytes were skipped since the last opcode checked; the guard mask ages by
            // this count.
            var run = found - i;
            i = found;
            if (found >= limit)
            {
                return;
            }

            // Anything missed in between hides the bytes this one is guessing
            // at, so the guard has to start over from nothing.
            if (run > 2)
            {
                mask = 0;
            }
            else
            {
                // Each skipped byte shifts the earlier candidates one place further back, out of
                // the window the guard watches.
                mask >>= run;
                if (mask != 0
                    && (mask > 4 || mask == 3
                        || IsMsByte(data[found + ((int)mask >>> 1) + 1])))
                {
                    // Treated as a plain byte, this opcode joins the mask as the newest rejected
                    // candidate.
                    mask = (mask >> 1) | 4;
                    i++;
                    continue;
                }
            }

            if (IsMsByte(data[found + 4]))
            {
                var address = (uint)(
                    data[found + 4] << 24 | data[found + 3] << 16
                    | data[found + 2] << 8 | data[found + 1]);

                // Counts from the end of the five-byte instruction, so an opcode at 10 gives 15.
                var position = 5 + i;
                i += 5;

                address = encoding ? address + (uint)position : address - (uint)position;
                if (mask != 0)
                {
                    // Gives 0, 8, 16 or 24, the byte of the address to check against the bytes
                    // that came before.
                    var shift = ((int)mask & 6) << 2;
                    if (IsMsByte((byte)(address >> shift)))
                    {
                        // Flips every bit up to and including that byte, then the offset is
                        // applied a second time.
                        address ^= (256u << shift) - 1;
                        address = encoding
                            ? address + (uint)position
                            : address - (uint)position;
                    }

                    mask = 0;
                }

                data[found + 1] = (byte)address;
                data[found + 2] = (byte)(address >> 8);
                data[found + 3] = (byte)(address >> 16);
                // The top byte becomes 0x00 or 0xFF by sign, so the stored operand stays a near
                // value.
                data[found + 4] = (byte)(0u - (address >> 24 & 1));
            }
            else
            {
                mask = (mask >> 1) | 4;
                i++;
            }
        }
    }
}
