/*
 * Two Harmony prefixes run on the server when a player sends a packet to a trading entity or to
 * its conversation behaviour. Each one filters for a single packet id and then reports the trader
 * to the bounty system as known to that player. Both return void, so the original handler always
 * runs afterwards.
 */
namespace auctionsplus
{
    using HarmonyLib;
    using System.Reflection;
    using Vintagestory.API.Common;
    using Vintagestory.API.Common.Entities;
    using Vintagestory.API.Server;
    using Vintagestory.GameContent;

    internal static class BountyTraderServerPatch
    {
        private const int OpenTradePacketId = 1001;
        /// <summary>
        /// Reflection handle on EntityBehavior's field named "entity", read to find the entity a
        /// conversation behaviour belongs to.
        /// </summary>
        private static readonly FieldInfo EntityField = AccessTools.Field(typeof(EntityBehavior), "entity");

        /// <summary>
        /// Harmony binds __instance to the patched object, and binds player and packetid to the
        /// original method's arguments by name, so these parameter names must match the target.
        /// </summary>
        public static void TraderPacketPrefix(EntityTradingHumanoid __instance, IServerPlayer player, int packetid)
        {
            if (packetid != OpenTradePacketId)
            {
                return;
            }

            // The null-conditional call makes this do nothing when the bounty system has no
            // instance.
            AuctionsPlusBountiesSystem.Instance?.RegisterKnownTraderFromEntity(player, __instance);
        }

        public static void ConversablePacketPrefix(EntityBehaviorConversable __instance, IServerPlayer player, int packetid)
        {
            if (packetid != EntityBehaviorConversable.BeginConvoPacketId)
            {
                return;
            }

            // Conversations with entities that are not EntityTradingHumanoid are ignored.
            if (EntityField.GetValue(__instance) is not EntityTradingHumanoid trader)
            {
                return;
            }

            AuctionsPlusBountiesSystem.Instance?.RegisterKnownTraderFromEntity(player, trader);
        }
    }
}
