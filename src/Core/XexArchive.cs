namespace XEX26.Core;

/// <summary>
/// Položka virtuálneho archívu XEX súboru (súbor alebo adresár).
/// </summary>
public sealed class XexArchiveEntry
{
    public required string Name { get; init; }
    public bool IsDirectory { get; init; }
    /// <summary>
    /// Directories keep this default, an empty array.
    /// </summary>
    public Func<byte[]> Content { get; init; } = () => [];
    public long Size { get; init; }
}

/// <summary>
/// Virtuálny archív XEX súboru: report, obraz pamäte a jednotlivé bloky ako <c>.bin</c> súbory.
/// </summary>
public static class XexArchive
{
    /// <summary>Vytvorí položky archívu: <c>info.txt</c>, <c>memory.bin</c> (64 kB)
    /// a adresár <c>blocks</c> s každým blokom zvlášť.</summary>
    public static List<XexArchiveEntry> Build(string path, byte[] bytes)
    {
        var xex = XexFile.Parse(bytes);
        var entries = new List<XexArchiveEntry>();

        // info.txt: UTF-8 s BOM a koncami riadkov CRLF
        byte[] report = [.. System.Text.Encoding.UTF8.GetPreamble(),
            .. System.Text.Encoding.UTF8.GetBytes(XexReport.Build(path, bytes, true).ReplaceLineEndings("\r\n"))];
        // The report is built once here, and every Content call returns that same array.
        entries.Add(new XexArchiveEntry { Name = "info.txt", Size = report.Length, Content = () => report });

        // A file without segments yields only info.txt.
        if (xex.Segments.Count == 0) return entries;

        // Unlike the other entries, this image is rebuilt on every Content call.
        entries.Add(new XexArchiveEntry { Name = "memory.bin", Size = 0x10000, Content = () => MemoryImage(xex) });
        entries.Add(new XexArchiveEntry { Name = "blocks", IsDirectory = true });
        foreach (XexSegment segment in xex.Segments)
        {
            // Block 3 loaded at $02E0-$02E1 becomes "blocks\003_02E0-02E1_RUNAD.bin". The
            // separator is always a backslash.
            string name = $"blocks\\{segment.Index:000}_{segment.Start:X4}-{segment.End:X4}{(segment.Label is null ? "" : "_" + segment.Label)}.bin";
            byte[] data = segment.Data;
            entries.Add(new XexArchiveEntry { Name = name, Size = data.Length, Content = () => data });
        }
        return entries;
    }

    /// <summary>Obraz 64 kB pamäte so všetkými segmentmi nahratými na ich adresy.</summary>
    public static byte[] MemoryImage(XexFile xex)
    {
        byte[] memory = new byte[0x10000];
        foreach (XexSegment segment in xex.Segments)
            Array.Copy(segment.Data, 0, memory, segment.Start, segment.Length);
        return memory;
    }

    /// <summary>Hlavička <c>$FFFF</c> nasledovaná platnou dvojicou počiatočnej a koncovej adresy.</summary>
    public static bool LooksLikeXex(byte[] head)
        => head.Length >= 6 && head[0] == 0xFF && head[1] == 0xFF
           && (head[2] | (head[3] << 8)) <= (head[4] | (head[5] << 8));
}
