/*
 * Turns console option strings into checked lists of numbers. Substitute first rewrites hex
 * literals and known labels to decimal. A regex then checks the list's shape, and each item is
 * split on ',' and then on '-' or '='. Numbers go through Num, which maps overflow to
 * long.MaxValue so the range checks that follow reject it. Each failure throws XexFilterException
 * with an English message, and SlovakMessages.Error matches that message by its exact text.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace XEX26.Core;

/// <summary>
/// Spracúva zoznamy v parametroch konzoly.
///
/// <list type="bullet">
///   <item><c>-i</c> a <c>-x</c> používajú indexy blokov vo formáte <c>1,3,5-7</c>.</item>
///   <item><c>-s</c>, <c>-a</c> a <c>-e</c> berú adresy (dekadické, <c>$A000</c> alebo návestia)
///     oddelené čiarkami, s rozsahmi cez pomlčku.</item>
///   <item><c>-v</c> a <c>-w</c> berú priradenia <c>adresa=hodnota</c>.</item>
/// </list>
/// </summary>
internal static partial class OptionParser
{
    /// <summary>
    /// Limits the span of one index range, and the number of indexes already collected before a
    /// range expands, so input like 0-999999999 is refused instead of filling memory.
    /// </summary>
    const int MaxListItems = 1_000_000;

    /// <summary>
    /// ECMAScript makes \d and \w match ASCII only. One to four hex digits after '$' must end at a
    /// word boundary, so $12345 is left untouched and later fails the list shape check.
    /// </summary>
    [GeneratedRegex(@"\$([0-9a-fA-F]{1,4})\b", RegexOptions.ECMAScript)]
    private static partial Regex HexRx();

    /// <summary>
    /// Identifiers need at least two characters: a letter, then letters, digits or underscores. A
    /// single letter is not replaced and later fails the list shape check.
    /// </summary>
    [GeneratedRegex(@"\b([a-zA-Z]\w+)\b", RegexOptions.ECMAScript)]
    private static partial Regex LabelRx();

    /// <summary>
    /// Same identifier shape without word boundaries, so a two-character run left inside a token,
    /// as in '12ab', is still reported as an unknown label.
    /// </summary>
    [GeneratedRegex(@"([a-zA-Z]\w+)", RegexOptions.ECMAScript)]
    private static partial Regex AnyLabelRx();

    /// <summary>
    /// Allows digits separated by single ',' or '-' with no empty items. '1-2-3' still passes,
    /// which is why callers check the part count after splitting.
    /// </summary>
    [GeneratedRegex(@"^\d+([,\-]\d+)*$", RegexOptions.ECMAScript)]
    private static partial Regex RangeListRx();

    /// <summary>
    /// Same shape with '=' in place of '-', for address=value lists.
    /// </summary>
    [GeneratedRegex(@"^\d+([,=]\d+)*$", RegexOptions.ECMAScript)]
    private static partial Regex AssignListRx();

    /// <summary>
    /// Accepts digits only with no sign, so a negative -z length is rejected.
    /// </summary>
    [GeneratedRegex(@"^\d+$", RegexOptions.ECMAScript)]
    private static partial Regex NumberRx();

    /// <summary>Nahrádza hex (<c>$A000</c>) a pomenované (<c>RUNAD</c> = 736 atď.) adresy
    /// ich dekadickými hodnotami.</summary>
    public static string Substitute(string list)
    {
        // "$A000" → "40960", "$02E0" → "736"
        list = HexRx().Replace(list, m =>
            int.Parse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));

        // identifikátory → dekadické (ak chýbajú v Labels.All, nechaj ich)
        list = LabelRx().Replace(list, m =>
            Labels.TryGetValue(m.Groups[1].Value, out int addr) ? addr.ToString(CultureInfo.InvariantCulture) : m.Value);

        // Zostávajúci identifikátor je neznáme návestie.
        var remaining = AnyLabelRx().Match(list);
        // The label pass has already replaced every name known to Labels, so any identifier still
        // present has no entry there.
        if (remaining.Success)
            throw new XexFilterException("ERROR - Unknown label \"" + remaining.Groups[1].Value + "\"");

        return list;
    }

    // Pri pretečení vracia long.MaxValue, aby kontroly rozsahu zlyhali.
    public static long Num(string digits)
        => long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out long n) ? n : long.MaxValue;

    /// <summary>Číta zoznam indexov blokov (<c>-i</c> alebo <c>-x</c>).
    /// Napr. <c>"1,3,5-7"</c> vráti <c>[1,3,5,6,7]</c>.</summary>
    public static List<long> BlockIndexes(string list, string invalid, string doubleDash)
    {
        // Indexes are not passed through Substitute, so '$' values or labels fail here with the
        // caller's message.
        if (!RangeListRx().IsMatch(list))
            throw new XexFilterException(invalid);
        var result = new List<long>();
        foreach (string item in list.Split(','))
        {
            string[] bounds = item.Split('-');
            // '1-2-3' passes the regex but is rejected here with the caller's double-dash message.
            if (bounds.Length > 2)
                throw new XexFilterException(doubleDash);
            long from = Num(bounds[0]);
            if (bounds.Length == 1) result.Add(from);
            else
            {
                long to = Num(bounds[1]);
                // For example, '0-2000000' throws, and the offending item is appended to the
                // caller's message.
                if (Math.Abs(to - from) > MaxListItems || result.Count > MaxListItems)
                    throw new XexFilterException(invalid + " (range " + item + " too large)");
                // Ranges expand in the written direction: '5-7' adds 5, 6, 7 and '7-5' adds 7, 6,
                // 5. Duplicates across items are kept.
                if (from <= to)
                    for (long k = from; k <= to; k++) result.Add(k);
                else
                    for (long k = from; k >= to; k--) result.Add(k);
            }
        }
        return result;
    }

    /// <summary>Validuje a vráti maximálnu dĺžku medzery pre <c>-z</c>.</summary>
    public static long MaxFill(string value)
    {
        if (!NumberRx().IsMatch(value))
            throw new XexFilterException("Invalid max filler length");
        return Num(value);
    }

    /// <summary>Spracúva <c>-s</c>. Vracia zoradené adresy rozdelenia bez duplicít;
    /// koniec rozsahu sa započíta ako adresa za ním.</summary>
    public static List<int> SplitAddresses(string list)
    {
        // Labels and hex become decimal first, so 'CARTA' becomes 40960.
        list = Substitute(list);
        if (!RangeListRx().IsMatch(list))
            throw new XexFilterException("Invalid split addresses list");

        var all = new SortedSet<long>();
        foreach (string item in list.Split(','))
        {
            string[] bounds = item.Split('-');
            // A start address is kept as is, while each range end adds the address after it.
            // '$A000-$AFFF' therefore yields the split points 40960 and 45056. The sorted set
            // removes duplicates and orders the points.
            all.Add(Num(bounds[0]));
            // Incrementing an end of long.MaxValue would wrap negative, so that case stays
            // long.MaxValue and fails the range check below.
            for (int i = 1; i < bounds.Length; i++)
                all.Add(Num(bounds[i]) + 1 < 0 ? long.MaxValue : Num(bounds[i]) + 1);
        }

        long highest = all.Max;
        // The shape check guarantees at least one number, so Max is defined. 0x10000 is allowed
        // because it is the point after an end of $FFFF.
        if (highest > 0x10000)
            throw new XexFilterException($"Split address {highest} is out of range");

        // The point 0x10000 is dropped here.
        return all.Where(a => a <= 0xFFFF).Select(a => (int)a).ToList();
    }

    /// <summary>Spracúva <c>-a</c>: nové adresy blokov, voliteľne s koncovou adresou
    /// (<c>$A000,$C000-$D000</c>).</summary>
    public static List<(int Address, int? EndAddress)> NewAddresses(string list)
    {
        list = Substitute(list);
        if (!RangeListRx().IsMatch(list))
            throw new XexFilterException("Invalid new addresses list");
        var result = new List<(int, int?)>();
        foreach (string item in list.Split(','))
        {
            string[] bounds = item.Split('-');
            if (bounds.Length > 2)
                throw new XexFilterException("Invalid new addresses list (double \"-\")");
            long from = Num(bounds[0]);
            if (from > 0xFFFF)
                throw new XexFilterException("New address " + bounds[0] + " is out of range");
            // A missing end stays null. The lifted comparison below is then false, so only an end
            // that was written is range-checked.
            long? to = bounds.Length > 1 ? Num(bounds[1]) : null;
            if (to > 0xFFFF)
                throw new XexFilterException("New address " + bounds[1] + " is out of range");
            // '$C000-$D000' becomes (49152, 53248). An end below its start throws.
            if (to is not null && to < from)
                throw new XexFilterException("Invalid new addresses range (" + item + ")");
            result.Add(((int)from, to is null ? null : (int)to.Value));
        }
        return result;
    }

    /// <summary>Spracúva <c>-e</c>. Rozsah bez konca siaha po začiatok nasledujúceho
    /// rozsahu, pri poslednom po koniec pamäte.</summary>
    public static List<(int From, int To)> ExtractRanges(string list)
    {
        list = Substitute(list);
        if (!RangeListRx().IsMatch(list))
            throw new XexFilterException("Invalid extraction addresses list");
        var result = new List<(int, int)>();
        // Items are walked from last to first so that an item without an end stops just before the
        // start of the item after it. When such an item is last, it ends at $FFFF.
        long last = 0x10000;
        foreach (string item in list.Split(',').Reverse())
        {
            string[] bounds = item.Split('-');
            if (bounds.Length > 2)
                throw new XexFilterException("Invalid extraction addresses list (double -)");
            long from = Num(bounds[0]);
            if (from > 0xFFFF)
                throw new XexFilterException("Extraction address " + bounds[0] + " is out of range");
            // Trace of '40960,49152-50000': the second item gives 49152..50000 and sets last to
            // 49152, then the first item gets 40960..49151. In '50000,40000', 50000 would have to
            // end at 39999, so it throws.
            long to = bounds.Length > 1 ? Num(bounds[1]) : last - 1;
            if (to > 0xFFFF)
                throw new XexFilterException("Extraction address "
                    + (bounds.Length > 1 ? bounds[1] : to.ToString(CultureInfo.InvariantCulture)) + " is out of range");
            if (to < from)
                throw new XexFilterException("Invalid extraction addresses range ("
                    + bounds[0] + "-" + (bounds.Length > 1 ? bounds[1] : to.ToString(CultureInfo.InvariantCulture)) + ")");
            // Inserting at the front restores the order in which the items were written.
            result.Insert(0, ((int)from, (int)to));
            last = from;
        }
        return result;
    }

    /// <summary>Spracúva <c>-v</c> (<c>adresa=bajt,…</c>) a <c>-w</c>
    /// (<c>adresa=slovo,…</c>). Položka bez adresy pokračuje za predchádzajúcou.</summary>
    public static List<(int Address, int Value)> Assignments(string list, bool words)
    {
        list = Substitute(list);
        if (!AssignListRx().IsMatch(list))
            throw new XexFilterException(words ? "Invalid new words list parameter" : "Invalid new values list parameter");
        var result = new List<(int, int)>();
        // An item without an address goes to the slot after the previous one. Word lists start at
        // RUNAD, so '-w 4096' alone assigns 4096 to address 736, while byte lists start at 0.
        long next = words ? Labels.RUNAD : 0;
        foreach (string item in list.Split(','))
        {
            string[] bounds = item.Split('=');
            // '1=2=3' passes the shape regex but is rejected here.
            if (bounds.Length > 2)
                throw new XexFilterException(words ? "Invalid word assign list (double \"=\")" : "Invalid value assign list (double \"=\")");
            // When no address was written, the error text shows the computed address.
            string addrText = bounds.Length == 2 ? bounds[0] : next.ToString(CultureInfo.InvariantCulture);
            var addr = bounds.Length == 2 ? Num(bounds[0]) : next;
            // Bytes advance by one and words by two, so '100=1,2' gives (100,1),(101,2) for bytes
            // and (100,1),(102,2) for words.
            next = addr + 1 + (words ? 1 : 0);
            string valText = bounds[^1];
            long val = Num(bounds[^1]);
            // A word occupies two bytes, so its address may be at most 0xFFFE. Values that
            // overflowed in Num also fail these checks.
            if (addr > (words ? 0xFFFE : 0xFFFF))
                throw new XexFilterException(words
                    ? "Address " + addrText + " for new word is out of range"
                    : "Address " + addrText + " for new value is out of range");
            if (val > (words ? 0xFFFF : 0xFF))
                throw new XexFilterException(words
                    ? "Value " + valText + " for word is out of range"
                    : "Value " + valText + " is out of range");
            result.Add(((int)addr, (int)val));
        }
        return result;
    }
}
