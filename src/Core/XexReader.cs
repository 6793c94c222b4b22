namespace XEX26.Core;

/// <summary>
/// Jedna udalosť pri čítaní XEX súboru.
/// </summary>
public sealed class XexEvent
{
    public XexEventKind Kind { get; init; }
    /// <summary>Pozícia v súbore, na ktorej udalosť začína.</summary>
    public long Offset { get; init; }
    /// <summary>Začiatočná adresa ($FFFF pri hlavičke).</summary>
    public int Start { get; init; }
    /// <summary>Koncová adresa ($FFFF pri hlavičke).</summary>
    public int End { get; init; }
    /// <summary>Dáta bloku; prázdne pri ostatných udalostiach.</summary>
    public byte[] Data { get; init; } = [];
    /// <summary>Koľko bajtov bloku sa skutočne načítalo zo súboru.</summary>
    public int ReadLength { get; init; }
    /// <summary>Neúplná je koncová adresa (true), nie začiatočná (false).</summary>
    public bool InEndAddress { get; init; }

    public int Length => End - Start + 1;
    /// <summary>Blok, ktorému chýbajú dáta, lebo súbor skončil skôr.</summary>
    public bool IsTruncated => Kind == XexEventKind.Block && ReadLength < Length;
}

/// <summary>
/// Parser XEX súboru nad poľom bajtov; vracia hlavičky, bloky a chyby ako udalosti.
/// </summary>
public static class XexReader
{
    /// <summary>Prechádza udalosti v súbore <paramref name="file"/>.</summary>
    public static IEnumerable<XexEvent> Read(byte[] file)
    {
        long pos = 0;
        while (true)
        {
            long offset = pos;
            if (!TryWord(file, ref pos, out int start, out var partial))
            {
                if (partial) yield return new XexEvent { Kind = XexEventKind.IncompleteAddress, Offset = offset };
                yield break;
            }

            // Any start word of $FFFF is a header, at any position; no end word is read after it,
            // so a block can never start at $FFFF.
            if (start == 0xFFFF) // $FFFF hlavička
            {
                yield return new XexEvent { Kind = XexEventKind.Header, Offset = offset, Start = start, End = start };
                continue;
            }

            if (!TryWord(file, ref pos, out int end, out partial))
            {
                // With one byte left this reports IncompleteAddress and then ExtraPointers; with
                // none left only ExtraPointers, e.g. a file ending right after a start word.
                if (partial)
                    yield return new XexEvent { Kind = XexEventKind.IncompleteAddress, Offset = offset, InEndAddress = true, Start = start };

                yield return new XexEvent { Kind = XexEventKind.ExtraPointers, Offset = offset, Start = start };
                yield break;
            }

            // Reading stops here, so nothing after a reversed range is reported; end equal to
            // start is a one-byte block.
            if (end < start)
            {
                yield return new XexEvent { Kind = XexEventKind.InvalidRange, Offset = offset, Start = start, End = end };
                yield break;
            }

            int len = end - start + 1;
            // A short file yields a block whose ReadLength is below Length; the missing tail stays
            // zero in Data. Example: $2000-$20FF needs 256 bytes; with 100 left, ReadLength is
            // 100.
            int take = (int)Math.Min(len, file.Length - pos);
            byte[] data = new byte[len];
            Array.Copy(file, pos, data, 0, take);
            pos += take;
            yield return new XexEvent { Kind = XexEventKind.Block, Offset = offset, Start = start, End = end, Data = data, ReadLength = take };
        }
    }

    /// <summary>Prečíta 16-bitové slovo (little endian) do <paramref name="value"/>; false, ak zostávajú menej ako dva bajty.</summary>
    private static bool TryWord(byte[] file, ref long pos, out int value, out bool partial)
    {
        long remaining = file.Length - pos;
        partial = remaining == 1;
        if (remaining < 2)
        {
            // Moving to the end makes every later read fail as well.
            pos = file.Length;
            value = 0;
            return false;
        }
        value = file[pos] | (file[pos + 1] << 8);
        pos += 2;
        return true;
    }
}
