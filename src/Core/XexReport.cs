/*
 * Builds a plain-text report of an Atari binary (XEX) file with Slovak labels. XexFile.Parse
 * supplies the summary: status, problems, block and header counts, address range, RUNAD and
 * INITAD. XexReader.Read is then run separately over the same bytes to list every event in file
 * order. A 16×16 map of 256-byte memory pages follows, and optionally a hex dump of each segment,
 * limited in total size.
 */
using System.Text;

namespace XEX26.Core;

public static class XexReport
{
    /// <summary>
    /// Total bytes hex-dumped across all segments (1 MiB); once reached, later segments get only
    /// their heading line.
    /// </summary>
    public const int MaxDumpBytes = 1024 * 1024;

    public static string Build(string fileName, byte[] bytes, bool includeHexDump = true)
    {
        var xex = XexFile.Parse(bytes);
        var sb = new StringBuilder();
        sb.AppendLine($"Súbor:        {Path.GetFileName(fileName)}");
        sb.AppendLine($"Veľkosť:      {bytes.Length} bajtov");
        // Three-way status: valid; not valid but with at least one segment means damaged or
        // non-standard; no segments at all means not an XEX file.
        sb.AppendLine($"Stav:         {(xex.IsValid ? "platný binárny súbor Atari" : xex.Segments.Count > 0 ? "POŠKODENÝ / neštandardný" : "nie je XEX súbor")}");
        foreach (var p in xex.Problems)
            sb.AppendLine($"              - {p}");
        sb.AppendLine($"Bloky:        {xex.Segments.Count} (hlavičky $FFFF: {xex.HeaderCount})");
        sb.AppendLine($"Bajty dát:    {xex.TotalDataBytes}");
        // The memory range line is written only when both bounds have values.
        if (xex.LowestAddress is { } lo && xex.HighestAddress is { } hi)
            sb.AppendLine($"Pamäť:        {BlockFormatter.Hex(lo)}-{BlockFormatter.Hex(hi)}");
        sb.AppendLine($"RUNAD:        {(xex.RunAddress is { } r ? BlockFormatter.Hex(r) : "(nenastavené)")}");
        sb.AppendLine($"INITAD:       {(xex.InitAddresses.Count > 0 ? string.Join(", ", xex.InitAddresses.Select(BlockFormatter.Hex)) : "(žiadne)")}");

        sb.AppendLine();
        sb.AppendLine("Bloky (výpis xex26, @ = pozícia v súbore):");
        var blockNumber = 0;
        foreach (var ev in XexReader.Read(bytes))
        {
            switch (ev.Kind)
            {
                case XexEventKind.Header:
                    sb.AppendLine(BlockFormatter.HeaderLine());
                    break;
                case XexEventKind.Block:
                    // Only Block events advance the counter, starting at 1, so headers and error
                    // events take no number.
                    blockNumber++;
                    sb.Append(BlockFormatter.BlockLine(blockNumber, ev.Start, ev.End, ev.Data,
                        ev.IsTruncated ? $"skrátený na {ev.ReadLength} bajtov" : null));
                    // Append was used for the block text, so the file offset ends up on the same
                    // line.
                    sb.AppendLine($"  @{ev.Offset}");
                    break;
                case XexEventKind.InvalidRange:
                    sb.AppendLine($"-: {ev.Start}-{ev.End} [{BlockFormatter.Hex(ev.Start)}-{BlockFormatter.Hex(ev.End)}] neplatné adresy, zvyšok súboru sa ignoruje");
                    break;
                case XexEventKind.IncompleteAddress:
                    sb.AppendLine("Neúplná adresa na konci súboru");
                    break;
                case XexEventKind.ExtraPointers:
                    sb.AppendLine("Nadbytočné adresy na konci súboru");
                    break;
            }
        }

        sb.AppendLine();
        AppendMemoryMap(sb, xex);

        if (includeHexDump)
        {
            var included = 0;
            foreach (var segment in xex.Segments)
            {
                sb.AppendLine();
                sb.AppendLine($"Blok {segment.Index}: {BlockFormatter.Hex(segment.Start)}-{BlockFormatter.Hex(segment.End)} ({segment.Length} bajtov){(segment.Label is null ? "" : " " + segment.Label)}, pozícia v súbore {segment.DataOffset}");
                // The heading is still written for every segment after the budget runs out; only
                // the data is skipped.
                if (included >= MaxDumpBytes)
                {
                    sb.AppendLine("(dosiahnutý limit hex výpisu)");
                    continue;
                }
                // Example: with 1,048,000 bytes already included and a 1,000-byte segment,
                // 1,049,000 exceeds 1,048,576, so only the first 576 bytes are dumped and included
                // reaches the limit exactly.
                var data = segment.Data.Length + included > MaxDumpBytes
                    ? segment.Data[..(MaxDumpBytes - included)]
                    : segment.Data;
                // Rows of 16 bytes, labelled with memory addresses starting at the segment's load
                // address.
                sb.Append(HexDump.Format(data, segment.Start, 16));
                included += data.Length;
            }
        }
        return sb.ToString();
    }

    private static void AppendMemoryMap(StringBuilder sb, XexFile xex)
    {
        // 256 pages of 256 bytes; '#' = fully covered, '+' = partially covered, '.' = free.
        var pageCoverage = new int[256];
        // Marks addresses already counted so overlapping segments don't count twice; without it a
        // page's count could exceed 256 and miss the exact-256 test for '#'.
        var counted = new bool[65536];
        foreach (var segment in xex.Segments)
        {
            for (var address = segment.Start; address <= segment.End; address++)
            {
                if (counted[address]) continue;
                counted[address] = true;
                // The high byte of the address is its page, e.g. $2345 falls in page $23.
                pageCoverage[address >> 8]++;
            }
        }

        sb.AppendLine("Mapa pamäte (znak = stránka 256 bajtov; # plná, + čiastočná, . voľná):");
        sb.AppendLine("       0123456789ABCDEF");
        for (var row = 0; row < 16; row++)
        {
            // Each row covers 16 pages (4 KiB), and the column is the page's low hex digit.
            sb.Append($"${row:X1}000: ");
            for (var col = 0; col < 16; col++)
            {
                var covered = pageCoverage[row * 16 + col];
                sb.Append(covered == 256 ? '#' : covered > 0 ? '+' : '.');
            }
            sb.AppendLine();
        }
    }
}
