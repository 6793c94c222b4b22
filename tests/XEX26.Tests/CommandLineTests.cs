/*
 * Runs the command-line program in process through the shared Xex helpers, which capture its exit
 * code, output text, error text and written bytes. Tests cover listing, block selection,
 * splitting, extraction, relocation, appended values, merging, zero removal, raw modes, repair and
 * errors. Expected files are assembled with Block and File from the Game sample, so each assertion
 * compares whole byte arrays. The error cases also confirm that SlovakMessages translates each
 * library message.
 */
using XEX26.Core;
using static XEX26.Tests.Xex;

namespace XEX26.Tests;

/// <summary>The jobs of the xex26 command line, run through Program.Run on XEX files made here.</summary>
public class CommandLineTests
{
    /// <summary>
    /// Expected text uses the platform's line ending.
    /// </summary>
    static readonly string NL = Environment.NewLine;

    [Theory]
    [InlineData(new string[0], true)]
    [InlineData(new[] { "--help" }, true)]
    [InlineData(new[] { "--version" }, false)]
    public void Help_and_version(string[] args, bool usage)
    {
        // Help and version both exit 0 and print the version line; only the usage text differs.
        var (code, output, _) = Xex26(args);
        Assert.Equal(0, code);
        Assert.Contains(" version 1.0.10" + NL + "Author: ", output);
        Assert.Equal(usage, output.Contains("Usage: ") && output.Contains("-o NEW.XEX"));
    }

    [Fact]
    public void Lists_headers_and_blocks_of_every_file()
    {
        string game = Write(Game), second = Write(File(Block(0x022F, 0x22)));
        // Without -o the files are only analysed; block numbers run on across files, so the second
        // file's only block is 4.
        var (code, output, _) = Xex26(game, second);
        Assert.Equal(0, code);
        // The SDMCTL line shows 34 as $22 and in binary as 00100010.
        Assert.Equal(string.Join(NL,
            $"Analyzing \"{game}\"...",
            "  -: 65535       [$FFFF]               BINHEAD",
            "  1:  8192-8223  [$2000-$201F]    (32) <- CODE/DATA",
            "  2:  8256-8259  [$2040-$2043]     (4) <- CODE/DATA",
            "  3:   736-737   [$02E0-$02E1]     (2) RUNAD -> 8192 [$2000]",
            $"Analyzing \"{second}\"...",
            "  -: 65535       [$FFFF]               BINHEAD",
            "  4:   559-559   [$022F-$022F]     (1) SDMCTL = 34 [$22] '00100010'",
            ""), output);
    }

    /// <summary>
    /// Blocks are 1-based on the command line and 0-based in the expected arrays: 3,2-1,2 expands
    /// to 3,2,1,2, so a descending range runs backwards and a repeated block is written twice.
    /// </summary>
    [Theory]
    [InlineData("-i 3,2-1,2", new[] { 2, 1, 0, 1 })]
    [InlineData("-x 2", new[] { 0, 2 })]
    public void Selects_and_excludes_blocks(string options, int[] blocks)
    {
        byte[][] all = [Code1, Code2, Run];
        Assert.Equal(File([.. blocks.Select(b => all[b])]), Output(options, Game));
    }

    [Fact]
    public void Splits_blocks_at_addresses_and_ranges()
    {
        // A single address splits before it, and a range splits at its start and after its end, so
        // $2008 and $2010-$2017 cut the 32-byte block into four 8-byte blocks.
        Assert.Equal(
            File(Block(0x2000, Code[..8]), Block(0x2008, Code[8..16]), Block(0x2010, Code[16..24]), Block(0x2018, Code[24..]), Code2, Run),
            Output("-s $2008,$2010-$2017", Game));
    }

    [Fact]
    public void Extracts_ranges_from_memory_an_open_one_up_to_the_next_start()
    {
        // $2040 has no end, so it runs up to the next start, $2042, and takes bytes 1 and 2;
        // $2004-$2007 takes Code[4..8].
        Assert.Equal(
            File(Block(0x2004, Code[4..8]), Block(0x2040, 1, 2), Block(0x2042, 3)),
            Output("-e $2004-$2007,$2040,$2042-$2042", Game));
    }

    [Fact]
    public void New_addresses_truncate_into_the_next_range_and_fill_with_zeros()
    {
        // Block 1 fills $4000-$400F with 16 bytes, and its remaining 16 continue at $4010. Block 2
        // has 4 bytes for the 8-byte range $5000-$5007, so four zeros pad it.
        Assert.Equal(
            File(Block(0x4000, Code[..16]), Block(0x4010, Code[16..]), Block(0x5000, 1, 2, 3, 4, 0, 0, 0, 0)),
            Output("-a $4000-$400F,$5000-$5007 -i 1,2", Game));
    }

