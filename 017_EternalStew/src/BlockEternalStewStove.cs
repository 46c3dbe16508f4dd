using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace EternalStew;

/// <summary>
/// The stove block: right-click with fuel feeds it, any other right-click lights it; the client
/// particle tick draws its flames and smoke.
/// </summary>
public class BlockEternalStewStove : Block
{
    /// <summary>
    /// Fuel is anything that burns: combustible properties with a burn duration.
    /// </summary>
    public static bool IsAllowedFuel(ItemStack stack)
    {
        return stack?.Collectible?.CombustibleProps?.BurnDuration > 0;
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityEternalStewStove stove)
            return base.OnBlockInteractStart(world, byPlayer, blockSel);

        ItemSlot slot = byPlayer.InventoryManager.ActiveHotbarSlot;
        if (!slot.Empty && IsAllowedFuel(slot.Itemstack)) return stove.TryAddFuel(slot);
        return stove.TryIgnite(byPlayer);
    }

    public override bool ShouldReceiveClientParticleTicks(IWorldAccessor world, IPlayer byPlayer, BlockPos pos, out bool isWindAffected)
    {
        isWindAffected = false;
        return world.BlockAccessor.GetBlockEntity(pos) is BlockEntityEternalStewStove { IsBurning: true };
    }

    public override void OnAsyncClientParticleTick(IAsyncParticleManager manager, BlockPos pos, float windAffectednessAtPos, float secondsTicking)
    {
        if (manager.BlockAccess.GetBlockEntity(pos) is BlockEntityEternalStewStove stove)
            stove.RenderParticleTick(manager, pos, windAffectednessAtPos, secondsTicking, ParticleProperties);
    }
}
