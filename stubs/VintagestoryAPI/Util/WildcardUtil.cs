// Stand-in for the engine's wildcard matching and per-API object cache.
using System;
using System.Text.RegularExpressions;
using Vintagestory.API.Common;

namespace Vintagestory.API.Util
{
    public static class WildcardUtil
    {
        /// <summary>"@" starts a regular expression; otherwise "*" matches any run of characters. The whole text must match.</summary>
        public static bool Match(string needle, string haystack)
        {
            if (needle == null || haystack == null) return false;
            string pattern = needle.StartsWith("@") ? needle.Substring(1) : Regex.Escape(needle).Replace("\\*", ".*");
            return Regex.IsMatch(haystack, "^(?:" + pattern + ")$", RegexOptions.IgnoreCase);
        }
    }

    public static class ObjectCacheUtil
    {
        /// <summary>The object cached under the key in the API's ObjectCache, made by create the first time.</summary>
        public static T GetOrCreate<T>(ICoreAPI api, string key, Func<T> create)
        {
            if (api.ObjectCache.TryGetValue(key, out var cached) && cached is T t) return t;
            var made = create();
            api.ObjectCache[key] = made;
            return made;
        }
    }
}
