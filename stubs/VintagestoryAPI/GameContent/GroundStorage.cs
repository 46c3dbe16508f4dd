// Stand-in for the base game's ground storage: sneak-placing a storable item makes a pile container on the ground.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public enum EnumGroundStorageLayout { SingleCenter, Halves, WallHalves, Quadrants, Stacking }

    public class GroundStorageProperties
    {
        public EnumGroundStorageLayout Layout = EnumGroundStorageLayout.SingleCenter;
        public Cuboidf CollisionBox;
        public Cuboidf SelectionBox;
    }

    /// <summary>Lets an item be sneak-placed on the ground as a ground storage pile.</summary>
    public class CollectibleBehaviorGroundStorable : CollectibleBehavior
    {
        public GroundStorageProperties StorageProps { get; protected set; }

        public CollectibleBehaviorGroundStorable(CollectibleObject collObj) : base(collObj) { }

        public override void Initialize(JsonObject properties)
        {
            base.Initialize(properties);
            StorageProps = properties.AsObject<GroundStorageProperties>(null) ?? new GroundStorageProperties();
        }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling)
            => Interact(slot, byEntity, blockSel, entitySel, firstEvent, ref handHandling, ref handling);

        /// <summary>Sneak-click on a block's top: a ground storage container is made above it, holding the item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Interact(ItemSlot itemslot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling)
        {
            var world = byEntity?.World;
            if (world == null || blockSel == null || !byEntity.Controls.ShiftKey || blockSel.Face != BlockFacing.UP) return;
            if (world.GetBlock(new AssetLocation("game", "groundstorage")) is not BlockGroundStorage container) return;
            var player = (byEntity as EntityPlayer)?.Player;
            if (container.CreateStorage(world, blockSel, player))
            {
                handHandling = EnumHandHandling.PreventDefaultAction;
                handling = EnumHandling.PreventSubsequent;
            }
        }
    }

    public class BlockGroundStorage : Block
    {
        /// <summary>Sets a container above the clicked block, if that block's top can carry it, and moves one held item in.</summary>
        public bool CreateStorage(IWorldAccessor world, BlockSelection blockSel, IPlayer player)
        {
            var pos = blockSel.Position.UpCopy();
            var below = world.BlockAccessor.GetBlock(blockSel.Position);
            if (world.BlockAccessor.GetBlock(pos).Replaceable < 6000 || !below.CanAttachBlockAt(world.BlockAccessor, this, blockSel.Position, BlockFacing.UP)) return false;
            if (world.Side != EnumAppSide.Server) return true;
            world.BlockAccessor.SetBlock(Id, pos);
            var be = world.BlockAccessor.GetBlockEntity<BlockEntityGroundStorage>(pos);
            var slot = player?.InventoryManager.ActiveHotbarSlot;
            if (be != null && slot?.Itemstack != null)
            {
                be.Inventory[0].Itemstack = slot.TakeOut(1);
                slot.MarkDirty();
                be.MarkDirty(true);
            }
            return true;
        }

        /// <summary>A container whose support below can no longer carry it breaks.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos)
        {
            var below = pos.DownCopy();
            if (!world.BlockAccessor.GetBlock(below).CanAttachBlockAt(world.BlockAccessor, this, below, BlockFacing.UP))
                world.BlockAccessor.BreakBlock(pos, null);
        }

        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            var stack = world.BlockAccessor.GetBlockEntity<BlockEntityGroundStorage>(pos)?.Inventory[0].Itemstack;
            return stack != null ? new[] { stack } : new ItemStack[0];
        }
    }

    public class BlockEntityGroundStorage : BlockEntity
    {
        public InventoryGeneric Inventory;
        public bool MeshesDirty;

        GroundStorageRenderer renderer;

        public override void Initialize(ICoreAPI api)
        {
            Inventory ??= new InventoryGeneric(4, "groundstorage", Pos.ToString(), api);
            base.Initialize(api);
            if (api is ICoreClientAPI capi) capi.Event.RegisterRenderer(renderer = new GroundStorageRenderer(capi, this), EnumRenderStage.Opaque, "groundstorage");
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            if (renderer != null) (Api as ICoreClientAPI)?.Event.UnregisterRenderer(renderer, EnumRenderStage.Opaque);
        }

        public void MarkMeshesDirty() => MeshesDirty = true;

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            Inventory?.ToTreeAttributes(tree.GetOrAddTreeAttribute("inventory"));
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            Inventory ??= new InventoryGeneric(4, "groundstorage", null, worldAccessForResolve.Api);
            var inv = tree.GetTreeAttribute("inventory");
            if (inv != null) Inventory.FromTreeAttributes(inv);
        }
    }

    /// <summary>A block made of stacked items (a pile).</summary>
    public interface IBlockItemPile { }

    /// <summary>A pile of items set down as a block.</summary>
    public class BlockItemPile : Block, IBlockItemPile { }

    /// <summary>An item that is sneak-placed as a pile block.</summary>
    public class ItemPileable : Item
    {
        public virtual bool IsPileable => true;
        protected virtual AssetLocation PileBlockCode => AssetLocation.Create(Attributes?["pileBlock"].AsString(), Code.Domain);

        /// <summary>Sneak-click on a block's top: the pile block is set above it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            var world = byEntity.World;
            if (blockSel == null || !byEntity.Controls.ShiftKey || blockSel.Face != BlockFacing.UP) return;
            var pile = PileBlockCode?.Path != null ? world.GetBlock(PileBlockCode) : null;
            var pos = blockSel.Position.UpCopy();
            if (pile == null || world.BlockAccessor.GetBlock(pos).Replaceable < 6000 || !world.BlockAccessor.GetBlock(blockSel.Position).CanAttachBlockAt(world.BlockAccessor, pile, blockSel.Position, BlockFacing.UP)) return;
            if (world.Side == EnumAppSide.Server)
            {
                world.BlockAccessor.SetBlock(pile.Id, pos);
                slot.TakeOut(1);
                slot.MarkDirty();
            }
            handling = EnumHandHandling.PreventDefault;
        }
    }

    /// <summary>Dry grass: sneak-click on a block's top starts a fire pit there (its first construction stage).</summary>
    public class ItemDryGrass : Item
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnHeldInteractStart(ItemSlot itemslot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling)
        {
            var world = byEntity.World;
            if (blockSel == null || !byEntity.Controls.ShiftKey || blockSel.Face != BlockFacing.UP) return;
            var firepit = world.GetBlock(new AssetLocation("game", "firepit-construct1"));
            var pos = blockSel.Position.UpCopy();
            if (firepit == null || world.BlockAccessor.GetBlock(pos).Replaceable < 6000 || !world.BlockAccessor.GetBlock(blockSel.Position).CanAttachBlockAt(world.BlockAccessor, firepit, blockSel.Position, BlockFacing.UP)) return;
            if (world.Side == EnumAppSide.Server)
            {
                world.BlockAccessor.SetBlock(firepit.Id, pos);
                itemslot.TakeOut(1);
                itemslot.MarkDirty();
            }
            handHandling = EnumHandHandling.PreventDefault;
        }
    }

    /// <summary>Draws the stacks of a ground storage at its block.</summary>
    public class GroundStorageRenderer : IRenderer
    {
        readonly ICoreClientAPI capi;
        readonly BlockEntityGroundStorage groundStorage;
        readonly Matrixf modelMat = new Matrixf();

        public GroundStorageRenderer(ICoreClientAPI capi, BlockEntityGroundStorage groundStorage)
        {
            this.capi = capi;
            this.groundStorage = groundStorage;
        }

        public double RenderOrder => 0.5;
        public int RenderRange => 24;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (groundStorage.Inventory.Empty) return;
            var pos = groundStorage.Pos;
            var prog = capi.Render.PreparedStandardShader(pos.X, pos.Y, pos.Z);
            modelMat.Identity();
            modelMat.Translate(pos.X, pos.Y, pos.Z);
            prog.ModelMatrix = modelMat.Values;
            capi.Render.RenderMultiTextureMesh(capi.Render.UploadMultiTextureMesh(new MeshData { VerticesCount = 24 }), "tex");
            prog.Stop();
        }

        public void Dispose() { }
    }
}
