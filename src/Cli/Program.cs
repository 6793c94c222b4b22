/*
 * Runs the xex26 command line: it parses the arguments, answers help and version requests, and
 * otherwise hands the options to XexFilterEngine along with a callback that creates output files.
 * The exit code is 0 on success or help and 255 on argument errors or an XexFilterException. When
 * the engine fails, stdout is flushed, the message goes to stderr, and the output file most
 * recently created through the callback is deleted.
 */
namespace XEX26.Cli;

using System.IO;
using XEX26.Core;

/// <summary>The xex26 command line.</summary>
public static class Program
{
    public static int Main(string[] args) =>
        Run(args, Console.Out, Console.Error);

    public static int Run(string[] args, TextWriter stdout, TextWriter stderr)
    {
        // Messages use the running executable's file name, falling back to xex26.exe when no
        // process path is available; name drops the extension for the version line.
        var argvZero = Path.GetFileName(Environment.ProcessPath);
        var fileName = argvZero is { Length: > 0 } ? argvZero : "xex26.exe";
        var name = Path.GetFileNameWithoutExtension(fileName);

        var result = CommandLine.Parse(args, stderr);
        switch (result.Status)
        {
            case ParseStatus.Help:
                VersionMessage(stdout, name);
                HelpMessage(stdout, fileName);
                return 0;
            case ParseStatus.Version:
                VersionMessage(stdout, name);
                return 0;
            case ParseStatus.Error:
                stderr.WriteLine($"Check command line, use '{fileName} --help' for syntax");
                return 255;
        }

        var options = result.Options;
        // With no input files and neither -v nor -w there is nothing to process, so usage is shown
        // and the run still exits with 0.
        if (options.Files.Count == 0 && options.Values is null && options.Words is null)
        {
            VersionMessage(stdout, name);
            HelpMessage(stdout, fileName);
            return 0;
        }

        string? created = null;
        try
        {
            var engine = new XexFilterEngine(stdout);
            // The callback records a path only after its FileStream has opened, so a file that
            // failed to open is never deleted below.
            engine.Run(options, path =>
            {
                var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
                created = path;
                return stream;
            });
            return 0;
        }
        catch (XexFilterException exception)
        {
            // Flushing first keeps anything the engine already wrote to stdout ahead of the error
            // text.
            stdout.Flush();
            stderr.WriteLine(exception.Message);
            if (created is not null)
            {
                // Removes the partial output; an IOException while deleting is ignored, so the
                // exit code stays 255.
                try { File.Delete(created); }
                catch (IOException) { }
            }
            return 255;
        }
    }

    private static void VersionMessage(TextWriter o, string name)
    {
        o.WriteLine();
        o.WriteLine($"{name} version {ProductInfo.Version}");
        o.WriteLine("Author: Alex Sample");
    }

    /// <summary>
    /// With the $$ raw string, {{fileName}} is interpolated while single braces stay literal text.
    /// </summary>
    private static void HelpMessage(TextWriter o, string fileName) => o.Write(
        $$"""

        Usage: {{fileName}} [-option]... [--] FILE1.XEX [FILE2.XEX]...

        Options:
          -i n1,n2-n3,...  List of indexes for blocks selection
          -x n1,n2-n3,...  List of indexes for blocks exclusion
          -s a1,a2-a3,...  List of memory addresses where to split blocks
          -e a1,a2-a3,...  List of memory addresses for data extraction
          -a a1,a2-a3,...  New address list to assign to output blocks
          -v a1=v1,v2,...  Append blocks with byte value at $0000 or address
          -w a1=v1,v2,...  Append blocks with word value at RUNAD or address
          -z max           Max number of bytes to fill between blocks
          -r               Removes zeros if there are more than 4 in a row
          -d               Writes data without address pointers or header
          -b               Reads input as blocks up to 64K of data at $0000
          -f               Fix corrupt files by filling or discarding data
          -m               Makes a memory map with the selected blocks
          -o NEW.XEX       Output file (mandatory for -i -x -s -e -a -z -r -d and -m)

        Addresses between 0 and 65535 or in $hhhh format. Use "-" for a range.

        """);
}
