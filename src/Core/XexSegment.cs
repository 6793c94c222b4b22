namespace XEX26.Core;

/// <summary>
/// Jeden blok (segment) súboru <c>.xex</c> s počiatočnou a koncovou adresou a dátami.
/// </summary>
public sealed class XexSegment
{
    /// <summary>Poradové číslo bloku v súbore.</summary>
    public int Index { get; init; }

    /// <summary>Offset začiatku adries bloku v súbore.</summary>
    public long Offset { get; init; }

    /// <summary>Offset prvého bajtu dát bloku.</summary>
    public long DataOffset => Offset + 4;

    /// <summary>Počiatočná adresa bloku.</summary>
    public int Start { get; init; }

    /// <summary>Koncová adresa bloku.</summary>
    public int End { get; init; }

    /// <summary>Počet skutočne načítaných bajtov.</summary>
    public int ReadLength { get; init; }

    /// <summary>Či blok začína hlavičkou <c>$FFFF</c>.</summary>
    public bool HasHeader { get; init; }

    /// <summary>Dĺžka segmentu v bajtoch.</summary>
    public int Length => End - Start + 1;

    /// <summary>Či sa načítalo menej bajtov, ako udávajú adresy bloku.</summary>
    public bool IsTruncated => ReadLength < Length;

    /// <summary>Návestie počiatočnej adresy, ak existuje (pozri <see cref="Labels"/>).</summary>
    public string? Label => Labels.NameOf(Start);

    /// <summary>Popis bloku podľa adries a dát.</summary>
    public string Description => BlockFormatter.Describe(Start, End, Data);

    /// <summary>Dáta bloku.</summary>
    public byte[] Data { get; init; } = [];
}
