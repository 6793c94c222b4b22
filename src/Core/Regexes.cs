/*
 * Source-generated patterns for hex addresses, names, number lists and a truncation notice.
 * ECMAScript mode limits \d and \w to ASCII characters.
 */
using System.Text.RegularExpressions;

namespace XEX26.Core;

public static partial class Regexes
{
    /// <summary>
    /// Needs a $ and 1–4 hex digits ending at a word boundary, so "$1FFFF" has no match.
    /// </summary>
    [GeneratedRegex(@"\$([0-9a-fA-F]{1,4})\b", RegexOptions.ECMAScript)]
    public static partial Regex Hex { get; }

    [GeneratedRegex(@"\b([a-zA-Z]\w+)\b", RegexOptions.ECMAScript)]
    public static partial Regex Identifier { get; }

    [GeneratedRegex(@"([a-zA-Z]\w+)", RegexOptions.ECMAScript)]
    public static partial Regex Name { get; }

    /// <summary>
    /// Accepts numbers joined by commas or dashes, such as "10-20,30".
    /// </summary>
    [GeneratedRegex(@"^\d+([,\-]\d+)*$", RegexOptions.ECMAScript)]
    public static partial Regex Bounds { get; }

    /// <summary>
    /// Same as Bounds, but '=' takes the place of '-', as in "10=20,30".
    /// </summary>
    [GeneratedRegex(@"^\d+([,=]\d+)*$", RegexOptions.ECMAScript)]
    public static partial Regex BoundsStrict { get; }

    [GeneratedRegex(@"^\d+$", RegexOptions.ECMAScript)]
    public static partial Regex Number { get; }

    [GeneratedRegex(@"^truncated at (\d+) bytes$")]
    public static partial Regex Truncated { get; }
}
