/*
 * A runic cache block that refuses to open by right-click and hands breaking to its block entity,
 * which decides whether the break goes ahead.
 */
using RunicMagic.World.BlockEntities;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RunicMagic.World.Blocks;

public sealed class BlockRunicCache : Block
{
    public override bool OnBlockInteractStart(
        IWorldAccessor world,
        IPlayer byPlayer,
        BlockSelection blockSel)
    {
        // Positions without a runic cache entity behave as a plain block.
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityRunicCache cache)
        {
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }

        if (world.Side == EnumAppSide.Server && byPlayer is IServerPlayer serverPlayer)
        {
            cache.NotifyBreakRequired(serverPlayer);
        }

        // Returns true on both sides so the interaction counts as handled even where no message is
        // sent.
        return true;
    }

    public override void OnBlockBroken(IWorldAccessor world, global::Vintagestory.API.MathTools.BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1.0f)
    {
        // Only an unlooted cache broken by a server player goes through `TryBreakOpen`. If that
        // call fails (claim denied or loot unresolved), the method returns early and the block is
        // not broken. In every other case, the base break runs.
        if (world.Side == EnumAppSide.Server &&
            byPlayer is IServerPlayer serverPlayer &&
            world.BlockAccessor.GetBlockEntity(pos) is BlockEntityRunicCache cache &&
            !cache.IsLooted &&
            !cache.TryBreakOpen(serverPlayer))
        {
            return;
        }

        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }
}