    [Fact]
    public void Appends_bytes_and_words_without_an_input_file()
    {
        // With no input file only the new blocks are written. RAMTOP resolves to $006A. A value
        // without its own address ($C0, 12288) goes to the next byte or word, $006B and $02E2.
        // Words are stored low byte first.
        Assert.Equal(
            File(Block(0x022F, 0), Block(0x006A, 0x80), Block(0x006B, 0xC0), Block(0x02E0, 0x00, 0x20), Block(0x02E2, 0x00, 0x30)),
            Output("-v 559=0,RAMTOP=$80,$C0 -w runad=$2000,12288"));
    }

    [Theory]
    [InlineData("32", true)]
    [InlineData("31", false)]
    public void Merges_blocks_whose_gap_is_at_most_the_fill(string fill, bool merged)
    {
        // The gap between $201F and $2040 is 32 bytes, so -z 32 joins the blocks with 32 zeros
        // while -z 31 leaves the file unchanged.
        byte[] expected = merged ? File(Block(0x2000, [.. Code, .. new byte[32], 1, 2, 3, 4]), Run) : Game;
        Assert.Equal(expected, Output("-z " + fill, Game));
    }

    [Fact]
    public void Removes_zeros_at_the_edges_and_in_runs_of_five()
    {
        // The block spans $3000-$300E. The two leading zeros and the trailing one are dropped, and
        // the run of four at $3003-$3006 stays. The run of five at $3008-$300C splits the block,
        // so the next 9 starts a block at $300D.
        byte[] zeros = File(Block(0x3000, 0, 0, 9, 0, 0, 0, 0, 9, 0, 0, 0, 0, 0, 9, 0));
        Assert.Equal(File(Block(0x3002, 9, 0, 0, 0, 0, 9), Block(0x300D, 9)), Output("-r", zeros));
    }

    [Fact]
    public void Writes_data_only_reads_raw_input_and_makes_a_memory_map()
    {
        // -d writes block data with no headers at all.
        Assert.Equal([1, 2, 3, 4], Output("-d -i 2", Game));
        // -b reads the input as raw bytes, and -a gives them their address.
        Assert.Equal(File(Block(0x5000, 1, 2, 3, 4)), Output("-b -a $5000", [1, 2, 3, 4]));

        // -m writes one block spanning $0000-$FFFF that holds memory after loading blocks 2 and 3;
        // map[2..] skips the $FFFF header.
        byte[] map = Output("-m -i 2,3", Game);
        byte[] memory = new byte[0x10000];
        // RUNAD's bytes 00 20 leave only $02E1 non-zero.
        memory[0x2040] = 1; memory[0x2041] = 2; memory[0x2042] = 3; memory[0x2043] = 4; memory[0x02E1] = 0x20;
        Assert.Equal(Block(0, memory), map[2..]);
    }

    /// <summary>
    /// Each case gives a damaged file, the error it causes and what -f makes of it. A short block
    /// is padded with zeros to its declared 16 bytes, and a missing header is added. A trailing
    /// lone byte, a start address without an end, or a block whose end lies before its start
    /// ($2010-$2000) is dropped.
    /// </summary>
    public static TheoryData<byte[], string, byte[]> Damaged => new()
    {
        { [0xFF, 0xFF, 0x00, 0x20, 0x0F, 0x20, 5, 5, 5, 5], "ERROR - Corrupt file: 4 bytes of 16", File(Block(0x2000, [5, 5, 5, 5, .. new byte[12]])) },
        { Block(0x2000, 7, 7), "ERROR - Not an XEX file", File(Block(0x2000, 7, 7)) },
        { [.. File(Block(0x2000, 7)), 1], "ERROR - Corrupt file: Incomplete address", File(Block(0x2000, 7)) },
        { [.. File(Block(0x2000, 7)), 0, 0x30], "ERROR - Extra pointers at end of file", File(Block(0x2000, 7)) },
        { [.. File(Block(0x2000, 7)), 0x10, 0x20, 0x00, 0x20, 9], "ERROR - Corrupt file: invalid addresses", File(Block(0x2000, 7)) },
    };

