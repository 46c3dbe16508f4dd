/*
 * Runs the mechanical-power panning machine block. On load it reads its facing from the "side"
 * variant and its pan source from block attributes. A static cache maps each pan asset to its
 * panning drop table: EnsureDropsLoaded fills it, GetDropsForPan and CanBePanned read it, and
 * unloading clears it. Placement checks that this cell and the two cells above are free, picks a
 * facing from an adjacent mechanical block or the player's view, and then puts a top block above
 * whose Principal points back here. Dropped items that hit the machine are moved into inventory
 * slot 0 when they can be panned, and breaking the machine removes the top block and drops stored
 * items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PanningMachine.src;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace PanningMachine;

public class BlockPanningMachine : BlockMPBase
{
    /// <summary>
    /// Static, so it is shared by every variant of this block. The outer key is a pan asset, and
    /// the inner keys are material code patterns matched by wildcard in CanBePanned.
    /// </summary>
    private static readonly Dictionary<AssetLocation, Dictionary<string, PanningDrop[]>> dropsByPan = new();
    private BlockFacing orientation;

    internal AssetLocation PanSource { get; private set; }

    /// <summary>
    /// Only reads the cache and returns null when the pan has not been loaded; it never triggers
    /// loading.
    /// </summary>
    internal static Dictionary<string, PanningDrop[]>? GetDropsForPan(AssetLocation panLocation)
    {
        dropsByPan.TryGetValue(panLocation, out var drops);
        return drops;
    }

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);

        // The first letter of the side variant selects the facing; for example "north" gives 'n',
        // which gives North.
        orientation = BlockFacing.FromFirstLetter(Variant["side"][0]);

        // The code falls back to game:pan-wooden when the block has no attributes or no panSource
        // attribute.
        var panSourceCode = Attributes?["panSource"].AsString("game:pan-wooden") ?? "game:pan-wooden";
        PanSource = new AssetLocation(panSourceCode);
    }

    public override void OnUnloaded(ICoreAPI api)
    {
        // Clearing the static cache makes the drop tables rebuild on the next EnsureDropsLoaded
        // call.
        dropsByPan.Clear();
        base.OnUnloaded(api);
    }

    internal static void EnsureDropsLoaded(IWorldAccessor world, AssetLocation panLocation)
    {
        // Each pan is loaded only once; a pan that fails is never cached, so later calls retry and
        // log the error again.
        if (dropsByPan.ContainsKey(panLocation)) return;

        var pan = world.GetBlock(panLocation);
        if (pan?.Attributes == null || !pan.Attributes["panningDrops"].Exists)
        {
            world.Logger.Error($"[PanningMachine] Could not find pan '{panLocation}' or its panningDrops configuration!");
            return;
        }

        var drops = pan.Attributes["panningDrops"].AsObject<Dictionary<string, PanningDrop[]>>();

        // A null deserialization leaves the pan uncached, with no log message.
        if (drops == null) return;

        // Resolve non-wildcard stacks once per pan.
        foreach (PanningDrop[] entries in drops.Values)
            for (var i = 0; i < entries.Length; ++i)
                if (!entries[i].Code.Path.Contains("{rocktype}"))
                    entries[i].Resolve(world, "panningdrop");

        // The table is stored only after its fixed stacks have been resolved.
        dropsByPan[panLocation] = drops;
    }

    /// <summary>
    /// The base implementation is replaced with an empty body, so a neighbour connecting does not
    /// change this block.
    /// </summary>
    public override void DidConnectAt(IWorldAccessor world, BlockPos pos, BlockFacing face)
    {
    }

    public override bool HasMechPowerConnectorAt(IWorldAccessor world, BlockPos pos, BlockFacing face, BlockMPBase forBlock)
    {
        // Connectors exist only on the two faces perpendicular to the facing; for example, a
        // North-facing machine connects on East and West.
        return orientation != face && orientation != face.Opposite;
    }

    public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
    {
        if (!CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;

        // Strips the last dash segment from the code path, so a path like x-north gives x, to
        // which a side is then appended.
        var variant = Code.Path[..Code.Path.LastIndexOf('-')];

        // The first horizontal neighbour whose mechanical connector faces this position wins. The
        // variant side is that direction rotated counter-clockwise, so the connectors line up with
        // the neighbour: a neighbour to the East gives side North, which has connectors on East
        // and West.
        foreach (var dir in BlockFacing.HORIZONTALS)
        {
            var pos = blockSel.Position.AddCopy(dir);
            var block = world.BlockAccessor.GetBlock(pos);

            if (block is not IMechanicalPowerBlock mpBlock ||
                !mpBlock.HasMechPowerConnectorAt(world, pos, dir.Opposite, this)) continue;

            var loc = new AssetLocation("panningmachine", $"{variant}-{dir.GetCCW().Code}");
            var tryBlock = world.GetBlock(loc);
            // If placing this variant fails, the next direction is tried.
            if (!tryBlock.DoPlaceBlock(world, byPlayer, blockSel, itemstack)) continue;

            // The neighbour is told about the connection from its own side, hence the opposite
            // face.
            mpBlock.DidConnectAt(world, pos, dir.Opposite);
            WasPlaced(world, blockSel.Position, dir);
            return true;
        }

        {
            // If no adjacent mech block, attempt to place machine pointing according to player facing.
            var dir = SuggestedHVOrientation(byPlayer, blockSel)[0];
            // With no suggested orientation, placement fails.
            if (dir == null) return false;

            var loc = new AssetLocation("panningmachine", $"{variant}-{dir.Code}");
            var tryBlock = world.GetBlock(loc);
            if (!tryBlock.DoPlaceBlock(world, byPlayer, blockSel, itemstack)) return false;

            // A null connection facing tells the base that no neighbour was connected at
            // placement.
            WasPlaced(world, blockSel.Position, null);
            return true;
        }
    }

    public override void WasPlaced(IWorldAccessor world, BlockPos ownPos, BlockFacing connectedOnFacing)
    {
        base.WasPlaced(world, ownPos, connectedOnFacing);

        // The top cell is placed after the base placement logic has run.
        PlaceFakeBlock(world, ownPos);
    }

    static void PlaceFakeBlock(IWorldAccessor world, BlockPos pos)
    {
        var fakeBlock = world.GetBlock(new AssetLocation("panningmachine", "panningmachinetop"));
        // Setting the top block creates its entity; its Principal is set to this machine so that
        // the top cell forwards calls here. If the entity is not a BEMPMultiblock, no Principal is
        // set.
        world.BlockAccessor.SetBlock(fakeBlock.BlockId, pos.UpCopy());
        if (world.BlockAccessor.GetBlockEntity(pos.UpCopy()) is BEMPMultiblock be)
            be.Principal = pos;
    }

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        // The block above is cleared only when it is the panningmachinetop block, so an unrelated
        // block above is left alone.
        if (api.World.BlockAccessor.GetBlock(pos.UpCopy()).Code.Path == "panningmachinetop")
            world.BlockAccessor.SetBlock(0, pos.UpCopy());

        if (world.BlockAccessor.GetBlockEntity(pos) is BEPanningMachine be)
        {
            // Only Inventory[0] and InternalInventory[1] are dropped here, before the base break
            // runs.
            DropSlotContents(world, be.Inventory[0], pos);
            DropSlotContents(world, be.InternalInventory[1], pos);
        }

        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }

    static void DropSlotContents(IWorldAccessor world, ItemSlot slot, BlockPos pos)
    {
        if (slot.Empty) return;

        // The stack spawns at the block centre, and the slot is then emptied so the items exist
        // only as the dropped entity.
        world.SpawnItemEntity(slot.Itemstack, pos.ToVec3d().Add(0.5, 0.5, 0.5));
        slot.Itemstack = null;
        slot.MarkDirty();
    }

    public override bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode)
    {
        // Three cells must pass the base check: this one, the one above (where the top block goes)
        // and the one two above.
        if (!base.CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;

        var selection = blockSel.Clone();
        selection.Position = blockSel.Position.UpCopy();

        if (!base.CanPlaceBlock(world, byPlayer, selection, ref failureCode)) return false;

        selection.Position = blockSel.Position.UpCopy(2);
        return base.CanPlaceBlock(world, byPlayer, selection, ref failureCode);
    }

    public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos)
    {
        // Break any angled gear left dangling on the machine's facing side
        var loc = pos.AddCopy(orientation);
        
        var shaftOnFace = world.BlockAccessor.GetBlock(loc) as BlockAngledGears;
        
        // A gear with exactly one facing, pointing into the machine, has no other connection left,
        // so it is broken.
        if (shaftOnFace != null && shaftOnFace.Facings.Contains(orientation.Opposite) && shaftOnFace.Facings.Length == 1)
            world.BlockAccessor.BreakBlock(loc, null);

        // Check for broken connections on the opposite side and break those too
        loc = pos.AddCopy(orientation.Opposite);
        shaftOnFace = world.BlockAccessor.GetBlock(loc) as BlockAngledGears;

        if (shaftOnFace != null && shaftOnFace.Facings.Contains(orientation) && shaftOnFace.Facings.Length == 1)
            world.BlockAccessor.BreakBlock(loc, null);

        base.OnNeighbourBlockChange(world, pos, neibpos);
    }

    public override void OnEntityCollide(
        IWorldAccessor world,
        Entity entity,
        BlockPos pos,
        BlockFacing facing,
        Vec3d collideSpeed,
        bool isImpact)
    {
        // Only impacts by dropped item entities are handled; all other collisions are ignored
        // without calling the base.
        if (!isImpact || entity is not EntityItem entityItem)
            return;

        if (!CanBePanned(entityItem.Itemstack))
        {
            // Items that cannot be panned, or that do not fit, get the normal collision behaviour.
            base.OnEntityCollide(world, entity, pos, facing, collideSpeed, isImpact);
            return;
        }

        if (!TryMoveItemToMachine(world, entityItem, pos))
        {
            base.OnEntityCollide(world, entity, pos, facing, collideSpeed, isImpact);
        }
    }

    /// <summary>
    /// Returns true when any part of the item was absorbed, and false when the machine entity is
    /// missing, holds another item or is full.
    /// </summary>
    private static bool TryMoveItemToMachine(IWorldAccessor world, EntityItem entityItem, BlockPos pos)
    {
        if (world.BlockAccessor.GetBlockEntity(pos) is not BEPanningMachine be)
            return false;

        var incoming = entityItem.Itemstack;
        var slot = be.Inventory[0];

        // Machine empty — take the whole stack
        if (slot.Empty)
        {
            // The stack is cloned into the slot, and the entity is then removed, so the slot holds
            // the only copy.
            slot.Itemstack = incoming.Clone();
            slot.MarkDirty();
            be.MarkDirty();
            entityItem.Die(EnumDespawnReason.PickedUp);
            return true;
        }

        // Machine has a different item type — leave it
        if (!slot.Itemstack.Collectible.Code.Equals(incoming.Collectible.Code))
            return false;

        // Machine has some capacity
        var space = incoming.Collectible.MaxStackSize - slot.StackSize;
        // For example, with a max stack size of 64 and 50 items in the slot, space is 14.
        if (space <= 0)
            return false;

        // Move what fits
        var toMove = Math.Min(space, incoming.StackSize);
        // Continuing the example, 20 incoming items move 14, and the entity keeps 6 and stays in
        // the world.
        slot.Itemstack.StackSize += toMove;
        entityItem.Itemstack.StackSize -= toMove;

        slot.MarkDirty();
        be.MarkDirty();

        // The entity is removed only when its whole stack was moved.
        if (entityItem.Itemstack.StackSize <= 0)
            entityItem.Die(EnumDespawnReason.PickedUp);

        return true;
    }


    /// <summary>
    /// A block counts as pannable only when its "pannable" attribute is true.
    /// </summary>
    public virtual bool IsPannableMaterial(Block block) => block.Attributes?.IsTrue("pannable") == true;

    private bool CanBePanned(ItemStack itemstack)
    {
        if (itemstack?.Collectible == null) return false;

        // Blocks are judged only by their attribute, never by the drop table.
        if (itemstack.Collectible is Block block) return IsPannableMaterial(block);

        var drops = GetDropsForPan(PanSource);
        // Loose items are always rejected until EnsureDropsLoaded has cached this block's
        // PanSource.
        if (drops == null) return false;

        // Loose items are matched against the panningDrops keys.
        var code = itemstack.Collectible.Code.Path;
        // Each key is a wildcard pattern; a key like sand-* would match the path sand-granite.
        foreach (var rockCode in drops.Keys)
            if (WildcardUtil.Match(rockCode, code))
                return true;

        return false;
    }

    public override string GetHeldItemName(ItemStack itemStack)
    {
        var baseName = base.GetHeldItemName(itemStack);
        // Pans from the default game domain keep the plain name, while pans from other domains add
        // the pan's name and the mod's name.
        if (PanSource.Domain == GlobalConstants.defaultDomain) return baseName;

        var panStack = ResolvePanSourceStack(PanSource);
        if (panStack == null) return baseName;

        // If the mod or its info is missing, modName is null and the parentheses are empty.
        var modName = api.ModLoader.GetMod(PanSource.Domain)?.Info?.Name;
        return $"{baseName} - {panStack.GetName()} ({modName})";
    }

    ItemStack? ResolvePanSourceStack(AssetLocation code)
    {
        // The code is looked up as a block first and as an item second.
        Block block = api.World.GetBlock(code);
        if (block != null) return new ItemStack(block);

        Item item = api.World.GetItem(code);
        if (item != null) return new ItemStack(item);

        return null;
    }
}
