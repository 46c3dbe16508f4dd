/*
 * Holds the set of flower codes treated as aquatic, which the hive uses to allow spawning on still
 * water. Also turns a block code into a readable display name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;


namespace evrevo.src.flowergrowth
{
    public static class aquaticregistry
    {
        // Combining all guaranteed aquatic logic into a single hash lookup
        public static readonly HashSet<string> AquaticFlowers = new HashSet<string>
        {
            "waterlily",
            "aquatic-lilygiant-small",
            "aquatic-lilygiant-large",
            "aquatic-lilyflower-giant-blue",
            "aquatic-lilyflower-giant-lightblue",
            "aquatic-lilyflower-giant-pink",
            "aquatic-lilyflower-giant-purple",
            "aquatic-lilyflower-giant-white"
        };

        public static string PrettyFlowerName(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";

            // Strip the leading game shortcode (after any domain) and common suffixes to make it readable
            string[] words = Regex.Replace(code, "^([^:]*:)?(flower|fern)-", "$1")
                                 .Replace("-free", "")
                                 .Replace("-medium", "")
                                 .Replace("-small", "")
                                 .Replace("-large", "")
                                 .Split('-');

            // For example "flower-lupine-blue-free" loses "flower-" and "-free", splits into
            // "lupine" and "blue", and is joined as "Lupine Blue". A domain prefix such as "game:"
            // is kept by the regex and stays attached to the first word.
            for (int i = 0; i < words.Length; i++)
            {
                // Empty pieces from doubled or trailing dashes are skipped so that index 0 is
                // never read on an empty string.
                if (words[i].Length > 0)
                {
                    words[i] = char.ToUpper(words[i][0]) + words[i].Substring(1);
                }
            }

            return string.Join(" ", words);
        }
    }
}
