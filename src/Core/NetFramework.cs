#if NETFRAMEWORK
// .NET Framework only: it has no regex source generator and no RuntimeHelpers.GetSubArray, which
// array ranges need. Each [GeneratedRegex] member builds its Regex from its own attribute.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited = false)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None) : Attribute
    {
        public string Pattern { get; } = pattern;
        public RegexOptions Options { get; } = options;

        private static readonly ConcurrentDictionary<(Type, string), Regex> Built = new();

        /// <summary>The Regex of the calling member of <paramref name="type"/>, built once.</summary>
        public static Regex Of(Type type, [CallerMemberName] string member = "") => Built.GetOrAdd((type, member), _ =>
        {
            const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            MemberInfo info = (MemberInfo?)type.GetMethod(member, Static) ?? type.GetProperty(member, Static)!;
            GeneratedRegexAttribute attribute = info.GetCustomAttribute<GeneratedRegexAttribute>()!;
            return new Regex(attribute.Pattern, attribute.Options);
        });
    }
}

namespace System.Runtime.CompilerServices
{
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            (int offset, int length) = range.GetOffsetAndLength(array.Length);
            T[] result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}

namespace XEX26.Core
{
    internal static partial class OptionParser
    {
        private static partial Regex HexRx() => GeneratedRegexAttribute.Of(typeof(OptionParser));
        private static partial Regex LabelRx() => GeneratedRegexAttribute.Of(typeof(OptionParser));
        private static partial Regex AnyLabelRx() => GeneratedRegexAttribute.Of(typeof(OptionParser));
        private static partial Regex RangeListRx() => GeneratedRegexAttribute.Of(typeof(OptionParser));
        private static partial Regex AssignListRx() => GeneratedRegexAttribute.Of(typeof(OptionParser));
        private static partial Regex NumberRx() => GeneratedRegexAttribute.Of(typeof(OptionParser));
    }

    public static partial class SlovakMessages
    {
        private static partial Regex TruncatedAtRx() => GeneratedRegexAttribute.Of(typeof(SlovakMessages));
    }

    public static partial class Regexes
    {
        public static partial Regex Hex => GeneratedRegexAttribute.Of(typeof(Regexes));
        public static partial Regex Identifier => GeneratedRegexAttribute.Of(typeof(Regexes));
        public static partial Regex Name => GeneratedRegexAttribute.Of(typeof(Regexes));
        public static partial Regex Bounds => GeneratedRegexAttribute.Of(typeof(Regexes));
        public static partial Regex BoundsStrict => GeneratedRegexAttribute.Of(typeof(Regexes));
        public static partial Regex Number => GeneratedRegexAttribute.Of(typeof(Regexes));
        public static partial Regex Truncated => GeneratedRegexAttribute.Of(typeof(Regexes));
    }
}
#endif
