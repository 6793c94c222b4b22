/*
 * Holds the parsed switch values and turns them back into one command-line string. Clone gives an
 * independent copy whose file list can change without touching the original. ToCommandLine first
 * writes all set boolean switches combined behind one dash. It then writes each valued switch that
 * is not null, with its letter, and finally the files, quoting any text that needs it.
 */
namespace XEX26.Core;

/// <summary>Every switch XEX26 understands, in a form that can be rendered to a command line.</summary>
public sealed class FilterOptions
{
    public List<string> Files { get; } = [];

    public string? Include { get; set; }
    public string? Exclude { get; set; }
    public string? Split { get; set; }
    public string? Extract { get; set; }
    public string? Addresses { get; set; }
    public string? Values { get; set; }
    public string? Words { get; set; }
    public string? MaxFill { get; set; }

    public bool RemoveZeros { get; set; }
    public bool DataOnly { get; set; }
    public bool RawInput { get; set; }
    public bool Fix { get; set; }
    public bool MemoryMap { get; set; }
    public string? Output { get; set; }

    public FilterOptions Clone()
    {
        var clone = new FilterOptions
        {
            Include = Include, Exclude = Exclude, Split = Split, Extract = Extract, Addresses = Addresses,
            Values = Values, Words = Words, MaxFill = MaxFill, RemoveZeros = RemoveZeros,
            DataOnly = DataOnly, RawInput = RawInput, Fix = Fix, MemoryMap = MemoryMap, Output = Output,
        };
        // Files has no setter, so the copy is filled through AddRange into its own new list rather
        // than sharing the original one.
        clone.Files.AddRange(Files);
        return clone;
    }

    /// <summary>Renders the options as a command line.</summary>
    public string ToCommandLine(string program = "xex26")
    {
        var sb = new System.Text.StringBuilder(program);
        void Opt(char name, string? value)
        {
            if (value is not null) sb.Append(" -").Append(name).Append(' ').Append(Quote(value));
        }
        // Flags keep a fixed order r, d, b, f, m. For example, RemoveZeros plus Fix yields " -rf",
        // and no set flags writes nothing.
        var flags = (RemoveZeros ? "r" : "") + (DataOnly ? "d" : "") + (RawInput ? "b" : "") + (Fix ? "f" : "") + (MemoryMap ? "m" : "");
        if (flags.Length > 0) sb.Append(" -").Append(flags);
        Opt('i', Include); Opt('x', Exclude); Opt('s', Split); Opt('e', Extract);
        Opt('a', Addresses); Opt('v', Values); Opt('w', Words); Opt('z', MaxFill); Opt('o', Output);
        // A file name beginning with '-' would look like a switch, so " --" is written first to
        // mark the end of the switches.
        if (Files.Any(f => f.StartsWith('-'))) sb.Append(" --");
        foreach (var file in Files) sb.Append(' ').Append(Quote(file));
        return sb.ToString();
    }

    /// <summary>
    /// Text made only of letters, digits and $-_.,=:\/ is written bare. Anything else, including an
    /// empty string, is wrapped in double quotes: "my file" becomes "\"my file\"".
    /// </summary>
    private static string Quote(string s) =>
        s.Length > 0 && s.All(ch => char.IsLetterOrDigit(ch) || "$-_.,=:\\/".Contains(ch)) ? s : "\"" + s + "\"";
}
