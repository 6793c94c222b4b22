namespace XEX26.Core;

/// <summary>
/// Výsledok analýzy .XEX súboru: hlavičky, bloky dát, počiatočné/štartovacie adresy a štatistiky.
/// </summary>
public sealed class XexFile
{
    public List<XexSegment> Segments { get; } = [];
    public List<string> Problems { get; } = [];
    public List<int> InitAddresses { get; } = [];

    public long FileSize { get; private init; }

    /// <summary>Počet hlavičiek $FFFF.</summary>
    public int HeaderCount { get; private set; }
    /// <summary>Súbor začína hlavičkou $FFFF.</summary>
    public bool StartsWithHeader { get; private set; }

    /// <summary>Posledná zapísaná RUNAD adresa ($02E0-$02E1).</summary>
    public int? RunAddress { get; private set; }
    public int? LowestAddress => Segments.Count == 0 ? null : Segments.Min(s => s.Start);
    public int? HighestAddress => Segments.Count == 0 ? null : Segments.Max(s => s.End);
    public int TotalDataBytes => Segments.Sum(s => s.Length);

    public bool IsValid => StartsWithHeader && Problems.Count == 0 && Segments.Count > 0;

    public static XexFile Load(string path)
        => Parse(File.ReadAllBytes(path));

    public static XexFile Parse(byte[] bytes)
    {
        XexFile f = new() { FileSize = bytes.Length };
        // Last bytes seen at $02E0-$02E3, kept across blocks, so a block writing only one byte of
        // a vector combines with the other byte from an earlier block.
        byte[] vectors = new byte[4];
        bool pendingHeader = false, first = true;

        foreach (XexEvent ev in XexReader.Read(bytes))
        {
            switch (ev.Kind)
            {
                case XexEventKind.Header:
                    f.HeaderCount++;
                    // Only the very first event can set this; a later $FFFF counts only in
                    // HeaderCount.
                    if (first) f.StartsWithHeader = true;
                    pendingHeader = true;
                    break;
                case XexEventKind.Block:
                    {
                        XexSegment s = new() { Index = f.Segments.Count + 1, Offset = ev.Offset, Start = ev.Start, End = ev.End, Data = ev.Data, ReadLength = ev.ReadLength, HasHeader = pendingHeader };
                        f.Segments.Add(s);
                        pendingHeader = false;
                        if (s.IsTruncated)
                            f.Problems.Add($"Blok {s.Index} je skrátený: {s.ReadLength} z {s.Length} bajtov");
                        f.TrackVectors(s, vectors);
                        break;
                    }
                case XexEventKind.InvalidRange:
                    f.Problems.Add($"Neplatné adresy {ev.Start}-{ev.End} na pozícii {ev.Offset}");
                    break;
                case XexEventKind.IncompleteAddress:
                    f.Problems.Add($"Neúplná adresa na pozícii {ev.Offset}");
                    break;
                case XexEventKind.ExtraPointers:
                    f.Problems.Add($"Nadbytočné adresy na konci súboru (pozícia {ev.Offset})");
                    break;
            }
            first = false;
        }
        if (!f.StartsWithHeader && bytes.Length > 0)
            f.Problems.Insert(0, "Chýba hlavička $FFFF");
        return f;
    }

    private void TrackVectors(XexSegment seg, byte[] vectors)
    {
        bool runW = false, initW = false;
        for (int a = Math.Max(seg.Start, 0x02E0); a <= Math.Min(seg.End, 0x02E3); a++)
        {
            vectors[a - 0x02E0] = seg.Data[a - seg.Start];
            if (a < 0x02E2) runW = true; else initW = true;
        }
        if (runW) RunAddress = vectors[0] | (vectors[1] << 8);
        // Every block touching $02E2-$02E3 appends one init address, so repeats are possible; a
        // block touching $02E0-$02E1 replaces RunAddress. Bytes missing from a truncated block
        // read as zero.
        if (initW) InitAddresses.Add(vectors[2] | (vectors[3] << 8));
    }
}
