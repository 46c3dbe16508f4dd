using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Noprotectedzones
{
    [HarmonyPatch]
    public static class TraderPricePatch
    {
        public static ILogger Logger;

        // Cached reflection handle to the (non-public) traderEntity field on InventoryTrader
        private static readonly FieldInfo TraderEntityField =
            AccessTools.Field(typeof(InventoryTrader), "traderEntity");

        /// <summary>
        /// Returns the anger-based markup for the player currently trading with this trader.
        /// Returns 1f (no markup) if no trading player or stored markup is found.
        /// </summary>
        private static float GetMarkup(InventoryTrader inv)
        {
            // A null field handle, from a renamed private field, also falls back to no markup.
            EntityTradingHumanoid trader = TraderEntityField?.GetValue(inv) as EntityTradingHumanoid;
            if (trader == null)
            {
                Logger?.Debug("[npz] GetMarkup: traderEntity field null/not-a-trader -> 1f");
                return 1f;
            }

            // The trader stores who is currently trading in its synced attributes; markups apply
            // only to that player.
            string uid = trader.WatchedAttributes.GetString("tradingPlayerUID");
            if (string.IsNullOrEmpty(uid))
            {
                Logger?.Debug("[npz] GetMarkup: no tradingPlayerUID set on trader -> 1f");
                return 1f;
            }

            // The player or its Entity may be null, so guard it.
            IPlayer player = trader.World?.PlayerByUid(uid);
            // The markup attribute is read from the player's entity, defaulting to 1 when absent
            // or when the player is offline.
            float markup = player?.Entity?.WatchedAttributes?.GetFloat("noprotectedzones:trademarkup", 1f) ?? 1f;
            Logger?.Debug("[npz] GetMarkup: uid={0}, player={1}, markup={2}", uid, player?.PlayerName ?? "<none>", markup);
            // Markups below 1 are clamped, so stored values can never discount prices.
            return markup < 1f ? 1f : markup;
        }

        /// <summary>
        /// Postfix: multiply the base cost of a trade by the player's markup.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryTrader), nameof(InventoryTrader.GetTotalCost))]
        public static void GetTotalCostPostfix(InventoryTrader __instance, ref int __result)
        {
            // Free or negative totals are passed through untouched.
            if (__result <= 0) return;
            float markup = GetMarkup(__instance);
            if (markup > 1f)
            {
                int basePrice = __result;
                // Rounded up so any markup above 1 raises a nonzero price by at least one: 3 at
                // x1.5 becomes 5.
                __result = (int)System.Math.Ceiling(__result * markup);
                Logger?.Debug("[npz] GetTotalCostPostfix: {0} -> {1} (x{2})", basePrice, __result, markup);
            }
            else
            {
                Logger?.Debug("[npz] GetTotalCostPostfix: no markup applied (markup={0})", markup);
            }
        }

        /// <summary>
        /// Postfix: divide what the trader gives you back by the markup.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryTrader), nameof(InventoryTrader.GetTotalGain))]
        public static void GetTotalGainPostfix(InventoryTrader __instance, ref int __result)
        {
            if (__result <= 0) return;
            float markup = GetMarkup(__instance);
            if (markup > 1f)
            {
                int baseGain = __result;
                // Rounded down, so 3 at /1.5 gives 2 and 1 at /2 gives 0.
                __result = (int)System.Math.Floor(__result / markup);
                Logger?.Debug("[npz] GetTotalGainPostfix: {0} -> {1} (/{2})", baseGain, __result, markup);
            }
            else
            {
                Logger?.Debug("[npz] GetTotalGainPostfix: no markup applied (markup={0})", markup);
            }
        }
    }
}
