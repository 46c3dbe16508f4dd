// Stand-in for the engine's translations: keys read from the loaded lang/en.json assets.
using System.Collections.Generic;

namespace Vintagestory.API.Config
{
    public static partial class Lang
    {
        static readonly Dictionary<string, string> entries = new Dictionary<string, string>();

        /// <summary>Adds entries of a language file; keys without a domain get the file's domain.</summary>
        public static void Load(string domain, IDictionary<string, string> values)
        {
            foreach (var pair in values) entries[pair.Key.Contains(':') ? pair.Key : domain + ":" + pair.Key] = pair.Value;
        }

        public static bool HasTranslation(string key) => entries.ContainsKey(key.Contains(':') ? key : "game:" + key);

        public static string Get(string key, params object[] args)
        {
            if (!entries.TryGetValue(key.Contains(':') ? key : "game:" + key, out var text)) text = key;
            return args == null || args.Length == 0 ? text : string.Format(text, args);
        }

        public static string GetMatching(string key, params object[] args) => Get(key, args);

        /// <summary>In the given language: the stand-in has one.</summary>
        public static string GetL(string langcode, string key, params object[] args) => Get(key, args);
        public static string GetIfExists(string key, params object[] args) => HasTranslation(key) ? Get(key, args) : null;
    }
}
