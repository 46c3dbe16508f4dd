// Stand-in for the base game's smithing: smithing recipes, the work item, the anvil that holds it and
// the answer the helve hammer asks for.
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    public enum EnumHelveWorkableMode { NotWorkable, FullyWorkable, TestSufficientVoxelsWorkable }

    /// <summary>One recipe of recipes/smithing/: what a work item can be smithed into.</summary>
    public class SmithingRecipe
    {
        public AssetLocation Name;
        public JsonItemStack Output;
    }

    public class ItemWorkItem : Item
    {
        /// <summary>Whether the helve hammer may work this item on that anvil; by default it may not.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual EnumHelveWorkableMode GetHelveWorkableMode(ItemStack stack, BlockEntityAnvil beAnvil)
            => EnumHelveWorkableMode.NotWorkable;
    }

    public class BlockAnvil : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
            => world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityAnvil be ? be.OnPlayerInteract(world, byPlayer) : base.OnBlockInteractStart(world, byPlayer, blockSel);
    }

    /// <summary>Holds one work item and the recipe chosen for it; its tier comes from the block's "metalTier" attribute.</summary>
    public class BlockEntityAnvil : BlockEntity
    {
        public ItemStack WorkItemStack;
        public SmithingRecipe SelectedRecipe;

        public int OwnMetalTier => Block?.Attributes?["metalTier"].AsInt(0) ?? 0;

        /// <summary>
        /// A held work item goes onto the empty anvil; with an empty hand the work item comes back; a held
        /// hammer smiths the work item into the selected recipe's output (here in one blow).
        /// </summary>
        public bool OnPlayerInteract(IWorldAccessor world, IPlayer byPlayer)
        {
            var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (WorkItemStack != null && SelectedRecipe != null && slot.Itemstack?.Collectible.Code.Path.StartsWith("hammer") == true)
            {
                if (world.Side == EnumAppSide.Server) FinishWork(world, byPlayer);
                return true;
            }
            if (WorkItemStack == null && slot.Itemstack?.Collectible is ItemWorkItem)
            {
                if (world.Side == EnumAppSide.Server)
                {
                    WorkItemStack = slot.TakeOut(1);
                    slot.MarkDirty();
                    MarkDirty();
                }
                return true;
            }
            if (WorkItemStack != null && slot.Empty)
            {
                if (world.Side == EnumAppSide.Server)
                {
                    byPlayer.InventoryManager.TryGiveItemstack(WorkItemStack);
                    WorkItemStack = null;
                    SelectedRecipe = null;
                    MarkDirty();
                }
                return true;
            }
            return false;
        }

        /// <summary>The output takes the work item's quench buffs and goes to the player.</summary>
        void FinishWork(IWorldAccessor world, IPlayer byPlayer)
        {
            if (!SelectedRecipe.Output.Resolve(world, "smithing recipe " + SelectedRecipe.Name)) return;
            var made = SelectedRecipe.Output.ResolvedItemstack.Clone();
            made.Collectible.GetCollectibleBehavior<CollectibleBehaviorBuffable>(true)?.applyQuenchableBuffs(made, WorkItemStack);
            if (!byPlayer.InventoryManager.TryGiveItemstack(made)) world.SpawnItemEntity(made, Pos.ToVec3d().Add(0.5, 1, 0.5));
            WorkItemStack = null;
            SelectedRecipe = null;
            MarkDirty();
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            if (WorkItemStack != null) tree.SetItemstack("workItemStack", WorkItemStack.Clone());
            else tree.RemoveAttribute("workItemStack");
            if (SelectedRecipe != null) tree.SetString("selectedRecipe", SelectedRecipe.Name?.ToString());
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            WorkItemStack = tree.GetItemstack("workItemStack")?.Clone();
            WorkItemStack?.ResolveBlockOrItem(worldAccessForResolve);
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            if (WorkItemStack != null) dsc.AppendLine("Work item: " + WorkItemStack.GetName());
        }
    }
}
