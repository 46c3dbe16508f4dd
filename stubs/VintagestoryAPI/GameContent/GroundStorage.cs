// Stand-in for the base game's ground storage: items set down on the ground in a small inventory,
// laid out by the storage properties of the first item stored; sneak-placing a storable item makes the
// pile container on the ground. Also the other pile items (pileable items, dry grass).
using System.Linq;
using Vintagestory.API.Client;
using System.Runtime.CompilerServices;
using System.Text;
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

        public GroundStorageProperties Clone() => new GroundStorageProperties { Layout = Layout, CollisionBox = CollisionBox?.Clone(), SelectionBox = SelectionBox?.Clone() };

        /// <summary>How many stacks the layout holds.</summary>
        public int Capacity => Layout == EnumGroundStorageLayout.Quadrants ? 4 : Layout == EnumGroundStorageLayout.SingleCenter ? 1 : 2;
    }

    /// <summary>Properties: layout (a EnumGroundStorageLayout name), collisionBox, selectionBox. Lets an item be sneak-placed on the ground as a ground storage pile.</summary>
    public class CollectibleBehaviorGroundStorable : CollectibleBehavior
    {
        public GroundStorageProperties StorageProps { get; protected set; }

        public CollectibleBehaviorGroundStorable(CollectibleObject collObj) : base(collObj) { }

        public override void Initialize(JsonObject properties)
        {
            base.Initialize(properties);
            StorageProps = properties.AsObject<GroundStorageProperties>(null) ?? new GroundStorageProperties();
            if (System.Enum.TryParse(properties["layout"].AsString(), true, out EnumGroundStorageLayout layout)) StorageProps.Layout = layout;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot, ref EnumHandling handling)
        {
            return new[] { new WorldInteraction { ActionLangCode = "heldhelp-place", HotKeyCodes = new[] { "shift" }, MouseButton = EnumMouseButton.Right } };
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
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
            => world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityGroundStorage be && be.OnPlayerInteractStart(byPlayer, blockSel);

        /// <summary>The stored block's placed info when it holds a block, else the storage's own.</summary>
        public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        {
            var stored = (world.BlockAccessor.GetBlockEntity(pos) as BlockEntityGroundStorage)?.Inventory.FirstOrDefault(s => !s.Empty)?.Itemstack.Block;
            return stored != null && stored != this ? stored.GetPlacedBlockInfo(world, pos, forPlayer) : base.GetPlacedBlockInfo(world, pos, forPlayer);
        }

        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
            => (world.BlockAccessor.GetBlockEntity(pos) as BlockEntityGroundStorage)?.Inventory.Where(s => !s.Empty).Select(s => s.Itemstack.Clone()).ToArray() ?? new ItemStack[0];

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
                be.DetermineStorageProperties(slot);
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
    }

    /// <summary>Items set down on the ground, up to four stacks; breaking the block drops them (BlockGroundStorage.GetDrops).</summary>
    public class BlockEntityGroundStorage : BlockEntityContainer
    {
        readonly InventoryGeneric inventory = new InventoryGeneric(4, "groundstorage", null, null);
        public GroundStorageProperties StorageProps;
        public float MeshAngle;
        bool forcedStorageProps;
        public bool MeshesDirty;
        GroundStorageRenderer renderer;

        public override InventoryBase Inventory => inventory;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (api is ICoreClientAPI capi) capi.Event.RegisterRenderer(renderer = new GroundStorageRenderer(capi, this), EnumRenderStage.Opaque, "groundstorage");
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            if (renderer != null) (Api as ICoreClientAPI)?.Event.UnregisterRenderer(renderer, EnumRenderStage.Opaque);
        }

        public void MarkMeshesDirty() => MeshesDirty = true;

        public override void OnBlockBroken(IPlayer byPlayer = null) { }

        /// <summary>Takes the layout of the given slot's item, or of the first stored item.</summary>
        public void DetermineStorageProperties(ItemSlot sourceSlot)
        {
            if (forcedStorageProps) return;
            var stack = sourceSlot?.Itemstack ?? Inventory.FirstOrDefault(s => !s.Empty)?.Itemstack;
            StorageProps = stack?.Collectible.GetBehavior<CollectibleBehaviorGroundStorable>()?.StorageProps ?? StorageProps;
        }

        public void ForceStorageProps(GroundStorageProperties props)
        {
            StorageProps = props;
            forcedStorageProps = true;
        }

        /// <summary>
        /// Right-click: a held storable item is set down in the next free place of the layout; an empty hand
        /// takes the last stored stack back, and the storage goes when it is empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OnPlayerInteractStart(IPlayer player, BlockSelection bs)
        {
            var hand = player.InventoryManager.ActiveHotbarSlot;
            if (!hand.Empty)
            {
                if (hand.Itemstack.Collectible.GetBehavior<CollectibleBehaviorGroundStorable>() == null) return false;
                if (StorageProps == null || Inventory.All(s => s.Empty)) DetermineStorageProperties(hand);
                var free = Inventory.Take(StorageProps?.Capacity ?? 1).FirstOrDefault(s => s.Empty);
                if (free == null) return false;
                if (Api.Side == EnumAppSide.Server)
                {
                    free.Itemstack = hand.TakeOut(1);
                    hand.MarkDirty();
                    MarkDirty(true);
                }
                return true;
            }
            var last = Inventory.LastOrDefault(s => !s.Empty);
            if (last == null) return false;
            if (Api.Side == EnumAppSide.Server)
            {
                if (!player.InventoryManager.TryGiveItemstack(last.Itemstack)) Api.World.SpawnItemEntity(last.Itemstack, Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                last.Itemstack = null;
                if (Inventory.All(s => s.Empty)) Api.World.BlockAccessor.SetBlock(0, Pos);
                else MarkDirty(true);
            }
            return true;
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            foreach (var slot in Inventory.Where(s => !s.Empty)) dsc.AppendLine(slot.StackSize + "x " + slot.Itemstack.GetName());
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetFloat("meshAngle", MeshAngle);
            if (StorageProps != null) tree.SetString("layout", StorageProps.Layout.ToString());
            tree.SetBool("forcedProps", forcedStorageProps);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            MeshAngle = tree.GetFloat("meshAngle");
            if (System.Enum.TryParse(tree.GetString("layout"), out EnumGroundStorageLayout layout)) StorageProps = new GroundStorageProperties { Layout = layout };
            forcedStorageProps = tree.GetBool("forcedProps");
        }
    }

    /// <summary>A block made of stacked items (a pile).</summary>
    /// <summary>A pile of items set down as a block.</summary>
    public class BlockItemPile : Block, IBlockItemPile
    {
        public virtual bool Construct(ItemSlot slot, IWorldAccessor world, BlockPos pos, IPlayer player) => false;
    }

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
            // This draws the same empty 24-vertex mesh whatever is stored, unlike the game, where
            // ground storage shows the shapes of the stored items.
            capi.Render.RenderMultiTextureMesh(capi.Render.UploadMultiTextureMesh(new MeshData { VerticesCount = 24 }), "tex");
            prog.Stop();
        }

        public void Dispose() { }
    }
}
