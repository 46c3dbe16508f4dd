// Stand-in for the engine's wildcard and string helpers: "*" matches any run of characters.
using System.Text.RegularExpressions;
using Vintagestory.API.Common;

namespace Vintagestory.API.Util
{
    public static class WildcardUtil
    {
        /// <summary>"@" starts a regular expression; otherwise "*" matches any run of characters. The whole text must match, case-insensitively.</summary>
        public static bool Match(string needle, string haystack)
        {
            if (needle == null || haystack == null) return false;
            string pattern = needle.StartsWith("@") ? needle.Substring(1) : Regex.Escape(needle).Replace("\\*", ".*");
            return Regex.IsMatch(haystack, "^(?:" + pattern + ")$", RegexOptions.IgnoreCase);
        }

        /// <summary>The pattern's domain (game when it names none) must equal the code's, and its path must match.</summary>
        public static bool Match(string needle, AssetLocation haystack)
        {
            if (needle == null || haystack == null) return false;
            var pattern = new AssetLocation(needle);
            return pattern.Domain == haystack.Domain && Match(pattern.Path, haystack.Path);
        }
    }

    public static class StringUtil
    {
        public static string UcFirst(this string text) => string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);

        /// <summary>The text as an int, or the default when it is not a number.</summary>
        public static int ToInt(this string text, int defaultValue = 0) => int.TryParse(text, out int value) ? value : defaultValue;

        public static bool StartsWithFast(this string value, string reference) => value.StartsWith(reference, System.StringComparison.Ordinal);
    }
}
