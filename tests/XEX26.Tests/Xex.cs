/*
 * Builds XEX byte arrays, writes them to unique temp files and runs the command-line Program.Run
 * in process, returning its exit code and captured text. Output appends -o and one file per input
 * after the options, then reads back the bytes that were written.
 */
using XEX26.Cli;

namespace XEX26.Tests;

/// <summary>Builds XEX files for the tests and runs xex26 on them.</summary>
internal static class Xex
{
    public static readonly byte[] Code = [0xA9, 0x22, 0x8D, 0xC6, 0x02, 0x4C, 0x05, 0x20, 0, 0, 0, 0, 0, 0, 0, 0, .. Enumerable.Range(1, 16).Select(i => (byte)i)];
    public static readonly byte[] Code1 = Block(0x2000, Code);
    public static readonly byte[] Code2 = Block(0x2040, 1, 2, 3, 4);
    public static readonly byte[] Run = Block(0x02E0, 0x00, 0x20);

    /// <summary>$2000-$201F, $2040-$2043 and RUNAD = $2000.</summary>
    public static readonly byte[] Game = File(Code1, Code2, Run);

    public static byte[] Block(int start, params byte[] data)
    {
        // The end is inclusive and both addresses are little-endian: Block(0x2040, 1, 2, 3, 4)
        // starts 40 20 43 20.
        int end = start + data.Length - 1;
        return [(byte)start, (byte)(start >> 8), (byte)end, (byte)(end >> 8), .. data];
    }

    public static byte[] File(params byte[][] blocks) => [0xFF, 0xFF, .. blocks.SelectMany(b => b)];

    public static string Write(byte[] bytes)
    {
        string path = Temp();
        System.IO.File.WriteAllBytes(path, bytes);
        return path;
    }

    public static string Temp() => Path.Combine(Path.GetTempPath(), "xex26-" + Guid.NewGuid().ToString("N") + ".xex");

    public static (int Code, string Out, string Err) Xex26(params string[] args)
    {
        StringWriter output = new(), error = new();
        int code = Program.Run(args, output, error);
        return (code, output.ToString(), error.ToString());
    }

    /// <summary>Runs xex26 with the options, -o and the input files, and returns the written bytes.</summary>
    public static byte[] Output(string options, params byte[][] inputs)
    {
        string output = Temp();
        string[] args = [.. options.Split(' ', StringSplitOptions.RemoveEmptyEntries), "-o", output, .. inputs.Select(Write)];
        var (code, _, error) = Xex26(args);
        // A failing run shows its error text as the assertion message.
        Assert.True(code == 0, error);
        return System.IO.File.ReadAllBytes(output);
    }
}
