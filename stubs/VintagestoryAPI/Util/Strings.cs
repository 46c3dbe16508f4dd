// Stand-in for the engine's string helpers (wildcards and StringUtil: Wildcard.cs).
using System;

namespace Vintagestory.API.Util
{
    public static class StringExtensions
    {
        public static bool StartsWithOrdinal(this string s, string value) => s.StartsWith(value, StringComparison.Ordinal);
    }
}
