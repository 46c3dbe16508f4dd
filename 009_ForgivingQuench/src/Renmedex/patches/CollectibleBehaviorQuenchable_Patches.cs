/*
 * Prefix that stands in for CollectibleBehaviorQuenchable.IsGettingCooled on the server. A failed
 * quench removes a configured percentage of maximum durability instead of shattering the item, and
 * the item is lost only when its durability reaches zero. The shatter roll is made once per stack
 * and cached in the stack's "willbreak" temp attribute. Damage is then applied when the coolant is
 * at or below the metal's settled temperature, or on a 5% chance per call. Returning false skips
 * the original method; returning true, on the client or when the private field can't be found,
 * lets the original run unchanged.
 */
using HarmonyLib;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Renmedex.patches
{
    [HarmonyPatch]
    [HarmonyPatch(typeof(CollectibleBehaviorQuenchable))]
    public class CollectibleBehaviorQuenchable_Patches
    {
        /// <summary>
        /// Cached reflection handle to the private metalProps field, looked up on the first server
        /// call.
        /// </summary>
        static FieldInfo metalProps;

        /* When we quench something above our target, apply damage to item (rather than destroying it) */
        [HarmonyPatch(nameof(CollectibleBehaviorQuenchable.IsGettingCooled))]
        static bool Prefix(
            CollectibleBehaviorQuenchable __instance,
            IWorldAccessor world,
            ItemSlot slot,
            Vec3d pos,
            float temperature)
        {
            if (world.Side == EnumAppSide.Client)
            {
                return true;
            }
            if (metalProps == null)
            {
                metalProps = AccessTools.Field(typeof(CollectibleBehaviorQuenchable), "metalProps");
                if (metalProps == null)
                {
                    // If the field can't be resolved, the original shatter logic runs rather than
                    // this one.
                    return true;
                }
            }

            string cstate = __instance.GetState(slot.Itemstack);
            // States other than quench or overheat do nothing at all, because the original is
            // skipped as well.
            if (cstate != "quench" && cstate != "overheat") return false;

            // Only acts when the coolant is more than 2 degrees colder than the item.
            if (temperature < __instance.collObj.GetTemperature(world, slot.Itemstack) - 2f)
            {
                float chanceToShatter = __instance.GetShatterChance(world, slot.Itemstack);

                // Rolling only when the attribute is absent keeps repeated cooling ticks from
                // rolling again.
                if (!slot.Itemstack.TempAttributes.HasAttribute("willbreak"))
                {
                    slot.Itemstack.TempAttributes.SetBool("willbreak", world.Rand.NextDouble() < chanceToShatter);
                }

                if (slot.Itemstack.TempAttributes.GetBool("willbreak", false))
                {
                    var metalProps = (CollectibleBehaviorQuenchable.MetalPropertyVariant)CollectibleBehaviorQuenchable_Patches.metalProps.GetValue(__instance);

                    if (temperature <= metalProps.settledTemperature || world.Rand.NextDouble() < 0.05)
                    {
                        var collObj = slot.Itemstack.Item;

                        float failDUrabilityFraction = ForgivingQuench.ForgivingQuench_ModSystem.ForgivingQuenchConfig.QuenchFailDurabilityLoss * 0.01f;
                        // For example, with the default of 30 the fraction is 0.3; a maximum of
                        // 100 gives 30.5, so 30 points are lost, and 20 remaining becomes -10,
                        // which breaks the item.
                        int percentageDurability = (int)(collObj.GetMaxDurability(slot.Itemstack) * failDUrabilityFraction + 0.5f);
                        int newDurability = collObj.GetRemainingDurability(slot.Itemstack) - percentageDurability;

                        collObj.SetDurability(slot.Itemstack, newDurability);
                        if (newDurability <= 0)
                        {
                            // Item broken
                            world.PlaySoundAt(new AssetLocation("sounds/effect/toolbreak"), pos.X, pos.Y, pos.Z, null, false, 16);
                            world.SpawnCubeParticles(pos, slot.Itemstack, .25f, 30, 1.0f, null);
                            // Clearing the slot is what destroys the item.
                            slot.Itemstack = null;
                        }
                        else
                        {
                            // Item retained, perform damage
                            world.PlaySoundAt(new AssetLocation("sounds/effect/toolbreak"), pos.X, pos.Y, pos.Z, null, false, 16);
                            world.SpawnCubeParticles(pos, slot.Itemstack, .25f, 10, 1.0f, null);
                            // Storing false, rather than removing the flag, stops the item from
                            // being damaged again while it keeps cooling and also blocks a new
                            // roll.
                            slot.Itemstack.TempAttributes.SetBool("willbreak", false);
                        }
                        // Marks the changed slot so that the durability change or removal is
                        // synced.
                        slot.MarkDirty();
                    }
                }
            }
            // Every path that reaches here skips the original method.
            return false;
        }
    }
}
