using System.Linq;
using Vintagestory.API.Common;

namespace PandaHearth.Inventory
{
    /// <summary>
    /// The rack's slots: bake slots first, then one baking sheet slot per shelf.
    /// </summary>
    public class InventoryHearth : InventoryBase, ISlotProvider
    {
        private readonly ItemSlot[] slots;

        public InventoryHearth(int slotCount) : base("pandahearth-rack", null, null)
        {
            slots = Enumerable.Range(0, slotCount).Select(_ => new ItemSlot(this)).ToArray();
        }

        public ItemSlot[] Slots => slots;
        public override int Count => slots.Length;
        public override ItemSlot this[int slotId] { get => slots[slotId]; set => slots[slotId] = value; }

        public void LateInit(string inventoryId, ICoreAPI api)
        {
            LateInitialize(inventoryId, api);
        }
    }
}
