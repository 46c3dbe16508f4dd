// Stand-in for the engine's string helpers and wildcard matching.
using System;
using System.Text.RegularExpressions;

namespace Vintagestory.API.Util
{
    public static class StringExtensions
    {
        public static bool StartsWithOrdinal(this string s, string value) => s.StartsWith(value, StringComparison.Ordinal);
    }

    public static class WildcardUtil
    {
        /// <summary>Whole-text match where each * stands for any run of characters.</summary>
        public static bool Match(string needle, string haystack)
            => Regex.IsMatch(haystack, "^" + Regex.Escape(needle).Replace("\\*", ".*") + "$");
    }
}

namespace Vintagestory.API.Util
{
    public static class StringUtil
    {
        public static bool StartsWithFast(this string value, string reference) => value.StartsWith(reference, System.StringComparison.Ordinal);
    }
}
