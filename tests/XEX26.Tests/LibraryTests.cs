/*
 * Calls the library's report, archive, message translation, hex dump and command-line builders
 * directly on bytes made with the shared Xex helpers. Their text or entries are compared with
 * expected Slovak lines, byte offsets and names. Several cases trace numbers such as file
 * positions and dump limits back to the sizes of the blocks built here.
 */
using System.Text;
using XEX26.Core;
using static XEX26.Tests.Xex;

namespace XEX26.Tests;

/// <summary>The library's public calls that a caller other than xex26 uses.</summary>
public class LibraryTests
{
    static readonly string NL = Environment.NewLine;

    [Fact]
    public void Report_describes_the_file()
    {
        // Each expected line must appear whole, ending with a line break. Block 3's header lies at
        // @46 = 2 + 36 + 8. Block 1's data starts at position 6, after the 2-byte file header and
        // its 4-byte block header.
        string report = XexReport.Build("/some/dir/game.xex", Game);
        foreach (string line in new[]
        {
            "Súbor:        game.xex",
            "Veľkosť:      52 bajtov",
            "Stav:         platný binárny súbor Atari",
            "Bloky:        3 (hlavičky $FFFF: 1)",
            "Pamäť:        $02E0-$2043",
            "RUNAD:        $2000",
            "INITAD:       (žiadne)",
            "  -: 65535       [$FFFF]               BINHEAD",
            "  3:   736-737   [$02E0-$02E1]     (2) RUNAD -> 8192 [$2000]  @46",
            "$0000: ..+.............",
            "$2000: +...............",
            "Blok 1: $2000-$201F (32 bajtov), pozícia v súbore 6",
            "$2000: A9 22 8D C6 02 4C 05 20  00 00 00 00 00 00 00 00  )\".F.L. ........",
        })
        {
            Assert.Contains(line + NL, report);
        }
        // Without the hex dump, no per-block section is written.
        Assert.DoesNotContain("Blok 1:", XexReport.Build("game.xex", Game, includeHexDump: false));
    }

    /// <summary>
    /// Two one-byte blocks at $02E0 and $02E1 still make RUNAD $3000, and two INITAD blocks are
    /// listed in order. The invalid range $2010-$2000 sits at position 7, right after the 7-byte
    /// valid part.
    /// </summary>
    public static TheoryData<byte[], string, string> Reports => new()
    {
        { File(Block(0x02E0, 0x00), Block(0x02E1, 0x30), Block(0x02E2, 0x00, 0x40), Block(0x02E2, 0x10, 0x40)), "platný binárny súbor Atari", "INITAD:       $4000, $4010" },
        { File(Block(0x02E0, 0x00), Block(0x02E1, 0x30)), "platný binárny súbor Atari", "RUNAD:        $3000" },
        { [0xFF, 0xFF, 0x00, 0x20, 0x0F, 0x20, 5, 5, 5, 5], "POŠKODENÝ / neštandardný", "- Blok 1 je skrátený: 4 z 16 bajtov" },
        { Block(0x2000, 7), "POŠKODENÝ / neštandardný", "- Chýba hlavička $FFFF" },
        { [.. File(Block(0x2000, 7)), 0x10, 0x20, 0x00, 0x20], "POŠKODENÝ / neštandardný", "- Neplatné adresy 8208-8192 na pozícii 7" },
        { [.. File(Block(0x2000, 7)), 1], "POŠKODENÝ / neštandardný", "- Neúplná adresa na pozícii 7" },
        { [.. File(Block(0x2000, 7)), 0, 0x30], "POŠKODENÝ / neštandardný", "- Nadbytočné adresy na konci súboru (pozícia 7)" },
        { [1, 2, 3], "nie je XEX súbor", "- Chýba hlavička $FFFF" },
        { [0xFF, 0xFF], "nie je XEX súbor", "RUNAD:        (nenastavené)" },
    };

    [Theory]
    [MemberData(nameof(Reports))]
    public void Report_states_vectors_and_problems(byte[] bytes, string state, string line)
    {
        string report = XexReport.Build("x.xex", bytes);
        Assert.Contains("Stav:         " + state + NL, report);
        Assert.Contains(line + NL, report);
    }

    [Fact]
    public void Report_caps_the_hex_dump()
    {
        // Eighteen blocks of 65535 zeros at $0000; block 18's data starts at 2 + 17 × 65539 + 4 =
        // 1114169.
        byte[] big = File([.. Enumerable.Range(0, 18).Select(_ => Block(0, new byte[0xFFFF]))]);
        string report = XexReport.Build("big.xex", big);
        // The dump stops after the first 16-byte line of block 17, once 16 × 65535 + 16 =
        // 1,048,576 bytes are dumped; block 18 gets only its heading and the limit note.
        string seventeenth = report.Split("Blok 17:")[1].Split("Blok 18:")[0];
        Assert.Contains(NL + "$0000: 00", seventeenth);
        Assert.DoesNotContain("$0010: ", seventeenth);
        Assert.EndsWith("Blok 18: $0000-$FFFE (65535 bajtov), pozícia v súbore 1114169" + NL + "(dosiahnutý limit hex výpisu)" + NL, report);
    }

