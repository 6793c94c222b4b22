/*
 * Translates English console messages into Slovak. Error tries a table of anchored regular
 * expressions in order and rewrites the message with the first one that matches, carrying captured
 * values such as addresses, counts or file names into the Slovak text. Note handles the short
 * block notes with fixed strings, plus one regex that keeps the byte count. Any message that
 * matches nothing comes back in English, so rewording an English message without updating its
 * pattern leaves it untranslated.
 */
using System.Text.RegularExpressions;

namespace XEX26.Core;

/// <summary>
/// Slovenské preklady konzolových hlásení. Vzory sa porovnávajú s anglickým textom
/// hlásenia, takže zmena anglickej vety vyžaduje úpravu vzoru.
/// </summary>
public static partial class SlovakMessages
{
    /// <summary>
    /// Wraps each table pattern in ^ and $ so it must match the whole message. The text is used as
    /// a regular expression, so literal parentheses from the English messages are escaped in the
    /// table.
    /// </summary>
    private static Regex Rx(string pattern) => new("^" + pattern + "$", RegexOptions.CultureInvariant);

    public static string Error(string message)
    {
        // The first matching entry wins, so more specific entries must come before broader ones.
        // Because each pattern spans the whole message, Replace swaps the entire text, and $1 and
        // $2 insert the captured groups. For example, 'ERROR - Corrupt file: 100 bytes of 256'
        // carries both 100 and 256 into the Slovak message.
        foreach ((Regex pattern, string replacement) in Errors)
            if (pattern.IsMatch(message)) return pattern.Replace(message, replacement);
        // With no match, the message is returned unchanged.
        return message;
    }

    /// <summary>
    /// Matches a note such as 'truncated at 512 bytes' and captures the count, which Note copies
    /// into the Slovak text.
    /// </summary>
    [GeneratedRegex("^truncated at (\\d+) bytes$")]
    private static partial Regex TruncatedAtRx();

    /// <summary>Prekladá poznámky <c>filled</c>, <c>truncated</c> a <c>truncated at N bytes</c>.</summary>
    public static string Note(string note) => note switch
    {
        "truncated" => "skrátený",
        "filled" => "doplnený nulami",
        _ when TruncatedAtRx().Match(note) is { Success: true } m => "skrátený na " + m.Groups[1].Value + " bajtov",
        _ => note,
    };

    /// <summary>
    /// Appended to the messages for unrecognized or corrupt files to point the user to the -f
    /// option.
    /// </summary>
    private const string TryFix = " (skús voľbu -f)";

