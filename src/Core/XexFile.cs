/*
 * Turns a .XEX image into an XexFile summary by walking the events from XexReader.Read. Header
 * events are counted, block events become numbered segments, and malformed or truncated input is
 * recorded as Problems text instead of being thrown. As segments are added, bytes that land on the
 * RUNAD/INITAD vectors update RunAddress and InitAddresses in load order.
 */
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

    /// <summary>
    /// An empty file, or one whose first event isn't a $FFFF header, is never valid.
    /// </summary>
    public bool IsValid => StartsWithHeader && Problems.Count == 0 && Segments.Count > 0;

    public static XexFile Load(string path)
        => Parse(File.ReadAllBytes(path));

    public static XexFile Parse(byte[] bytes)
    {
        XexFile xex = new() { FileSize = bytes.Length };
        byte[] vectors = new byte[4];
        bool pendingHeader = false, first = true;

        foreach (XexEvent ev in XexReader.Read(bytes))
        {
            switch (ev.Kind)
            {
                case XexEventKind.Header:
                    xex.HeaderCount++;
                    // Only the very first event can set this, because first is cleared after every
                    // event of any kind.
                    if (first) xex.StartsWithHeader = true;
                    // The next block takes this flag, so HasHeader marks a segment that directly
                    // follows one or more headers.
                    pendingHeader = true;
                    break;
                case XexEventKind.Block:
                    {
                        XexSegment segment = new() { Index = xex.Segments.Count + 1, Offset = ev.Offset, Start = ev.Start, End = ev.End, Data = ev.Data, ReadLength = ev.ReadLength, HasHeader = pendingHeader };
                        xex.Segments.Add(segment);
                        pendingHeader = false;
                        if (segment.IsTruncated)
                            xex.Problems.Add($"Blok {segment.Index} je skrátený: {segment.ReadLength} z {segment.Length} bajtov");
                        xex.TrackVectors(segment, vectors);
                        break;
                    }
                case XexEventKind.InvalidRange:
                    xex.Problems.Add($"Neplatné adresy {ev.Start}-{ev.End} na pozícii {ev.Offset}");
                    break;
                case XexEventKind.IncompleteAddress:
                    xex.Problems.Add($"Neúplná adresa na pozícii {ev.Offset}");
                    break;
                case XexEventKind.ExtraPointers:
                    xex.Problems.Add($"Nadbytočné adresy na konci súboru (pozícia {ev.Offset})");
                    break;
            }
            first = false;
        }
        // This is inserted at the front so it is reported first. Empty input yields no events and
        // no problem, but it is still invalid.
        if (!xex.StartsWithHeader && bytes.Length > 0)
            xex.Problems.Insert(0, "Chýba hlavička $FFFF");
        return xex;
    }

    /// <summary>
    /// One vectors array serves a whole Parse call, so a byte written by one segment combines with
    /// a byte set earlier. For example, $00 at RUNAD and then $20 at RUNAD+1 in a later segment
    /// give RunAddress $2000. Each segment that touches the INITAD bytes appends one entry.
    /// </summary>
    private void TrackVectors(XexSegment segment, byte[] vectors)
    {
        bool runWritten = false, initWritten = false;
        // The loop covers only the overlap with the four bytes RUNAD..INITAD+1, and it runs zero
        // times for any other segment.
        for (int a = Math.Max(segment.Start, Labels.RUNAD); a <= Math.Min(segment.End, Labels.INITAD + 1); a++)
        {
            vectors[a - Labels.RUNAD] = segment.Data[a - segment.Start];
            if (a < Labels.INITAD) runWritten = true; else initWritten = true;
        }
        if (runWritten) RunAddress = vectors[0] | (vectors[1] << 8);
        if (initWritten) InitAddresses.Add(vectors[2] | (vectors[3] << 8));
    }
}
