// Stand-in for the engine's loose slots: a slot outside any inventory, and something that hands out its slots.
namespace Vintagestory.API.Common
{
    public class DummySlot : ItemSlot
    {
        public DummySlot(ItemStack stack = null) : base(null) { itemstack = stack; }
        public DummySlot(ItemStack stack, InventoryBase inventory) : base(inventory) { itemstack = stack; }
    }

    public interface ISlotProvider
    {
        ItemSlot[] Slots { get; }
    }
}
