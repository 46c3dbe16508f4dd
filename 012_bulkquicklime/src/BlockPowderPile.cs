using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace bulkquicklime;

/// <summary>
/// Block of a powder pile: right-click goes to the pile, and a pile is built from a slot's items.
/// </summary>
public class BlockPowderPile : Block, IBlockItemPile
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityPowderPile pile)
            return pile.OnPlayerInteract(byPlayer);
        return base.OnBlockInteractStart(world, byPlayer, blockSel);
    }

    public bool Construct(ItemSlot slot, IWorldAccessor world, BlockPos pos, IPlayer player)
    {
        world.BlockAccessor.SetBlock(Id, pos);
        if (world.BlockAccessor.GetBlockEntity(pos) is not BlockEntityPowderPile pile) return false;
        pile.SetContents(slot.TakeOut(Math.Min(slot.StackSize, pile.MaxStackSize)));
        return true;
    }
}
