// Stand-in for the engine's per-API object cache (WildcardUtil is in Wildcard.cs).
using System;
using System.Text.RegularExpressions;
using Vintagestory.API.Common;

namespace Vintagestory.API.Util
{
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
