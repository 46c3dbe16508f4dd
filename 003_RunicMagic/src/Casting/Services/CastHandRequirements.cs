/*
 * Reports whether a server player's offhand holds no item; a missing offhand slot also counts as
 * empty.
 */
using System;
using Vintagestory.API.Server;

namespace RunicMagic.Casting.Services;

public static class CastHandRequirements
{
    public static bool HasEmptyOffhand(IServerPlayer player)
    {
        ArgumentNullException.ThrowIfNull(player);
        return player.InventoryManager.OffhandHotbarSlot?.Itemstack == null;
    }
}
