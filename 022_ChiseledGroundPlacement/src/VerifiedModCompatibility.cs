/*
 * Holds a whitelist of block code families from other mods that may be placed on a floor (face UP)
 * or a ceiling (face DOWN). A code matches a family when its domain equals the family's domain and
 * its path equals the family root or starts with the root plus a hyphen, ignoring case in both.
 * Any other face gets an empty list, so nothing matches it.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace ChiseledGroundPlacement
{
    internal static class VerifiedModCompatibility
    {
        /// <summary>
        /// Each entry has the form domain:root, where root is the path before any hyphen-separated
        /// variant parts.
        /// </summary>
        static readonly string[] FloorFamilies = {
            "ancienttoolsmortar:mortar",
            "apelanterns:apemetallantern", "apelanterns:apepaperlantern",
            "apelanterns:apepaperitem",
            "extrafurniture:floor-cabinet",
            "foodshelves:barrelrack", "foodshelves:tun",
            "foodshelves:eggbasket", "foodshelves:fruitbasket",
            "foodshelves:mushroombasket", "foodshelves:vegetablebasket",
            "foodshelves:fruitcooler", "foodshelves:fooddisplayblock",
            "foodshelves:fooddisplaycase", "foodshelves:jar",
            "foodshelves:jarlarge", "foodshelves:floursack",
            "foodshelves:jarstand", "foodshelves:pumpkincase",
            "foodshelves:tablewshelf",
            "kevinsfurniture:galileothermometer", "kevinsfurniture:stove",
            "kevinsfurniture:floor_cushion",
            "kevinsfurniture:primitivestool", "kevinsfurniture:nightstand",
            "kevinsfurniture:cabinet", "kevinsfurniture:doorlesscabinet",
            "kevinsfurniture:knifeblock",
            "kevinsfurniture:nightstandfancy", "kevinsfurniture:shoerack",
            "kevinsfurniture:wardrobe", "kevinsfurniture:coffeetable",
            "confession:brazier",
            "petai:petnest-small", "purposefulstorage:blanketrack",
            "purposefulstorage:pantsrack", "purposefulstorage:shoerack",
            "purposefulstorage:medallionrack",
            "purposefulstorage:saddlerack",
            "purposefulstorage:tuningcylinderrack",
            "purposefulstorage:clothrack",
            "purposefulstorage:resourcebin",
            "purposefulstorage:roperack",
            "purposefulstorage:swordpedestal",
            "substrate:fruitingbag", "substrate:sporepaper",
            "substrate:sporepaperprinted",
            "watersheds:wellpulley",
        };

        /// <summary>
        /// Some families appear in both lists and can therefore hang from a ceiling as well as
        /// stand on a floor.
        /// </summary>
        static readonly string[] CeilingFamilies = {
            "apelanterns:apemetallantern", "apelanterns:apepaperlantern",
            "foodshelves:ceilingrack", "watersheds:wellpulley"
        };

        public static bool IsSupported(AssetLocation code, BlockFacing face)
        {
            var families = face == BlockFacing.UP ? FloorFamilies
                : face == BlockFacing.DOWN ? CeilingFamilies : Array.Empty<string>();
            foreach (var family in families) if (MatchesFamily(code, family)) return true;
            return false;
        }

        internal static bool MatchesFamily(AssetLocation code, string family)
        {
            int separator = family.IndexOf(':');
            // A malformed family with no colon, a leading colon or a trailing colon never matches
            // anything.
            if (separator <= 0 || separator == family.Length - 1) return false;
            if (!code.Domain.Equals(family.Substring(0, separator),
                StringComparison.OrdinalIgnoreCase)) return false;
            string root = family.Substring(separator + 1);
            // The hyphen keeps roots from matching longer names: foodshelves:jar matches jar-north
            // but not jarlarge, which needs its own entry.
            return code.Path.Equals(root, StringComparison.OrdinalIgnoreCase)
                || code.Path.StartsWith(root + "-", StringComparison.OrdinalIgnoreCase);
        }
    }
}
