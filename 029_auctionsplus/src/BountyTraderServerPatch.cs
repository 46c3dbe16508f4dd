/*
 * Harmony prefixes that run before the trader entity's client packet handler and the conversation
 * behaviour's handler. Each passes the player and a live trading humanoid to
 * RegisterKnownTraderFromEntity, which checks distance and records the discovery. Both return
 * true, so the game's own handler still runs.
 */
#nullable enable
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace auctionsplus;

internal static class BountyTraderServerPatch
{
    public static bool TraderPacketPrefix(
        EntityTradingHumanoid __instance,
        IServerPlayer player,
        int packetid)
    {
        AuctionsPlusBountiesSystem? system = AuctionsPlusBountiesSystem.Instance;
        if (system == null || player.Entity == null || !__instance.Alive)
        {
            return true;
        }

        system.RegisterKnownTraderFromEntity(player, __instance);
        return true;
    }

    public static bool ConversablePacketPrefix(
        EntityBehaviorConversable __instance,
        IServerPlayer player,
        int packetid)
    {
        // The conversation behaviour is attached to many kinds of entity. Only those whose owner
        // is a live trading humanoid are registered.
        AuctionsPlusBountiesSystem? system = AuctionsPlusBountiesSystem.Instance;
        if (system == null ||
            player.Entity == null ||
            __instance.entity is not EntityTradingHumanoid traderEntity ||
            !traderEntity.Alive)
        {
            return true;
        }

        system.RegisterKnownTraderFromEntity(player, traderEntity);
        return true;
    }
}
