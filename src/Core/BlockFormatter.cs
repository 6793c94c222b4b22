/*
 * Formats the text lines that describe loader blocks. BlockLine builds a padded prefix with the
 * index, the decimal and hex address range and the length. It then adds a name from Labels.NameOf
 * when that returns one, a content summary from Describe, and an optional message. Hex masks every
 * value to 16 bits.
 */
using System.Text;

namespace XEX26.Core;

/// <summary>Renders one loader block.</summary>
public static class BlockFormatter
{
    /// <summary>
    /// Only the low 16 bits are kept, so -1 renders as $FFFF and 0x10000 as $0000.
    /// </summary>
    public static string Hex(int value) => "$" + (value & 0xFFFF).ToString("X4", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The synthetic "binary load header" block every file carries.</summary>
    public static string HeaderLine() => $"  -: {0xFFFF,-11} [{Hex(0xFFFF)}]               BINHEAD";

    public static string BlockLine(int index, int start, int end, byte[] data, string? message = null)
    {
        // The range is inclusive at both ends: start 0x2000 and end 0x2001 give a length of 2.
        var length = end - start + 1;
        var line = new StringBuilder();
        line.Append($"{index,3}: {start,5}-{end,-5} [{Hex(start)}-{Hex(end)}] {"(" + length + ")",7}");
        var name = Labels.NameOf(start);
        if (name is not null) line.Append(' ').Append(name);
        line.Append(' ').Append(Describe(start, end, data));
        if (!string.IsNullOrEmpty(message)) line.Append(' ').Append(message);
        return line.ToString();
    }

    public static string DataOnlyLine(int index, int length) => $"{index}: ({length})";

    /// <summary>
    /// Length 1 shows the first byte in decimal, hex and 8-digit binary. Length 2 reads the first
    /// two bytes as a little-endian word, so 0x00, 0x20 give 8192 [$2000]. Bytes missing from data
    /// count as 0.
    /// </summary>
    public static string Describe(int start, int end, byte[] data)
    {
        var length = end - start + 1;
        var first = data.Length > 0 ? data[0] : (byte)0;
        var second = data.Length > 1 ? data[1] : (byte)0;
        return length switch
        {
            1 => $"= {first} [${first:X2}] '{Convert.ToString(first, 2).PadLeft(8, '0')}'",
            2 => $"-> {(first | (second << 8))} [{Hex(first | (second << 8))}]",
            _ => "<- CODE/DATA",
        };
    }
}
