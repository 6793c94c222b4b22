/*
 * Builds a multi-line dump where each row shows a 16-bit hex address, then a fixed-width hex
 * column split after the eighth byte, then the row's bytes as characters.
 */
using System.Text;

namespace XEX26.Core;

/// <summary>
/// Formátuje binárne dáta ako hex dump s ASCII okrajom.
/// </summary>
public static class HexDump
{
    public static string Format(byte[] data, int address, int bytesPerLine = 16)
    {
        var sb = new StringBuilder(data.Length * 5);
        for (int offset = 0; offset < data.Length; offset += bytesPerLine)
        {
            int chunk = Math.Min(bytesPerLine, data.Length - offset);
            // The address is masked to 16 bits, so address 0xFFF8 with offset 16 prints $0008.
            sb.Append('$').Append(((address + offset) & 0xFFFF).ToString("X4")).Append(": ");
            for (int i = 0; i < bytesPerLine; i++)
            {
                if (i < chunk) sb.Append(data[offset + i].ToString("X2")).Append(' ');
                else sb.Append("   ");
                if (i == 7) sb.Append(' ');
            }
            sb.Append(' ');
            for (int i = 0; i < chunk; i++) sb.Append(ToChar(data[offset + i]));
            sb.AppendLine();
        }
        return sb.ToString();
    }

    public static char ToChar(byte b)
    {
        // Bit 7 is dropped before the printable test, so 0xC1 shows as 'A' and 0x9B as '.'.
        int c = b & 0x7F;
        return c >= 32 && c < 127 ? (char)c : '.';
    }
}
