// Stand-in for the engine's item stacks, slots and inventories: they count, merge, take and put.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public partial class ItemStack
    {
        public EnumItemClass Class;
        public int Id;
        public int StackSize;
        public CollectibleObject Collectible;
        public ITreeAttribute Attributes = new TreeAttribute();
        public ITreeAttribute TempAttributes = new TreeAttribute();

        public ItemStack() { }
        public ItemStack(Block block, int stacksize = 1) : this((CollectibleObject)block, stacksize) { }
        public ItemStack(Item item, int stacksize = 1) : this((CollectibleObject)item, stacksize) { }

        public ItemStack(CollectibleObject collectible, int stacksize = 1)
        {
            Collectible = collectible;
            Class = collectible.ItemClass;
            Id = collectible.Id;
            StackSize = stacksize;
        }

        public Block Block => Collectible as Block;
        public Item Item => Collectible as Item;

        public string GetName() => Collectible.GetHeldItemName(this);

        public ItemStack Clone() => new ItemStack
        {
            Class = Class, Id = Id, StackSize = StackSize, Collectible = Collectible,
            Attributes = Attributes.Clone(), TempAttributes = TempAttributes.Clone()
        };

        public ItemStack GetEmptyClone()
        {
            var copy = Clone();
            copy.StackSize = 0;
            return copy;
        }

        /// <summary>Points the stack at the given world's block or item of the same id.</summary>
        public bool ResolveBlockOrItem(IWorldAccessor world)
        {
            Collectible = Class == EnumItemClass.Block ? world.GetBlock(Id) : world.GetItem(Id);
            return Collectible != null;
        }

        /// <summary>Same collectible and the same attributes, other than the ignored ones.</summary>
        public bool Equals(IWorldAccessor worldForResolve, ItemStack sourceStack, params string[] ignoreAttributeSubTrees)
        {
            if (sourceStack == null || sourceStack.Class != Class || sourceStack.Id != Id) return false;
            return AttributesEqual(Attributes, sourceStack.Attributes, ignoreAttributeSubTrees);
        }

        /// <summary>
        /// This stub matches on class and id alone, unlike the engine, which also has the
        /// collectible check the stacks' attributes.
        /// </summary>
        public bool Satisfies(ItemStack sourceStack) => sourceStack != null && sourceStack.Class == Class && sourceStack.Id == Id;

        static bool AttributesEqual(ITreeAttribute a, ITreeAttribute b, string[] ignore)
        {
            var keys = a.Select(p => p.Key).Union(b.Select(p => p.Key)).Where(k => ignore == null || !ignore.Contains(k));
            return keys.All(k => Equals(a[k]?.ToString(), b[k]?.ToString()));
        }

        public override string ToString() => StackSize + "x " + Collectible?.Code;
        public JsonObject ItemAttributes => Collectible?.Attributes;
    }

    public interface IInventory : IEnumerable<ItemSlot>
    {
        string InventoryID { get; }
        string ClassName { get; }
        int Count { get; }
        ItemSlot this[int slotId] { get; set; }
        bool Empty { get; }
        void DidModifyItemSlot(ItemSlot slot, ItemStack extractedStack = null);
        int GetSlotId(ItemSlot slot);
        void MarkSlotDirty(int slotId);
    }

    public abstract partial class InventoryBase : IInventory
    {
        public ICoreAPI Api;
        public string className;
        public string instanceID;

        public event Action<int> SlotModified;

        protected InventoryBase(string className, string instanceID, ICoreAPI api)
        {
            this.className = className; this.instanceID = instanceID; Api = api;
        }

        protected InventoryBase(string inventoryID, ICoreAPI api) : this(inventoryID?.Split('-')[0], inventoryID?.Contains('-') == true ? inventoryID.Substring(inventoryID.IndexOf('-') + 1) : null, api) { }

        public string InventoryID => instanceID == null ? className : className + "-" + instanceID;
        public string ClassName => className;
        public abstract int Count { get; }
        public abstract ItemSlot this[int slotId] { get; set; }
        public bool Empty => this.All(s => s.Empty);

        public virtual void LateInitialize(string inventoryID, ICoreAPI api)
        {
            Api = api;
            className = inventoryID?.Split('-')[0] ?? className;
            instanceID = inventoryID?.Contains('-') == true ? inventoryID.Substring(inventoryID.IndexOf('-') + 1) : instanceID;
        }

        public int GetSlotId(ItemSlot slot)
        {
            for (int i = 0; i < Count; i++) if (this[i] == slot) return i;
            return -1;
        }

        public virtual void DidModifyItemSlot(ItemSlot slot, ItemStack extractedStack = null) => SlotModified?.Invoke(GetSlotId(slot));
        public void MarkSlotDirty(int slotId) => DidModifyItemSlot(this[slotId]);

        public virtual void FromTreeAttributes(ITreeAttribute tree)
        {
            var slots = tree.GetTreeAttribute("slots");
            for (int i = 0; i < Count; i++) this[i].Itemstack = slots?.GetItemstack(i.ToString())?.Clone();
        }

        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            var slots = tree.GetOrAddTreeAttribute("slots");
            for (int i = 0; i < Count; i++) if (!this[i].Empty) slots.SetItemstack(i.ToString(), this[i].Itemstack.Clone());
        }

        public IEnumerator<ItemSlot> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return this[i];
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Points each stored stack at this world's block or item.</summary>
        public virtual void AfterBlocksLoaded(IWorldAccessor world)
        {
            foreach (var slot in this) slot.Itemstack?.ResolveBlockOrItem(world);
        }

        /// <summary>How well the target slot suits the source's stack (0 or less: not at all); merging onto a stack beats an empty slot.</summary>
        public virtual float GetSuitability(ItemSlot sourceSlot, ItemSlot targetSlot, bool isMerge) => isMerge ? 3 : 1;

        /// <summary>A click on a slot with the mouse slot: puts the mouse stack in (or swaps it), or picks the slot's stack up.</summary>
        public virtual object ActivateSlot(int slotId, ItemSlot sourceSlot, ref ItemStackMoveOperation op)
        {
            // This stub handles only a plain click: it picks up the whole stack, merges, or swaps.
            // It always returns null. The engine also weighs the mouse button and modifier keys of
            // the move, and returns a network packet for the client.
            var targetSlot = this[slotId];
            if (sourceSlot.Empty)
            {
                if (targetSlot.Empty) return null;
                op.MovedQuantity = targetSlot.StackSize;
                sourceSlot.Itemstack = targetSlot.TakeOutWhole();
                targetSlot.MarkDirty();
                return null;
            }
            if (targetSlot.Empty || targetSlot.Itemstack.Equals(op.World, sourceSlot.Itemstack))
            {
                op.MovedQuantity = sourceSlot.TryPutInto(op.World, targetSlot, op.RequestedQuantity);
                return null;
            }
            if (!targetSlot.CanTakeFrom(sourceSlot, op.CurrentPriority) || !sourceSlot.CanHold(targetSlot)) return null;
            var held = targetSlot.Itemstack;
            targetSlot.Itemstack = sourceSlot.Itemstack;
            sourceSlot.Itemstack = held;
            op.MovedQuantity = targetSlot.StackSize;
            targetSlot.MarkDirty();
            return null;
        }
        public ItemSlot FirstNonEmptySlot => this.FirstOrDefault(s => !s.Empty);

        /// <summary>The slot a stack best goes into: one holding the same item with room left, else an empty one.</summary>
        public virtual WeightedSlot GetBestSuitedSlot(ItemSlot sourceSlot, ItemStackMoveOperation op = null, List<ItemSlot> skipSlots = null)
        {
            var best = new WeightedSlot();
            if (sourceSlot?.Itemstack == null) return best;
            foreach (var slot in this)
            {
                if (skipSlots != null && skipSlots.Contains(slot) || !slot.CanHold(sourceSlot)) continue;
                int max = Math.Min(sourceSlot.Itemstack.Collectible?.MaxStackSize ?? 64, slot.MaxSlotStackSize);
                float weight = slot.Empty ? 1 : slot.Itemstack.Equals(Api?.World, sourceSlot.Itemstack) && slot.StackSize < max ? 3 : 0;
                if (weight > best.weight) { best.slot = slot; best.weight = weight; }
            }
            return best;
        }

        /// <summary>Points every stack at this side's blocks and items; drops those that no longer exist.</summary>
        public virtual void ResolveBlocksOrItems()
        {
            foreach (var slot in this)
                if (slot.Itemstack != null && !slot.Itemstack.ResolveBlockOrItem(Api.World)) slot.Itemstack = null;
        }
        public bool PutLocked;
        public Dictionary<EnumFoodCategory, float> PerishableFactorByFoodCategory;
        public Dictionary<EnumTransitionType, float> TransitionableSpeedMulByType;
        public event OnInventoryOpenedDelegate OnInventoryOpened;
        public event OnInventoryClosedDelegate OnInventoryClosed;

        /// <summary>
        /// This stub returns null and does not record who has the inventory open, unlike the
        /// engine, which keeps track of the players who opened it and returns a network packet.
        /// </summary>
        public virtual object Open(IPlayer player) { OnInventoryOpened?.Invoke(player); return null; }
        public virtual object Close(IPlayer player) { OnInventoryClosed?.Invoke(player); return null; }
    }

    /// <summary>An inventory of plain slots.</summary>
    public class InventoryGeneric : InventoryBase
    {
        protected ItemSlot[] slots;

        public InventoryGeneric(int quantitySlots, string className, string instanceId, ICoreAPI api) : base(className, instanceId, api)
        {
            slots = Enumerable.Range(0, quantitySlots).Select(NewSlot).ToArray();
        }

        public InventoryGeneric(int quantitySlots, string invId, ICoreAPI api) : base(invId, api)
        {
            slots = Enumerable.Range(0, quantitySlots).Select(NewSlot).ToArray();
        }

        public override int Count => slots.Length;
        public override ItemSlot this[int slotId] { get => slots[slotId]; set => slots[slotId] = value; }

        protected virtual ItemSlot NewSlot(int slotId) => new ItemSlot(this);
    }

    public class ItemSlot
    {
        protected ItemStack itemstack;
        protected InventoryBase inventory;

        public ItemSlot(InventoryBase inventory) { this.inventory = inventory; }

        public InventoryBase Inventory => inventory;
        public ItemStack Itemstack { get => itemstack; set => itemstack = value; }
        public bool Empty => itemstack == null;
        public int StackSize => itemstack?.StackSize ?? 0;
        public virtual int MaxSlotStackSize { get; set; } = 999999;

        public virtual bool CanHold(ItemSlot sourceSlot) => true;
        public virtual bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge) => CanHold(sourceSlot);

        public virtual void MarkDirty() => inventory?.DidModifyItemSlot(this);

        public virtual ItemStack TakeOutWhole()
        {
            var taken = itemstack;
            itemstack = null;
            return taken;
        }

        public virtual ItemStack TakeOut(int quantity)
        {
            if (itemstack == null) return null;
            if (quantity >= itemstack.StackSize) return TakeOutWhole();
            var taken = itemstack.GetEmptyClone();
            taken.StackSize = quantity;
            itemstack.StackSize -= quantity;
            return taken;
        }

        /// <summary>Moves up to quantity items into the sink: into an empty slot, or onto an equal stack.</summary>
        public virtual int TryPutInto(IWorldAccessor world, ItemSlot sinkSlot, int quantity = 1)
        {
            if (Empty || !sinkSlot.CanTakeFrom(this)) return 0;
            int max = Math.Min(itemstack.Collectible?.MaxStackSize ?? 64, sinkSlot.MaxSlotStackSize);
            int room = sinkSlot.Empty ? max : (sinkSlot.itemstack.Equals(world, itemstack) ? max - sinkSlot.itemstack.StackSize : 0);
            int moved = Math.Min(Math.Min(quantity, itemstack.StackSize), Math.Max(0, room));
            if (moved <= 0) return 0;
            if (sinkSlot.Empty) sinkSlot.itemstack = TakeOut(moved);
            else { sinkSlot.itemstack.StackSize += moved; TakeOut(moved); }
            MarkDirty();
            sinkSlot.MarkDirty();
            return moved;
        }

        public override string ToString() => itemstack?.ToString() ?? "(empty)";

        public virtual string GetStackName() => itemstack?.GetName();
        /// <summary>The icon drawn in the slot while it is empty.</summary>
        public string BackgroundIcon;
        public virtual bool CanTake() => true;
    }
}
