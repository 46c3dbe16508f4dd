// Stand-in for the base game's crate: a container of one kind of item, filled from and emptied into the hand.
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class BlockCrate : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
            => world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityCrate be
                ? be.OnBlockInteractStart(byPlayer, blockSel)
                : base.OnBlockInteractStart(world, byPlayer, blockSel);
    }

    public class BlockEntityCrate : BlockEntityContainer
    {
        InventoryGeneric inventory;

        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "crate";

        public override void Initialize(ICoreAPI api)
        {
            var block = Block ?? api.World.BlockAccessor.GetBlock(Pos);
            inventory ??= new InventoryGeneric(block?.Attributes?["quantitySlots"].AsInt(16) ?? 16, InventoryClassName + "-" + Pos, api);
            base.Initialize(api);
        }

        /// <summary>Read from the save before it is initialized, it makes its inventory first.</summary>
        public override void FromTreeAttributes(API.Datastructures.ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            inventory ??= new InventoryGeneric(Block?.Attributes?["quantitySlots"].AsInt(16) ?? 16, InventoryClassName + "-" + Pos, null);
            base.FromTreeAttributes(tree, worldAccessForResolve);
        }

        /// <summary>With an empty hand takes the last stack out; else puts the held stack in, if the crate holds that item or nothing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OnBlockInteractStart(IPlayer byPlayer, BlockSelection blockSel)
        {
            var hand = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (hand.Empty)
            {
                var from = Inventory.LastOrDefault(s => !s.Empty);
                if (from == null) return false;
                var taken = from.TakeOutWhole();
                if (!byPlayer.InventoryManager.TryGiveItemstack(taken.Clone())) from.Itemstack = taken;
                didMoveItems(taken, byPlayer);
                return true;
            }
            var top = Inventory.FirstNonEmptySlot;
            if (top != null && !top.Itemstack.Equals(Api.World, hand.Itemstack, Vintagestory.API.Common.GlobalConstants.IgnoredStackAttributes)) return false;
            int moved = 0;
            foreach (var slot in Inventory)
            {
                if (hand.Empty) break;
                moved += hand.TryPutInto(Api.World, slot, hand.StackSize);
            }
            if (moved == 0) return false;
            didMoveItems(Inventory.FirstNonEmptySlot.Itemstack, byPlayer);
            return true;
        }

        void didMoveItems(ItemStack stack, IPlayer byPlayer)
        {
            MarkDirty(true);
            Api.World.PlaySoundAt(new AssetLocation("sounds/player/build"), Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, byPlayer);
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            var top = Inventory.FirstNonEmptySlot;
            if (top == null) { dsc.AppendLine("Empty"); return; }
            dsc.AppendLine("Contents: " + Inventory.Sum(s => s.StackSize) + "x " + top.Itemstack.GetName());
        }
    }
}
