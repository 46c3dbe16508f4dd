/*
 * Multiplies an entity's computed walk speed by a cold slow factor and a haste factor. The factors
 * come from the runic control-effects behavior when the entity has one, and otherwise from timed
 * watched attributes.
 */
using HarmonyLib;
using RunicMagic.Casting.Entities;
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace RunicMagic.Casting;

[HarmonyPatch(typeof(EntityAgent), nameof(EntityAgent.GetWalkSpeedMultiplier))]
internal static class RunicColdWalkSpeedPatch
{
    /// <summary>
    /// These are fallback watched-attribute keys, read only when the entity lacks the
    /// control-effects behavior.
    /// </summary>
    private const string ColdSlowExpiresAttribute = "runicmagic:coldSlowExpiresAtMs";
    private const string ColdSlowMovementAttribute = "runicmagic:coldSlowMovementMultiplier";
    private const string HasteExpiresAttribute = "runicmagic:hasteExpiresAtMs";
    private const string HasteMovementAttribute = "runicmagic:hasteMovementMultiplier";

    [HarmonyPostfix]
    private static void Postfix(EntityAgent __instance, ref double __result)
    {
        EntityBehaviorRunicControlEffects controls = __instance.GetBehavior<EntityBehaviorRunicControlEffects>();
        if (controls != null)
        {
            __result *= controls.GetColdSlowMovementMultiplier();
            __result *= controls.GetHasteMovementMultiplier();
            // Returning here means the watched attributes are ignored whenever the behavior
            // exists.
            return;
        }

        // Only an expiry stamp later than the current time counts as active.
        long nowMs = __instance.World.ElapsedMilliseconds;
        if (__instance.WatchedAttributes.GetDouble(ColdSlowExpiresAttribute) > nowMs)
        {
            // The clamp keeps cold slow between 0.01 and 1, so it can never stop or speed up
            // movement: a stored 0 becomes 0.01 and a stored 1.5 becomes 1.
            __result *= Math.Clamp(__instance.WatchedAttributes.GetFloat(ColdSlowMovementAttribute, 1f), 0.01f, 1f);
        }

        if (__instance.WatchedAttributes.GetDouble(HasteExpiresAttribute) > nowMs)
        {
            // Haste can only speed up movement: a stored 0.8 is lifted to 1.
            __result *= Math.Max(1f, __instance.WatchedAttributes.GetFloat(HasteMovementAttribute, 1f));
        }
    }
}
