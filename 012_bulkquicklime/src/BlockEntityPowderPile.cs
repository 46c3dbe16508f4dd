/*
 * Shared base for lime and quicklime piles: a one-slot item pile of up to 16 items whose height,
 * mesh and falling behaviour follow its stack size. On the client, Initialize creates a
 * PowderPileRenderer that receives the mesh built in Tesselate, and removal or unload disposes it.
 * On the server, each player interaction and each successful merge runs TriggerPileChanged, which
 * may send two items off toward a horizontal neighbour as a falling block through
 * TryPartialCollapse. The inventory lock is taken around content replacement and mesh building so
 * the two do not run at the same time. Subclasses supply only the block code and the sound.
 */
using System;
using System.Linq;
using System.Text;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace bulkquicklime;

public abstract class BlockEntityPowderPile :
    BlockEntityItemPile,
    ITexPositionSource,
    IFallingBlockMeshSource
{
    /// <summary>
    /// Null on the server; the code using it runs on the client.
    /// </summary>
    protected ICoreClientAPI capi;
    private PowderPileRenderer renderer;
    public abstract override string BlockCode { get; }
    public abstract override AssetLocation SoundLocation { get; }

    /// <summary>
    /// Merges ignore temperature and fired hours, so piles at different heat still combine.
    /// </summary>
    private static readonly string[] PileIgnoredStackAttributes =
        GlobalConstants.IgnoredStackAttributes.Append("temperature").Append("hoursHeatReceived");

    public override int MaxStackSize => 16;
    public override int DefaultTakeQuantity => 2;
    public override int BulkTakeQuantity => 2;
    /// <summary>
    /// Two items per layer, with a single item still showing one: 1 gives 1, 5 gives 2, 16 gives 8,
    /// and an empty slot gives 0.
    /// </summary>
    public int Layers => inventory[0].StackSize == 1 ? 1 : inventory[0].StackSize / 2;

    public TextureAtlasPosition this[string textureCode]
    {
        get
        {
            // The texture is picked by the held item's code path, so the block's textures must
            // hold a key for every item path it can contain.
            var itemCode = inventory[0].Itemstack.Collectible.Code.Path;
            return capi.BlockTextureAtlas.Positions[Block.Textures[itemCode].Baked.TextureSubId];
        }
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        base.GetBlockInfo(forPlayer, dsc);

        if (inventory==null || inventory[0]==null || inventory[0].Empty) return;

        var itemStack = inventory[0].Itemstack;
        if (itemStack?.Collectible == null) return;

        var temp = itemStack.Collectible.GetTemperature(Api.World, itemStack);
        // Temperature is shown only above 20, and fired hours only when some were stored.
        if (temp > 20) dsc.AppendLine(Lang.Get("temperature-precise", temp));

        var hoursHeat = itemStack.Attributes.GetFloat("hoursHeatReceived", 0);
        if (hoursHeat > 0) dsc.AppendLine(Lang.Get("Fired for {0:0.##} hours", hoursHeat));
    }

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);

        capi = api as ICoreClientAPI;
        // The renderer exists only on the client.
        if (capi != null) renderer = new PowderPileRenderer(capi, this);
    }

    public override void OnBlockRemoved()
    {
        base.OnBlockRemoved();
        // Disposed and dropped both on removal and on unload.
        renderer?.Dispose();
        renderer = null;
    }

    public override void OnBlockUnloaded()
    {
        base.OnBlockUnloaded();
        renderer?.Dispose();
        renderer = null;
    }

    public override bool OnPlayerInteract(IPlayer byPlayer)
    {
        var result = base.OnPlayerInteract(byPlayer);
        // Runs after every interaction, whether or not the base call changed the pile.
        TriggerPileChanged();
        return result;
    }

    public void SetContents(ItemStack stack)
    {
        // Same lock as the tesselation methods, so a mesh is never built while the stack is being
        // swapped.
        lock (inventoryLock)
        {
            inventory[0].Itemstack = stack;
            MarkDirty(true);
        }
    }

    public ItemSlot ContentSlot => inventory[0];

    private void TriggerPileChanged()
    {
        if (Api.Side != EnumAppSide.Server) return;

        // Check each horizontal neighbour and let part of this pile slide off when it towers over it.
        var belowPile = Api.World.BlockAccessor.GetBlockEntity(Pos.DownCopy()) as BlockEntityPowderPile;
        // Layers of the pile directly below, or 0 when there is none.
        var visualMass = belowPile?.Layers ?? 0;

        foreach (var blockFacing in BlockFacing.HORIZONTALS)
        {
            var offsetPos = Pos.AddCopy(blockFacing);
            var offsetBlock = Api.World.BlockAccessor.GetBlock(offsetPos);
            var offsetBe = Api.World.BlockAccessor.GetBlockEntity(offsetPos) as BlockEntityPowderPile;
            var offsetVisualMass = offsetBe?.Layers ?? 0;

            var supportBelow =
                Api.World.BlockAccessor.GetBlockEntity(offsetPos.DownCopy()) as BlockEntityPowderPile;
            var supportVisualMass = supportBelow?.Layers ?? 0;

            // Each score is a layer excess over 4: against open space beside, against a lower
            // neighbour pile, and this pile plus the one below against the neighbour's supporting
            // pile.
            var collapseChance = offsetBlock.Replaceable > 6000 ? Layers - 4 : 0;
            var overhangRiskNeighborContact = offsetBe != null ? Layers - offsetVisualMass - 4 : 0;
            var overhangRisk = belowPile != null && supportBelow != null
                ? Layers + visualMass - supportVisualMass - 4
                : 0;

            var chance = Math.Max(collapseChance, Math.Max(overhangRiskNeighborContact, overhangRisk));

            // Probability is chance / 4: Layers 8 beside open space gives 1, Layers 6 gives 0.5,
            // and a score of 0 or less never triggers; the loop stops after the first successful
            // collapse, so at most two items leave per change.
            if (Api.World.Rand.NextDouble() >= chance / 4f ||
                !TryPartialCollapse(offsetPos.UpCopy(), 2))
                continue;

            break;
        }
    }

    public bool MergeWith(TreeAttribute blockEntityAttributes)
    {
        // Incoming entity data is read into a temporary one-slot inventory.
        var inventory = new InventoryGeneric(1, BlockCode, null, null);
        inventory.FromTreeAttributes(blockEntityAttributes.GetTreeAttribute("inventory"));
        inventory.Api = Api;
        inventory.ResolveBlocksOrItems();

        // Merges only into a non-empty pile holding an equal stack; otherwise nothing changes, and
        // true is returned either way.
        if (!this.inventory[0].Empty && inventory[0].Itemstack.Equals(Api.World, this.inventory[0].Itemstack, PileIgnoredStackAttributes))
        {
            // Moves what fits up to 16: this at 12 with 8 incoming moves 4 and leaves 4.
            var num = Math.Min(inventory[0].StackSize, Math.Max(0, MaxStackSize - this.inventory[0].StackSize));
            this.inventory[0].Itemstack.StackSize += num;
            inventory[0].TakeOut(num);
            if (inventory[0].StackSize > 0)
            {
                // Leftover becomes a new pile above only when that spot is replaceable; otherwise
                // it is not placed here.
                var fallingPos = Pos.UpCopy();
                if (Api.World.BlockAccessor.GetBlock(fallingPos).Replaceable > 6000)
                    ((IBlockItemPile) Block).Construct(inventory[0], Api.World, fallingPos, null);
            }

            MarkDirty(true);
            TriggerPileChanged();
        }

        return true;
    }

    private bool TryPartialCollapse(BlockPos pos, int quantity)
    {
        if (inventory[0].Empty) return false;

        var world = Api.World;
        if (Api.Side == EnumAppSide.Server)
        {
            var serverApi = (ICoreServerAPI) Api;
            // Falling needs the world setting allowFallingBlocks, which counts as false when
            // absent.
            if (!serverApi.World.Config.GetBool("allowFallingBlocks", false)) return false;
        }

        // Needs open space below pos, or a neighbour column that is open both at and below pos's
        // level.
        if (!IsReplacableBeneath(world, pos) && !IsReplacableBeneathAndSideways(world, pos)) return false;

        // Skips when a falling block that started at this pos is still nearby, so repeated
        // triggers do not spawn a second one.
        var entity = world.GetNearestEntity(pos.ToVec3d().Add(0.5, 0.5, 0.5), 1f, 1.5f,
            e => e is EntityBlockFalling falling && falling.initialPos.Equals(pos));
        if (entity != null) return false;

        // The slot briefly holds only the taken items while the falling entity is created from
        // this entity, then the remaining stack is put back.
        var itemStack = inventory[0].TakeOut(quantity);
        var fullStack = inventory[0].Itemstack;
        inventory[0].Itemstack = itemStack;
        var entityBlockFalling =
            new EntityBlockFalling(Block, this, pos, null, 0.0f, true, 0.5f) {maxSpawnHeightForParticles = 0.3f};
        // The source block stays in place; only its stack shrinks.
        entityBlockFalling.DoRemoveBlock = false;
        world.SpawnEntity(entityBlockFalling);
        entityBlockFalling.Pos.Y -= 0.25;
        inventory[0].Itemstack = fullStack;

        // A pile emptied by the collapse becomes air.
        if (inventory.Empty)
            Api.World.BlockAccessor.SetBlock(0, Pos);
        else
            MarkDirty(true);
        return true;
    }

    private bool IsReplacableBeneath(IWorldAccessor world, BlockPos pos)
    {
        // A block below with Replaceable above 6000 counts as open.
        var blockBelow = PosUtil.GetBlockBelow(world.BlockAccessor, pos, 1, 0);
        return blockBelow != null && blockBelow.Replaceable > 6000;
    }

    private bool IsReplacableBeneathAndSideways(IWorldAccessor world, BlockPos pos)
    {
        for (var index = 0; index < 4; ++index)
        {
            var horizontal = BlockFacing.HORIZONTALS[index];
            var block = world.BlockAccessor.GetBlockOrNull(pos.X + horizontal.Normali.X, pos.Y + horizontal.Normali.Y,
                pos.Z + horizontal.Normali.Z, 4);
            var blockBelow = world.BlockAccessor.GetBlockOrNull(pos.X + horizontal.Normali.X,
                pos.Y + horizontal.Normali.Y - 1, pos.Z + horizontal.Normali.Z, 4);
            // Here a Replaceable of exactly 6000 also counts as open.
            if (block != null && blockBelow != null && block.Replaceable >= 6000 && blockBelow.Replaceable >= 6000)
                return true;
        }

        return false;
    }

    public string GetCacheKey(EntityBlockFalling fallingBlock)
    {
        // One key per block code with a fixed size, matching the single 2-voxel shape used for
        // every falling piece.
        return Block.Code.ToString() + "falling" + 2;
    }

    public void OnFallingBlockTesselation(EntityBlockFalling fallingBlock, ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
    {
        lock (inventoryLock)
        {
            if (inventory[0].Empty) return;
            // Falling pieces always use the 2-voxel layer shape, whatever the stack size.
            var path = new AssetLocation("block/basic/layers/2voxel");
            var shape = new CompositeShape {Base = path};
            tessThreadTesselator.TesselateShape(BlockCode, path, shape, out var meshData, this);
            mesher.AddMeshData(meshData);
        }
    }

    public void GetDecalMesh(ITexPositionSource decalTexSource, out MeshData meshdata)
    {
        // The decal matches the placed height: Layers 8 gives the 16-voxel shape, and clamping
        // keeps sizes between 2 and 16.
        var num = Layers * 2;
        var path = new AssetLocation("block/basic/layers/" + GameMath.Clamp(num, 2, 16) + "voxel");
        var shape = new CompositeShape {Base = path};
        capi.Tesselator.TesselateShape(BlockCode, path, shape, out meshdata, decalTexSource);
    }

    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
    {
        // Height in voxels is twice the layer count.
        Tesselate(mesher, Layers * 2);
        return true;
    }

    private void Tesselate(ITerrainMeshPool mesher, int size)
    {
        lock (inventoryLock)
        {
            if (inventory[0].Empty) return;
            // Clamped to 2 to 16, so a one-item pile still gets the 2-voxel shape.
            var path = new AssetLocation("block/basic/layers/" + GameMath.Clamp(size, 2, 16) + "voxel");
            var shape = new CompositeShape {Base = path};
            capi.Tesselator.TesselateShape(BlockCode, path, shape, out var meshData, this);
            // The mesh is handed to the renderer instead of being added to mesher.
            renderer?.SetMesh(meshData);
        }
    }
}