    /// <summary>
    /// Order matters here. 'Value (.+) is out of range' would also match 'Value 70000 for word is
    /// out of range', with .+ capturing '70000 for word', so the word entry stands above it. Some
    /// entries match text that OptionParser assembles, such as 'Invalid block count list (range
    /// 0-2000000 too large)'. The Rx calls run once, when the class is initialized.
    /// </summary>
    private static readonly (Regex Pattern, string Replacement)[] Errors =
    {
        (Rx("ERROR - Unknown label \"(.*)\""),                                   "Neznáme návestie \"$1\""),
        (Rx("Invalid block count list \\(double \"-\"\\)"),                      "Neplatný zoznam blokov (-i): dvakrát \"-\""),
        (Rx("Invalid block count list \\(range (.*) too large\\)"),              "Neplatný zoznam blokov (-i): rozsah $1 je príliš veľký"),
        (Rx("Invalid block count list"),                                         "Neplatný zoznam blokov (-i)"),
        (Rx("Invalid block exclusion list \\(double \"-\"\\)"),                  "Neplatný zoznam vylúčených blokov (-x): dvakrát \"-\""),
        (Rx("Invalid block exclusion list \\(range (.*) too large\\)"),          "Neplatný zoznam vylúčených blokov (-x): rozsah $1 je príliš veľký"),
        (Rx("Invalid block exclusion list"),                                     "Neplatný zoznam vylúčených blokov (-x)"),
        (Rx("Invalid max filler length"),                                        "Neplatná maximálna medzera (-z), zadaj celé číslo"),
        (Rx("Invalid split addresses list"),                                     "Neplatný zoznam adries na rozdelenie (-s)"),
        (Rx("Split address (.+) is out of range"),                               "Adresa na rozdelenie $1 je mimo rozsahu"),
        (Rx("Invalid new addresses list \\(double \"-\"\\)"),                    "Neplatný zoznam nových adries (-a): dvakrát \"-\""),
        (Rx("Invalid new addresses list"),                                       "Neplatný zoznam nových adries (-a)"),
        (Rx("New address (.+) is out of range"),                                 "Nová adresa $1 je mimo rozsahu"),
        (Rx("Invalid new addresses range \\((.*)\\)"),                           "Neplatný rozsah nových adries ($1)"),
        (Rx("Invalid extraction addresses list \\(double -\\)"),                 "Neplatný zoznam adries na extrakciu (-e): dvakrát \"-\""),
        (Rx("Invalid extraction addresses list"),                                "Neplatný zoznam adries na extrakciu (-e)"),
        (Rx("Extraction address (.+) is out of range"),                          "Adresa na extrakciu $1 je mimo rozsahu"),
        (Rx("Invalid extraction addresses range \\((.*)\\)"),                    "Neplatný rozsah extrakcie ($1)"),
        (Rx("Invalid new values list parameter"),                                "Neplatný zoznam bajtov (-v)"),
        (Rx("Invalid new words list parameter"),                                 "Neplatný zoznam slov (-w)"),
        (Rx("Invalid value assign list \\(double \"=\"\\)"),                     "Neplatný zoznam bajtov (-v): dvakrát \"=\""),
        (Rx("Invalid word assign list \\(double \"=\"\\)"),                      "Neplatný zoznam slov (-w): dvakrát \"=\""),
        (Rx("Address (.+) for new value is out of range"),                       "Adresa $1 pre nový bajt je mimo rozsahu"),
        (Rx("Address (.+) for new word is out of range"),                        "Adresa $1 pre nové slovo je mimo rozsahu"),
        (Rx("Value (.+) for word is out of range"),                              "Hodnota $1 pre slovo je mimo rozsahu (max. 65535)"),
        (Rx("Value (.+) is out of range"),                                       "Hodnota $1 je mimo rozsahu (max. 255)"),
        (Rx("-o option is required for selected options"),                       "Zvolené voľby vyžadujú výstupný súbor (-o)"),
        (Rx("Do not use -a or -s options with -d or -m"),                        "Voľby -a a -s nemožno kombinovať s -d ani s -m"),
        (Rx("Do not use -a or -m options with -r"),                              "Voľby -a a -m nemožno kombinovať s -r"),
        (Rx("Do not use -m option with -e"),                                     "Voľbu -m nemožno kombinovať s -e"),
        (Rx("Do not use -x option with -i"),                                     "Voľbu -x nemožno kombinovať s -i"),
        (Rx("ERROR - Cannot write output file"),                                 "CHYBA - Výstupný súbor nemožno zapísať"),
        (Rx("ERROR - Cannot open (.*)"),                                         "CHYBA - Súbor $1 nemožno otvoriť"),
        (Rx("ERROR - Not an XEX file"),                                          "CHYBA - Nie je to XEX súbor" + TryFix),
        (Rx("ERROR - Corrupt file: Incomplete address"),                         "CHYBA - Poškodený súbor: neúplná adresa" + TryFix),
        (Rx("ERROR - Extra pointers at end of file"),                            "CHYBA - Nadbytočné adresy na konci súboru" + TryFix),
        (Rx("ERROR - Corrupt file: invalid addresses"),                          "CHYBA - Poškodený súbor: neplatné adresy" + TryFix),
        (Rx("ERROR - Corrupt file: (\\d+) bytes of (\\d+)"),                     "CHYBA - Poškodený súbor: načítaných $1 z $2 bajtov" + TryFix),
        (Rx("ERROR - No blocks written"),                                        "CHYBA - Nezapísal sa žiadny blok"),
        (Rx("ERROR - Invalid block (.+)"),                                       "CHYBA - Neplatný blok $1"),
        (Rx("ERROR - Missing addresses in -a list"),                             "CHYBA - V zozname -a je menej adries ako výstupných blokov"),
        (Rx("ERROR - New end address (.+) out of range"),                        "CHYBA - Nová koncová adresa $1 je mimo rozsahu"),
    };
}