    [Theory]
    [MemberData(nameof(Damaged))]
    public void Damage_stops_the_run_unless_fix_repairs_it(byte[] damaged, string error, byte[] repaired)
    {
        var (code, _, message) = Xex26(Write(damaged));
        // Errors exit with 255 and write only the message and a line end to the error stream.
        Assert.Equal(255, code);
        Assert.Equal(error + NL, message);
        Assert.Equal(repaired, Output("-f", damaged));
    }

    /// <summary>
    /// -s 65536-65536 also splits after the range, at 65537. -e $C000,$A000 gives the open $C000
    /// the end $9FFF, 40959, just before the next start. In 12AB the unknown label reported is AB.
    /// </summary>
    [Theory]
    [InlineData("-q IN", "Unknown option: q|Check command line, use '")]
    [InlineData("--quiet IN", "Unknown option: -|Check command line, use '")]
    [InlineData("-o", "Check command line, use '")]
    [InlineData("-i", "Check command line, use '")]
    [InlineData("-i 1 IN", "-o option is required for selected options")]
    [InlineData("-i 1-2-3 -o OUT IN", "Invalid block count list (double \"-\")")]
    [InlineData("-x 1;2 -o OUT IN", "Invalid block exclusion list")]
    [InlineData("-i 1-2000000 -o OUT IN", "Invalid block count list (range 1-2000000 too large)")]
    [InlineData("-z -1 -o OUT IN", "Invalid max filler length")]
    [InlineData("-s 65536-65536 -o OUT IN", "Split address 65537 is out of range")]
    [InlineData("-s A -o OUT IN", "Invalid split addresses list")]
    [InlineData("-s $12345 -o OUT IN", "Invalid split addresses list")]
    [InlineData("-s FOO -o OUT IN", "ERROR - Unknown label \"FOO\"")]
    [InlineData("-s 12AB -o OUT IN", "ERROR - Unknown label \"AB\"")]
    [InlineData("-a 70000 -o OUT IN", "New address 70000 is out of range")]
    [InlineData("-a 2000-1000 -o OUT IN", "Invalid new addresses range (2000-1000)")]
    [InlineData("-a 1-2-3 -o OUT IN", "Invalid new addresses list (double \"-\")")]
    [InlineData("-e $C000,$A000 -o OUT IN", "Invalid extraction addresses range (49152-40959)")]
    [InlineData("-e 1-70000 -o OUT IN", "Extraction address 70000 is out of range")]
    [InlineData("-v 1=2=3 -o OUT", "Invalid value assign list (double \"=\")")]
    [InlineData("-v 1=256 -o OUT", "Value 256 is out of range")]
    [InlineData("-v x -o OUT", "Invalid new values list parameter")]
    [InlineData("-w $FFFF=1 -o OUT", "Address 65535 for new word is out of range")]
    [InlineData("-w 1=65536 -o OUT", "Value 65536 for word is out of range")]
    [InlineData("-a 1 -d -o OUT IN", "Do not use -a or -s options with -d or -m")]
    [InlineData("-s 1 -m -o OUT IN", "Do not use -a or -s options with -d or -m")]
    [InlineData("-m -r -o OUT IN", "Do not use -a or -m options with -r")]
    [InlineData("-m -e 1 -o OUT IN", "Do not use -m option with -e")]
    [InlineData("-x 1 -i 1 -o OUT IN", "Do not use -x option with -i")]
    [InlineData("-o OUT missing.xex", "ERROR - Cannot open missing.xex")]
    [InlineData("-i 4 -o OUT IN", "ERROR - Invalid block 4")]
    [InlineData("-x 1-3 -o OUT IN", "ERROR - No blocks written")]
    [InlineData("-a $4000 -o OUT IN", "ERROR - Missing addresses in -a list")]
    [InlineData("-a $FFF0 -i 1 -o OUT IN", "ERROR - New end address 65551 out of range")]
    public void Errors_give_their_message_exit_255_and_leave_no_output(string args, string error)
    {
        string input = Write(Game), output = Temp();
        // IN and OUT become a fresh copy of Game and an unused temp path, and then the text is
        // split on single spaces.
        var (code, _, message) = Xex26(args.Replace("IN", input).Replace("OUT", output).Split(' '));
        Assert.Equal(255, code);
        Assert.StartsWith(error.Replace("|", NL), message);
        // A failed run must not create the output file.
        Assert.False(System.IO.File.Exists(output));
        // The window shows each message of the library in Slovak.
        if (!message.StartsWith("Check") && !message.StartsWith("Unknown"))
            Assert.NotEqual(error, SlovakMessages.Error(error));
    }
}
