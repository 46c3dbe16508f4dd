// Stand-in for the engine's slot outside any inventory.
namespace Vintagestory.API.Common
{
    public class DummySlot : ItemSlot
    {
        public DummySlot() : base(null) { }
        public DummySlot(ItemStack stack) : base(null) { itemstack = stack; }
    }
}
