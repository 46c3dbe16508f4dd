// Stand-in for the engine's string helpers.
namespace Vintagestory.API.Util
{
    public static class StringUtil
    {
        public static string UcFirst(this string text) => string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
    }
}
