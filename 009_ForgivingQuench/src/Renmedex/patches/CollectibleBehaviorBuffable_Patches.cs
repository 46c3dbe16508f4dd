/*
 * Postfix on CollectibleBehaviorBuffable.applyQuenchableBuffs that gives the resulting stack the
 * same fraction of its maximum durability that the source stack had, but only when the source item
 * carries QuenchibleToolDurabilityBehaviour.
 */
using HarmonyLib;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace Renmedex.patches
{
    [HarmonyPatch]
    [HarmonyPatch(typeof(CollectibleBehaviorBuffable))]
    public class CollectibleBehaviorBuffable_Patches
    {
        static FieldInfo metalProps;

        [HarmonyPatch(nameof(CollectibleBehaviorBuffable.applyQuenchableBuffs))]
        static void Postfix(ItemStack stack, ItemStack takeBuffsFromStack)
        {
            //Only interested in quenchable tools (little recursive but works)
            if (takeBuffsFromStack.Item.GetCollectibleBehavior<ForgivingQuench.QuenchibleToolDurabilityBehaviour>(true) == null)
            {
                // Other items keep whatever durability the original method set.
                return;
            }
            float currentDurabilityFraction = takeBuffsFromStack.Item.GetRemainingDurability(takeBuffsFromStack) / (float)takeBuffsFromStack.Item.GetMaxDurability(takeBuffsFromStack);
            // Adding 0.5 before truncating rounds to the nearest whole point: for example, 70/100
            // gives 0.7, and a maximum of 250 gives 175.5, which becomes 175.
            int percentageDurability = (int)(stack.Item.GetMaxDurability(stack) * currentDurabilityFraction + 0.5f);
            stack.Item.SetDurability(stack, percentageDurability);
        }
    }
}
