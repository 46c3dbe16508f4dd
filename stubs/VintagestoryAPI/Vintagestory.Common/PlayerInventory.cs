// Stand-in for the engine's own player inventories (reached by name): the hotbar, the bags with their
// contents, and the player's inventory manager.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.Common
{
    /// <summary>Slots 0 to 9 are the hotbar, 10 one more hotbar slot, 11 the off-hand.</summary>
    public class InventoryPlayerHotbar : InventoryBasePlayer
    {
        public const int OffhandSlotId = 11;
        readonly ItemSlot[] slots;

        public InventoryPlayerHotbar(string className, string playerUID, ICoreAPI api) : base(className, playerUID, api)
        {
            slots = new ItemSlot[12];
            for (int i = 0; i < slots.Length; i++) slots[i] = NewSlot(i);
        }

        public override int Count => slots.Length;
        public override ItemSlot this[int slotId] { get => slots[slotId]; set => slots[slotId] = value; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual ItemSlot NewSlot(int slotId) => slotId == OffhandSlotId ? new ItemSlotOffhand(this) : new ItemSlot(this);
    }

    /// <summary>Slots 0 to 3 hold bags; after them come the slots each bag gives (its "backpack" attribute's quantitySlots).</summary>
    public class InventoryPlayerBackpacks : InventoryBasePlayer
    {
        public const int BagSlotCount = 4;
        readonly ItemSlot[] bagSlots = new ItemSlot[BagSlotCount];
        readonly List<ItemSlot>[] bagContents = new List<ItemSlot>[BagSlotCount];
        readonly ItemStack[] slottedBags = new ItemStack[BagSlotCount];

        public InventoryPlayerBackpacks(string className, string playerUID, ICoreAPI api) : base(className, playerUID, api)
        {
            for (int i = 0; i < BagSlotCount; i++) { bagSlots[i] = NewSlot(i); bagContents[i] = new List<ItemSlot>(); }
        }

        public override int Count => BagSlotCount + Contents().Count;

        public override ItemSlot this[int slotId]
        {
            get => slotId < BagSlotCount ? bagSlots[slotId] : Contents()[slotId - BagSlotCount];
            set { if (slotId < BagSlotCount) bagSlots[slotId] = value; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual ItemSlot NewSlot(int slotId) => slotId < BagSlotCount ? new ItemSlotBackpack(this) : new ItemSlot(this);

        /// <summary>The content slots of the bags now in the bag slots; a bag's slots are kept while it stays. A bag that leaves
        /// its slot takes its contents along in its stack (backpack/slots, where the held-bag behavior reads them); a bag
        /// that comes gives them out to its slots.</summary>
        List<ItemSlot> Contents()
        {
            for (int i = 0; i < BagSlotCount; i++)
            {
                var bag = bagSlots[i].Itemstack;
                int quantity = bag?.Collectible?.Attributes?["backpack"]["quantitySlots"].AsInt() ?? 0;
                var list = bagContents[i];
                ITreeAttribute saved = null;
                if (bag != slottedBags[i])
                {
                    var left = new TreeAttribute();
                    for (int j = 0; j < list.Count; j++) if (!list[j].Empty) left.SetItemstack(j.ToString(), list[j].Itemstack);
                    if (slottedBags[i] != null) slottedBags[i].Attributes.GetOrAddTreeAttribute("backpack")["slots"] = left;
                    saved = bag?.Attributes.GetTreeAttribute("backpack")?.GetTreeAttribute("slots");
                    bag?.Attributes.GetTreeAttribute("backpack")?.RemoveAttribute("slots");
                    slottedBags[i] = bag;
                    list.Clear();
                }
                if (list.Count > quantity) list.RemoveRange(quantity, list.Count - quantity);
                while (list.Count < quantity)
                {
                    list.Add(NewSlot(BagSlotCount + bagContents.Take(i).Sum(l => l.Count) + list.Count));
                    list[^1].Itemstack = saved?.GetItemstack((list.Count - 1).ToString());
                }
            }
            return bagContents.SelectMany(l => l).ToList();
        }

        /// <summary>A bag suits a bag slot best.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override float GetSuitability(ItemSlot sourceSlot, ItemSlot targetSlot, bool isMerge)
        {
            bool isBag = (sourceSlot.Itemstack.Collectible.GetStorageFlags(sourceSlot.Itemstack) & EnumItemStorageFlags.Backpack) != 0;
            return base.GetSuitability(sourceSlot, targetSlot, isMerge) + (isBag && targetSlot is ItemSlotBackpack ? 2 : 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override object ActivateSlot(int slotId, ItemSlot sourceSlot, ref ItemStackMoveOperation op) => base.ActivateSlot(slotId, sourceSlot, ref op);
    }

    /// <summary>The player's inventories: the hotbar (with the off-hand) and the bags, plus the slot under the mouse.</summary>
    public class PlayerInventoryManager : IPlayerInventoryManager
    {
        protected readonly InventoryPlayerHotbar hotbar;
        protected readonly InventoryPlayerBackpacks backpack;
        int activeSlot;

        /// <summary>
        /// Empty in this stub; the engine's server-side manager sends the active hotbar slot to
        /// other players, and NotifySlot likewise sends nothing here.
        /// </summary>
        public void BroadcastHotbarSlot() { }
        public IEnumerable<IInventory> InventoriesOrdered => new IInventory[] { hotbar, backpack };
        public void NotifySlot(IPlayer toPlayer, ItemSlot slot) { }

        public PlayerInventoryManager(ICoreAPI api, string playerUID)
        {
            hotbar = new InventoryPlayerHotbar("hotbar", playerUID, api);
            backpack = new InventoryPlayerBackpacks("backpack", playerUID, api);
            Inventories = new Dictionary<string, IInventory> { [hotbar.InventoryID] = hotbar, [backpack.InventoryID] = backpack };
            MouseItemSlot = new ItemSlot(null);
        }

        public virtual int ActiveHotbarSlotNumber
        {
            get => activeSlot;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => activeSlot = value;
        }

        public ItemSlot ActiveHotbarSlot => hotbar[ActiveHotbarSlotNumber];
        public ItemSlot OffhandHotbarSlot => hotbar[InventoryPlayerHotbar.OffhandSlotId];
        public ItemSlot MouseItemSlot { get; }
        public Dictionary<string, IInventory> Inventories { get; }
        public IInventory GetHotbarInventory() => hotbar;
        public IInventory GetOwnInventory(string inventoryClassName) => Inventories.Values.FirstOrDefault(i => i.ClassName == inventoryClassName);

        /// <summary>Puts the stack where it suits best, slot by slot, until it is all given or nothing takes more.</summary>
        public bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false)
        {
            if (itemstack == null || itemstack.StackSize <= 0) return false;
            var source = new ItemSlot(null) { Itemstack = itemstack };
            while (!source.Empty)
            {
                ItemSlot best = null;
                float bestScore = 0;
                foreach (var inv in new InventoryBase[] { hotbar, backpack })
                    foreach (var slot in inv)
                    {
                        bool merge = !slot.Empty && slot.Itemstack.Equals(null, itemstack) && slot.StackSize < itemstack.Collectible.MaxStackSize;
                        if (!slot.CanTakeFrom(source) || !(slot.Empty || merge)) continue;
                        float score = inv.GetSuitability(source, slot, merge);
                        if (score > bestScore) { best = slot; bestScore = score; }
                    }
                if (best == null || source.TryPutInto(null, best, source.StackSize) == 0) break;
            }
            return source.Empty;
        }

        public List<IInventory> OpenedInventories { get; } = new();
        /// <summary>
        /// Always returns null here; the engine's manager returns a packet for the caller to send.
        /// </summary>
        public object OpenInventory(IInventory inventory) { if (!OpenedInventories.Contains(inventory)) OpenedInventories.Add(inventory); return null; }
        public object CloseInventory(IInventory inventory) { OpenedInventories.Remove(inventory); return null; }
    }
}
