// Stand-in for the engine's version helpers: compares dotted versions with an optional -pre/-rc/-dev suffix.
using System;

namespace Vintagestory.API.Config
{
    public static class GameVersion
    {
        public const string ShortGameVersion = "1.21.0";

        /// <summary>True if version is the same as or newer than reference.</summary>
        public static bool IsAtLeastVersion(string version, string reference) => Compare(version, reference) >= 0;

        static int Compare(string a, string b)
        {
            var (an, asuf, anum) = Split(a);
            var (bn, bsuf, bnum) = Split(b);
            for (int i = 0; i < Math.Max(an.Length, bn.Length); i++)
            {
                int x = i < an.Length ? an[i] : 0, y = i < bn.Length ? bn[i] : 0;
                if (x != y) return x.CompareTo(y);
            }
            if (asuf != bsuf) return asuf.CompareTo(bsuf);
            return anum.CompareTo(bnum);
        }

        /// <summary>Numbers, then the suffix rank (dev 0 &lt; pre 1 &lt; rc 2 &lt; release 3) and its number.</summary>
        static (int[] numbers, int suffix, int suffixNumber) Split(string version)
        {
            version ??= "0";
            int dash = version.IndexOf('-');
            string main = dash < 0 ? version : version.Substring(0, dash);
            string suffix = dash < 0 ? "" : version.Substring(dash + 1);
            var numbers = Array.ConvertAll(main.Split('.'), p => int.TryParse(p, out var n) ? n : 0);
            int rank = suffix.StartsWith("dev") ? 0 : suffix.StartsWith("pre") ? 1 : suffix.StartsWith("rc") ? 2 : 3;
            int.TryParse(new string(Array.FindAll(suffix.ToCharArray(), char.IsDigit)), out int suffixNumber);
            if (suffix.Contains('.')) int.TryParse(suffix.Substring(suffix.LastIndexOf('.') + 1), out suffixNumber);
            return (numbers, rank, suffixNumber);
        }
    }
}
