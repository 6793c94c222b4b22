/*
 * Turns the argument list into FilterOptions in getopt style: leading arguments that start with
 * '-' are read as single-letter options, flags may be bundled, and value options take their value
 * either attached or from the next argument. Scanning stops at "--" or at the first argument that
 * is not an option, and every argument from there on is an input file. Unknown options are
 * reported to stderr and counted. --help and --version return at once with their own status, and
 * any counted error turns the result into ParseStatus.Error.
 */
namespace XEX26.Cli;

using XEX26.Core;

/// <summary>Getopt-style option parsing.</summary>
public static class CommandLine
{
    /// <summary>
    /// Letters of options that take no value; Set turns each one into a boolean set to true.
    /// </summary>
    private const string Flags = "bdfmr";
    /// <summary>
    /// Letters of options that take a value, given either attached as in -oout.xex or as the
    /// following argument.
    /// </summary>
    private const string WithValue = "aeiosvwxz";

    public static ParseResult Parse(IReadOnlyList<string> args, TextWriter stderr)
    {
        var options = new FilterOptions();
        var errors = 0;
        var i = 0;
        // rest holds the unread tail of a bundled flag argument, with '-' put back in front, while
        // i still points at that argument; when rest is null the next candidate is args[i].
        string? rest = null;
        // A lone "-" or any argument that does not start with '-' ends the option scan and leaves
        // i at the first file.
        while ((rest ?? (i < args.Count ? args[i] : null)) is { } arg &&
               arg.Length >= 2 && arg[0] == '-')
        {
            if (arg == "--")
            {
                i++;
                rest = null;
                break;
            }
            var option = arg[1];
            var attached = arg[2..];
            if (WithValue.Contains(option))
            {
                // i moves past the option's own argument first, so a detached value is then read
                // from args[i]; in -bo x.xex the -o arrives through rest and x.xex is still taken
                // as its value.
                i++;
                rest = null;
                var value = attached;
                if (attached.Length == 0)
                {
                    if (i < args.Count)
                        value = args[i++];
                    else
                    {
                        // A value option with nothing after it counts as an error and stores null.
                        errors++;
                        value = null;
                    }
                }
                Set(options, option, value);
            }
            else if (Flags.Contains(option))
            {
                Set(options, option, "1");
                if (attached.Length == 0)
                {
                    i++;
                    rest = null;
                }
                else
                {
                    // For -bdr, b is set and -dr is scanned again, then -r, and only after that
                    // does i advance.
                    rest = "-" + attached;
                }
            }
            else if (arg == "--help")
            {
                // Help is returned even when earlier options were counted as errors.
                return new ParseResult(ParseStatus.Help, options);
            }
            else if (arg == "--version")
            {
                return new ParseResult(ParseStatus.Version, options);
            }
            else
            {
                stderr.WriteLine($"Unknown option: {option}");
                errors++;
                // An unknown long option (--name) is dropped whole; taken letter by letter it would
                // come back as the same argument.
                if (attached.Length == 0 || option == '-')
                {
                    i++;
                    rest = null;
                }
                else
                {
                    rest = "-" + attached;
                }
            }
        }
        // Everything left after the options, including arguments that start with '-' after "--",
        // becomes an input file.
        for (; i < args.Count; i++)
            options.Files.Add(args[i]);
        return new ParseResult(errors > 0 ? ParseStatus.Error : ParseStatus.Ok, options);
    }

    /// <summary>
    /// Stores the value for a value option or sets a flag to true; a value option whose value was
    /// missing gets null.
    /// </summary>
    private static void Set(FilterOptions o, char option, string? value)
    {
        switch (option)
        {
            case 'a': o.Addresses = value; break;
            case 'e': o.Extract = value; break;
            case 'i': o.Include = value; break;
            case 'o': o.Output = value; break;
            case 's': o.Split = value; break;
            case 'v': o.Values = value; break;
            case 'w': o.Words = value; break;
            case 'x': o.Exclude = value; break;
            case 'z': o.MaxFill = value; break;
            case 'b': o.RawInput = true; break;
            case 'd': o.DataOnly = true; break;
            case 'f': o.Fix = true; break;
            case 'm': o.MemoryMap = true; break;
            case 'r': o.RemoveZeros = true; break;
        }
    }
}
