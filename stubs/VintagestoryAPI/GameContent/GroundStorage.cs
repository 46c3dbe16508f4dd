// Stand-in for the base game's ground storage: items set down on the ground in a small inventory,
// laid out by the storage properties of the first item stored.
using System.Linq;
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

        public GroundStorageProperties Clone() => new GroundStorageProperties { Layout = Layout };

        /// <summary>How many stacks the layout holds.</summary>
        public int Capacity => Layout == EnumGroundStorageLayout.Quadrants ? 4 : Layout == EnumGroundStorageLayout.SingleCenter ? 1 : 2;
    }

    /// <summary>Properties: layout (a EnumGroundStorageLayout name).</summary>
    public class CollectibleBehaviorGroundStorable : CollectibleBehavior
    {
        public GroundStorageProperties StorageProps;

        public CollectibleBehaviorGroundStorable(CollectibleObject collObj) : base(collObj) { }

        public override void Initialize(JsonObject properties)
        {
            StorageProps = new GroundStorageProperties();
            if (System.Enum.TryParse(properties["layout"].AsString(), true, out EnumGroundStorageLayout layout)) StorageProps.Layout = layout;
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
    }

    /// <summary>Items set down on the ground, up to four stacks; breaking the block drops them (BlockGroundStorage.GetDrops).</summary>
    public class BlockEntityGroundStorage : BlockEntityContainer
    {
        readonly InventoryGeneric inventory = new InventoryGeneric(4, "groundstorage", null, null);
        public GroundStorageProperties StorageProps;
        public float MeshAngle;
        bool forcedStorageProps;

        public override InventoryBase Inventory => inventory;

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
}
