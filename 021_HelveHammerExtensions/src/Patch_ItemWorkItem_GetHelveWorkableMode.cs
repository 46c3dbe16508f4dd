/*
 * Harmony prefix on the anvil's helve workable check. When the selected recipe counts as workable
 * and the anvil's metal tier is high enough, it forces a voxel-sufficiency test and skips the
 * original method.
 */
using HarmonyLib;
using Vintagestory.GameContent;

namespace HelveHammerExtensions
{
    [HarmonyPatch(typeof(ItemWorkItem))]
    [HarmonyPatch("GetHelveWorkableMode")]
    public class Patch_ItemWorkItem_GetHelveWorkableMode
    {
        public static bool Prefix(ref EnumHelveWorkableMode __result, ref BlockEntityAnvil beAnvil)
        {
            bool recipeIsWorkable = Core.Config.DefaultWorkable;
            if (beAnvil.SelectedRecipe.Output.Attributes != null)
            {
                // Any attributes object lets the recipe's own flag decide, and a missing flag then
                // reads as false rather than DefaultWorkable.
                recipeIsWorkable = beAnvil.SelectedRecipe.Output.Attributes["helvehammerworkable"].AsBool(false);
            }

            if (recipeIsWorkable || Core.Config.AllWorkable)
            {
                // With the default AnvilTier of 3, anvils of tier 3 and above qualify.
                if (beAnvil.OwnMetalTier >= Core.Config.AnvilTier)
                {
                    __result = EnumHelveWorkableMode.TestSufficientVoxelsWorkable;
                    return false;
                }
            }

            // Returning true runs the original GetHelveWorkableMode.
            return true;
        }
    }
}
