/*
 * Acts as the upper cell of a two-block panning machine, passing its work to the machine block
 * below. Each handler reads the BEMPMultiblock at its position and, when that entity has a
 * Principal position, forwards the call to the block or block entity found there. When there is no
 * such entity or no Principal, each handler falls back to the base Block behaviour or to a fixed
 * result. Breaking breaks the principal first and then this cell. Collisions go to the block
 * directly below, but only when that block is a BlockPanningMachine.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace PanningMachine.src;

internal class BlockMPMultiblockPanningMachine : Block
{
    public override float OnGettingBroken(
        IPlayer player,
        BlockSelection blockSel,
        ItemSlot itemslot,
        float remainingResistance,
        float dt,
        int counter)
    {
        // The player or its entity may be null, so the world falls back to the block's own API
        // world.
        var world = player?.Entity?.World ?? api.World;

        // Without a multiblock entity that knows its principal there is nothing to forward to, so
        // 1 is returned as the remaining resistance.
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BEMPMultiblock
            {
                Principal: not null
            } be)
            return 1;

        var block = world.BlockAccessor.GetBlock(be.Principal);
        // The selection is cloned so that moving it to the principal leaves the caller's selection
        // unchanged.
        var sel = blockSel.Clone();
        sel.Position = be.Principal;

        return block.OnGettingBroken(player, sel, itemslot, remainingResistance, dt, counter);
    }

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        if (world.BlockAccessor.GetBlockEntity(pos) is not BEMPMultiblock { Principal: not null } be)
        {
            base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
            return;
        }

        var principalPos = be.Principal;
        // The principal is broken before this cell, so the machine's own break logic runs while
        // this top cell still exists.
        world.BlockAccessor.GetBlock(principalPos).OnBlockBroken(world, principalPos, byPlayer, dropQuantityMultiplier);

        // On the client only, each horizontal neighbour of the principal is told that the
        // principal changed.
        if (api.Side == EnumAppSide.Client)
        {
            foreach (var facing in BlockFacing.HORIZONTALS)
            {
                var npos = principalPos.AddCopy(facing);
                world.BlockAccessor.GetBlock(npos)
                     .OnNeighbourBlockChange(world, npos, principalPos);
            }
        }

        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        // Both lookups must succeed before the interaction is handed to the machine's entity;
        // otherwise the base handler runs.
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BEMPMultiblock { Principal: not null } multiblockEntity &&
            world.BlockAccessor.GetBlockEntity(multiblockEntity.Principal) is BEPanningMachine panningMachineEntity)
        {
            return panningMachineEntity.OnInteract(byPlayer, blockSel);
        }

        return base.OnBlockInteractStart(world, byPlayer, blockSel);
    }

    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
    {
        var accessor = world.BlockAccessor;

        // Without a principal, the pick result falls back to a stack of the
        // panningmachine:panningmachine block.
        if (accessor.GetBlockEntity(pos) is not BEMPMultiblock { Principal: not null } be)
            return new ItemStack(world.GetBlock(new AssetLocation("panningmachine",
                "panningmachine")));

        return accessor.GetBlock(be.Principal)
                       .OnPickBlock(world, be.Principal);
    }

    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
    {
        var stringBuilder = new StringBuilder();

        // The name comes from the principal's pick stack, so the top cell shows the machine's
        // name; a null stack appends nothing.
        stringBuilder.Append(OnPickBlock(world, pos)?.GetName());

        foreach (var blockBehavior in BlockBehaviors)
        {
            blockBehavior.GetPlacedBlockName(stringBuilder, world, pos);
        }

        // TrimEnd removes trailing whitespace that the behaviours may have appended.
        return stringBuilder.ToString().TrimEnd();
    }

    public override void OnEntityCollide(IWorldAccessor world, Entity entity, BlockPos pos, BlockFacing facing, Vec3d collideSpeed, bool isImpact)
    {
        // Collisions are ignored unless the block below is the machine.
        if (world.BlockAccessor.GetBlock(pos.Down()) is not BlockPanningMachine machine)
            return;
        
        machine.OnEntityCollide(world, entity, pos, facing, collideSpeed, isImpact);
    }
}
