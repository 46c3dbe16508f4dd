// Stand-in for the base game's containers: chests and other storage, ground storage, bags, the
// forge and the bloomery. A right-click with a stack puts it in (the game opens a dialog for that).
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    /// <summary>A block entity with an inventory, saved under "inventory" and sent to the client.</summary>
    public abstract class BlockEntityContainer : BlockEntity, IBlockEntityContainer
    {
        public abstract InventoryBase Inventory { get; }
        IInventory IBlockEntityContainer.Inventory => Inventory;
        public virtual string InventoryClassName => Inventory.ClassName;

        /// <summary>Moves the held stack into the inventory: onto equal stacks first, then into empty slots.</summary>
        public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
        {
            var hand = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (hand.Empty) return false;
            foreach (var slot in Inventory.OrderBy(s => s.Empty))
            {
                if (hand.Empty) break;
                hand.TryPutInto(Api.World, slot, hand.StackSize);
            }
            MarkDirty();
            return true;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            Inventory.ToTreeAttributes(tree.GetOrAddTreeAttribute("inventory"));
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            var inventory = tree.GetTreeAttribute("inventory");
            if (inventory == null) return;
            Inventory.FromTreeAttributes(inventory);
            Inventory.ResolveBlocksOrItems(worldAccessForResolve);
        }
    }

    /// <summary>Chests, trunks, crates and the like: a container of the block's "quantitySlots" (default 16).</summary>
    public class BlockEntityGenericTypedContainer : BlockEntityContainer
    {
        InventoryGeneric inventory;

        public override InventoryBase Inventory => inventory;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            inventory = new InventoryGeneric(Block?.Attributes?["quantitySlots"].AsInt(16) ?? 16, "chest", Pos.ToString(), api);
        }
    }

    /// <summary>Items set down on the ground, up to four stacks.</summary>
    public class BlockEntityGroundStorage : BlockEntityContainer
    {
        InventoryGeneric inventory;

        public override InventoryBase Inventory => inventory;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            inventory = new InventoryGeneric(4, "groundstorage", Pos.ToString(), api);
        }
    }

    /// <summary>A collectible that carries other stacks, as a backpack does.</summary>
    public interface IHeldBag
    {
        ItemStack[] GetContents(ItemStack bagstack, IWorldAccessor world);
    }

    /// <summary>Bag contents live in the bag stack's attributes, under backpack/slots.</summary>
    public class CollectibleBehaviorHeldBag : CollectibleBehavior, IHeldBag
    {
        public CollectibleBehaviorHeldBag(CollectibleObject collObj) : base(collObj) { }

        public ItemStack[] GetContents(ItemStack bagstack, IWorldAccessor world)
        {
            var slots = bagstack.Attributes.GetTreeAttribute("backpack")?.GetTreeAttribute("slots");
            if (slots == null) return new ItemStack[0];
            return slots.Select(pair => (pair.Value as ItemstackAttribute)?.value?.Clone())
                .Where(stack => stack != null && stack.ResolveBlockOrItem(world)).ToArray();
        }
    }

    /// <summary>The smith's forge: it heats one workpiece, saved as "contents".</summary>
    public class BlockEntityForge : BlockEntity
    {
        public ItemStack Contents;

        public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
        {
            var hand = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (hand.Empty || Contents != null) return false;
            Contents = hand.TakeOut(1);
            hand.MarkDirty();
            MarkDirty();
            return true;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            if (Contents != null) tree.SetItemstack("contents", Contents.Clone());
            else tree.RemoveAttribute("contents");
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            Contents = tree.GetItemstack("contents")?.Clone();
            Contents?.ResolveBlockOrItem(worldAccessForResolve);
        }
    }

    /// <summary>The bloomery: ore, fuel and bloom slots, saved at the root of its tree.</summary>
    public class BlockEntityBloomery : BlockEntity
    {
        InventoryGeneric inventory;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            inventory = new InventoryGeneric(3, "bloomery", Pos.ToString(), api);
        }

        public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
        {
            var hand = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (hand.Empty) return false;
            foreach (var slot in inventory.OrderBy(s => s.Empty))
            {
                if (hand.Empty) break;
                hand.TryPutInto(Api.World, slot, hand.StackSize);
            }
            MarkDirty();
            return true;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            inventory.ToTreeAttributes(tree);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            inventory?.FromTreeAttributes(tree);
            inventory?.ResolveBlocksOrItems(worldAccessForResolve);
        }
    }
}
