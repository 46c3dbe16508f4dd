// Stand-in for the base game's container block entity: a block entity holding an inventory saved in its tree.
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    public abstract class BlockEntityContainer : BlockEntity, IBlockEntityContainer
    {
        public abstract InventoryBase Inventory { get; }
        public abstract string InventoryClassName { get; }
        IInventory IBlockEntityContainer.Inventory => Inventory;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            Inventory.LateInitialize(InventoryClassName + "-" + Pos, api);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            if (Inventory != null) Inventory.ToTreeAttributes(tree.GetOrAddTreeAttribute("inventory"));
        }

        /// <summary>Reads the inventory back and points its stacks at this side's blocks and items.</summary>
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            if (Inventory == null || !tree.HasAttribute("inventory")) return;
            Inventory.FromTreeAttributes(tree.GetTreeAttribute("inventory"));
            if (worldAccessForResolve != null) foreach (var slot in Inventory) slot.Itemstack?.ResolveBlockOrItem(worldAccessForResolve);
        }
    }
}
