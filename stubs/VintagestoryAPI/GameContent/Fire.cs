// Stand-in for the base game's firewood and the blocks it fuels: fire pit, pit kiln and clay oven.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    /// <summary>Firewood: the behaviors get the right-click; aimed at a block, the wood claims it (it would be stacked there).</summary>
    public class ItemFirewood : Item
    {
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
            if (blockSel != null && handling == EnumHandHandling.NotHandled) handling = EnumHandHandling.PreventDefault;
        }
    }

    /// <summary>A fire pit takes one held firewood per right-click as fuel.</summary>
    public class BlockFirepit : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (slot.Itemstack?.Collectible is not ItemFirewood) return false;
            slot.TakeOut(1);
            slot.MarkDirty();
            world.Logger.Notification("{0} at {1} took 1 firewood", Code, blockSel.Position);
            return true;
        }
    }

    public class BlockPitkiln : Block { }

    public class BlockClayOven : Block { }
}
