using HarmonyLib;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Common;
using VaultAndRoll;
using VaultAndRoll.Config;
using System;

namespace VaultAndRoll
{
    // Prefix on Entity.ReceiveDamage to scale fall damage while a roll/air-roll activity is running.
    // This runs on the server only (entities are authoritative on the server).
    [HarmonyPatch(typeof(Entity), "ReceiveDamage")]
    internal static class Entity_ReceiveDamage_RollReduce_Patch
    {
        /// <summary>
        /// Harmony prefix. Because damage is passed by ref, ReceiveDamage continues with the scaled
        /// value. For example, 10 fall damage with RollDamageScale 0.5 becomes 5.
        /// </summary>
        private static void Prefix(Entity __instance, DamageSource damageSource, ref float damage)
        {
            // If we don't have an entity or api, there's nothing to do.
            if (__instance == null || __instance.Api == null) return;

            // Only modify damage on the server.
            if (!__instance.Api.Side.IsServer()) return;

            // If damage is not positive, skip modifications so we don't accidentally apply to heals or no-op damage.
            if (damage <= 0) return;

            // Only handle gravity (fall) damage.
            if (damageSource == null) return;
            if (damageSource.Type != EnumDamageType.Gravity) return;

            // Only players have the roll activity set; cast and ensure non-null.
            if (!(__instance is EntityPlayer player)) return;

            // If our roll or confirm activity isn't running, skip.
            bool rollActivated = player.IsActivityRunning(Networking.RollPrepActivityKey) || player.IsActivityRunning(Networking.RollConfirmActivityKey);
            if (!rollActivated) return;

            // Clear both activities so the reduction applies only once.
            player.SetActivityRunning(Networking.RollPrepActivityKey, 0);
            player.SetActivityRunning(Networking.RollConfirmActivityKey, 0);

            // Server authoritative: scale the damage using RollDamageScale from config.
            float multiplier = VaultRollConfig.RollDamageScale;
            // A negative scale is clamped to 0, so damage never turns negative. There is no upper
            // clamp, so a scale above 1 increases fall damage.
            if (multiplier < 0f) multiplier = 0f;
            damage = damage * multiplier;
        }
    }
}
