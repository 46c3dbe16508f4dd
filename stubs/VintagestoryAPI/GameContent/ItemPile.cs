// Stand-in for the base game's item piles: a block entity holding one stack that players add to and take from.
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// <summary>A block that builds a pile at a position from a slot's items.</summary>
    public interface IBlockItemPile
    {
        bool Construct(ItemSlot slot, IWorldAccessor world, BlockPos pos, IPlayer player);
    }

    public abstract class BlockEntityItemPile : BlockEntity
    {
        protected InventoryGeneric inventory;
        protected object inventoryLock = new object();

        public abstract string BlockCode { get; }
        public abstract AssetLocation SoundLocation { get; }
        public virtual int MaxStackSize => 64;
        public virtual int DefaultTakeQuantity => 1;
        public virtual int BulkTakeQuantity => 4;

        protected BlockEntityItemPile()
        {
            inventory = new InventoryGeneric(1, BlockCode, null, null);
        }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            inventory.LateInitialize(BlockCode + "-" + Pos, api);
            inventory.ResolveBlocksOrItems();
        }

        /// <summary>Sneaking with the pile's item (or any, on an empty pile) adds to it; otherwise takes from it
        /// (ctrl: the bulk quantity). An emptied pile turns into air.</summary>
        public virtual bool OnPlayerInteract(IPlayer byPlayer)
        {
            // Unlike the game's pile, this one does not first pass the interaction on to a pile
            // stacked above it. When full, it does not start a new pile on top as the player adds
            // more.
            var controls = byPlayer.Entity.Controls;
            int quantity = controls.CtrlKey ? BulkTakeQuantity : DefaultTakeQuantity;
            var hand = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (controls.ShiftKey)
            {
                if (hand.Empty || !inventory[0].Empty && !inventory[0].Itemstack.Equals(Api.World, hand.Itemstack, Vintagestory.API.Common.GlobalConstants.IgnoredStackAttributes)) return false;
                int room = MaxStackSize - inventory[0].StackSize;
                if (room <= 0) return false;
                lock (inventoryLock)
                {
                    if (inventory[0].Empty) inventory[0].Itemstack = hand.TakeOut(System.Math.Min(quantity, room));
                    else inventory[0].Itemstack.StackSize += hand.TakeOut(System.Math.Min(quantity, room))?.StackSize ?? 0;
                }
                hand.MarkDirty();
            }
            else
            {
                if (inventory[0].Empty) return false;
                ItemStack taken;
                lock (inventoryLock) taken = inventory[0].TakeOut(quantity);
                if (!byPlayer.InventoryManager.TryGiveItemstack(taken)) Api.World.SpawnItemEntity(taken, Pos.ToVec3d().Add(0.5, 0.5, 0.5));
            }
            Api.World.PlaySoundAt(SoundLocation, Pos.X + 0.5, Pos.Y, Pos.Z + 0.5, byPlayer);
            if (inventory[0].Empty) Api.World.BlockAccessor.SetBlock(0, Pos);
            else MarkDirty(true);
            return true;
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            if (!inventory[0].Empty) dsc.AppendLine(Lang.Get("Contents: {0}x {1}", inventory[0].StackSize, inventory[0].Itemstack.GetName()));
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            inventory.ToTreeAttributes(tree.GetOrAddTreeAttribute("inventory"));
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            if (tree.HasAttribute("inventory")) lock (inventoryLock) inventory.FromTreeAttributes(tree.GetTreeAttribute("inventory"));
            if (worldAccessForResolve != null) foreach (var slot in inventory) slot.Itemstack?.ResolveBlockOrItem(worldAccessForResolve);
        }
    }

    /// <summary>A block entity that gives its own mesh while it falls as a block.</summary>
    public interface IFallingBlockMeshSource
    {
        string GetCacheKey(EntityBlockFalling fallingBlock);
        void OnFallingBlockTesselation(EntityBlockFalling fallingBlock, ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator);
    }
}
