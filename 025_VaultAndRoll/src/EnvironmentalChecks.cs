/*
 * Decides on the client whether the local player may start a vault. It checks the player's state
 * in a fixed order: hanging, crawling, sneaking, mounted, floor-sitting, then water. Only the
 * first check that fails is reported, as an in-game error with its own code. The method returns
 * false silently when there is no player entity.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace VaultAndRoll
{
    internal static class EnvironmentalChecks
    {
        public static bool CanVault(ICoreClientAPI capi)
        {
            // If the API, world, player or entity is null, the chain yields null and the method
            // returns false without showing any error.
            var player = capi?.World?.Player?.Entity;
            if (player == null) return false;

            // hanging check
            if (player.WatchedAttributes.GetBool("catchledge:hanging", false))
            {
                capi?.TriggerIngameError(typeof(EnvironmentalChecks), "vault_blocked_hanging", "You can't do this hanging.");
                return false;
            }

            // crawling check
            if (player.WatchedAttributes.GetBool("crawlanddive:crawling", false))
            {
                capi?.TriggerIngameError(typeof(EnvironmentalChecks), "vault_blocked_crawling", "You can't do this crawling.");
                return false;
            }

            // sneaking check
            if (player.Controls?.Sneak == true)
            {
                capi?.TriggerIngameError(typeof(EnvironmentalChecks), "vault_blocked_sneak", "You can't do this sneaking.");
                return false;
            }

            // If player is mounted on something => disallow
            if (player.MountedOn != null)
            {
                capi?.TriggerIngameError(typeof(EnvironmentalChecks), "vault_blocked_mounted", "You can't do this mounted.");
                return false;
            }

            // If player is sat on the floor => disallow
            if (player.Controls?.FloorSitting == true)
            {
                capi?.TriggerIngameError(typeof(EnvironmentalChecks), "vault_blocked_floorsit", "You can't do this while sitting.");
                return false;
            }

            // disallow vaulting while swimming or wading in water
            bool inWater = (player.CurrentControls & EnumEntityActivity.Swim) != 0 || player.FeetInLiquid;
            // Water blocks the vault if either the swim activity bit is set in CurrentControls or
            // the feet are in liquid, so wading without swimming also counts.
            if (inWater)
            {
                capi?.TriggerIngameError(typeof(EnvironmentalChecks), "vault_blocked_water", "You can't do this in water.");
                return false;
            }

            // Reached only when all six checks pass.
            return true;
        }
    }
}
