namespace XEX26.Core;

/// <summary>
/// OS symboly pre Atari pomenované podľa listingu EQUATES.COM. Slúžia na pomenovanie
/// blokov podľa ich počiatočnej adresy a na nahradenie návestí v zoznamoch adries.
/// </summary>
public static class Labels
{
    /// <summary>
    /// These must keep the same values as the RUNAD and INITAD entries in Table.
    /// </summary>
    public const int RUNAD = 0x02E0;
    public const int INITAD = 0x02E2;

    /// <summary>
    /// Each address and each name must appear only once. Both dictionaries below are built with
    /// ToDictionary, which throws on a duplicate key during type initialization.
    /// </summary>
    private static readonly (string Name, int Address)[] Table =
    {
        ("RUNAD",  0x02E0), ("INITAD", 0x02E2),
        ("PORTB",  0xD301), ("BOOT",   0x0009), ("DOSVEC", 0x000A),
        ("SOUNDR", 0x0041),
        ("RAMTOP", 0x006A), ("SDMCTL", 0x022F), ("SDLSTL", 0x0230),
        ("COLDST", 0x0244), ("COLOR0", 0x02C4), ("COLOR1", 0x02C5),
        ("COLOR2", 0x02C6), ("COLOR3", 0x02C7), ("COLOR4", 0x02C8),
        ("MEMTOP", 0x02E5), ("MEMLO",  0x02E7), ("CH1",    0x02F2),
        ("CHBAS",  0x02F4), ("CH",     0x02FC), ("BASICF", 0x03F8),
        ("BANK",   0x4000), ("CARTB",  0x8000), ("CARTA",  0xA000),
        ("ATRACT", 0x004D),
    };

    private static readonly Dictionary<int, string> ByValue = Table.ToDictionary(t => t.Address, t => t.Name);

    // Vyhľadávanie podľa mena nerozlišuje veľké a malé písmená.
    private static readonly Dictionary<string, int> ByName = Table.ToDictionary(t => t.Name, t => t.Address, StringComparer.OrdinalIgnoreCase);

    /// <summary>Vracia meno návestia pre danú adresu, alebo null.</summary>
    public static string? NameOf(int address) => ByValue.GetValueOrDefault(address);

    /// <summary>Vracia adresu návestia podľa mena (bez ohľadu na veľkosť písmen).</summary>
    public static bool TryGetValue(string name, out int value) => ByName.TryGetValue(name, out value);

    /// <summary>
    /// Entries come out in table order.
    /// </summary>
    public static IReadOnlyList<(string Name, int Address)> All => Table;
}