    [Fact]
    public void Archive_holds_info_memory_and_blocks()
    {
        // Entry names use backslashes, and block files carry the block's number, hex range and any
        // label.
        List<XexArchiveEntry> entries = XexArchive.Build("game.xex", Game);
        Assert.Equal(["info.txt", "memory.bin", "blocks", "blocks\\001_2000-201F.bin", "blocks\\002_2040-2043.bin", "blocks\\003_02E0-02E1_RUNAD.bin"], entries.Select(e => e.Name));
        Assert.True(entries[2].IsDirectory);

        byte[] info = entries[0].Content();
        Assert.Equal(info.Length, entries[0].Size);
        // info.txt begins with the UTF-8 byte order mark and uses only CRLF line ends.
        Assert.Equal([0xEF, 0xBB, 0xBF], info[..3]);
        Assert.DoesNotContain("\n", Encoding.UTF8.GetString(info).Replace("\r\n", ""));

        byte[] memory = entries[1].Content();
        // memory.bin is a full 64 KB image with each block at its address.
        Assert.Equal(0x10000, memory.Length);
        Assert.Equal([0, 1, 2, 3, 4, 0], memory[0x203F..0x2045]);
        Assert.Equal([0x00, 0x20], memory[0x02E0..0x02E2]);
        Assert.Equal([1, 2, 3, 4], entries[4].Content());

        // A file that is not XEX yields only info.txt.
        Assert.Equal(["info.txt"], XexArchive.Build("bad.xex", [1, 2, 3]).Select(e => e.Name));
    }

    /// <summary>
    /// True for the $FFFF header followed by a start not above its end. A start of $2001 past the
    /// end $2000, a wrong header or a missing end byte each give false.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0xFF, 0xFF, 0x00, 0x20, 0x00, 0x20 }, true)]
    [InlineData(new byte[] { 0xFF, 0xFF, 0x01, 0x20, 0x00, 0x20 }, false)]
    [InlineData(new byte[] { 0xFF, 0xFE, 0x00, 0x20, 0x00, 0x20 }, false)]
    [InlineData(new byte[] { 0xFF, 0xFF, 0x00, 0x20, 0x00 }, false)]
    public void Looks_like_xex_wants_a_header_and_an_ordered_range(byte[] head, bool expected)
    {
        Assert.Equal(expected, XexArchive.LooksLikeXex(head));
    }

    /// <summary>
    /// A known message is translated whole, sometimes with details such as the maximum or a hint to
    /// try -f; an unknown one is returned unchanged.
    /// </summary>
    [Theory]
    [InlineData("Value 70000 for word is out of range", "Hodnota 70000 pre slovo je mimo rozsahu (max. 65535)")]
    [InlineData("Value 256 is out of range", "Hodnota 256 je mimo rozsahu (max. 255)")]
    [InlineData("Invalid extraction addresses list (double -)", "Neplatný zoznam adries na extrakciu (-e): dvakrát \"-\"")]
    [InlineData("Invalid block exclusion list (range 1-9999999 too large)", "Neplatný zoznam vylúčených blokov (-x): rozsah 1-9999999 je príliš veľký")]
    [InlineData("ERROR - Corrupt file: 4 bytes of 16", "CHYBA - Poškodený súbor: načítaných 4 z 16 bajtov (skús voľbu -f)")]
    [InlineData("ERROR - Unknown label \"FOO\"", "Neznáme návestie \"FOO\"")]
    [InlineData("Unknown option: q", "Unknown option: q")]
    public void Slovak_errors_match_the_whole_message_first_pattern_wins(string english, string slovak)
    {
        Assert.Equal(slovak, SlovakMessages.Error(english));
    }

    /// <summary>
    /// The byte count is carried over only when it is written in digits; other text stays in
    /// English.
    /// </summary>
    [Theory]
    [InlineData("truncated", "skrátený")]
    [InlineData("filled", "doplnený nulami")]
    [InlineData("truncated at 6 bytes", "skrátený na 6 bajtov")]
    [InlineData("truncated at six bytes", "truncated at six bytes")]
    public void Slovak_notes(string note, string slovak)
    {
        Assert.Equal(slovak, SlovakMessages.Note(note));
    }

    [Fact]
    public void Hex_dump_pads_the_last_line_wraps_addresses_and_drops_bit_7()
    {
        // Starting at $FFF8, the second line's address wraps to $0008. The text column clears bit
        // 7, so $C1 shows as A, while $80 and $FF become control characters shown as dots.
        byte[] data = [0x41, 0xC1, 0x00, 0x7F, 0x20, 0x7E, 0x80, 0xFF, 0x30, 0x31, 0x32, 0x33, 0x34, 0x35, 0x36, 0x37, 0x61, 0x62];
        // The short line is padded with 14 × 3 + 3 = 45 spaces, so 61 62 plus padding is 50
        // characters, the same width as a full line before its text.
        Assert.Equal(
            "$FFF8: 41 C1 00 7F 20 7E 80 FF  30 31 32 33 34 35 36 37  AA.. ~..01234567" + NL +
            "$0008: 61 62" + new string(' ', 14 * 3 + 3) + "ab" + NL,
            HexDump.Format(data, 0xFFF8));
    }

    /// <summary>
    /// Flags are clustered into -rm, values with spaces are quoted, and -- precedes the files
    /// because one of them starts with a dash.
    /// </summary>
    [Fact]
    public void Command_line_clusters_flags_quotes_values_and_guards_dash_files()
    {
        FilterOptions options = new() { Include = "1,2", RemoveZeros = true, MemoryMap = true, Output = "out dir/o.xex" };
        options.Files.AddRange(["-a b.xex", "C:\\x.xex"]);
        const string expected = "xex26 -rm -i 1,2 -o \"out dir/o.xex\" -- \"-a b.xex\" C:\\x.xex";
        Assert.Equal(expected, options.ToCommandLine());

        // Clone gives the copy its own file list, so clearing it leaves the original's command
        // line intact.
        FilterOptions clone = options.Clone();
        clone.Files.Clear();
        Assert.Equal(expected, options.ToCommandLine());
        Assert.Equal("xex26 -rm -i 1,2 -o \"out dir/o.xex\"", clone.ToCommandLine());
    }
}
