// Stand-in for the engine's inventory helper types: storage flags, merge priorities, slot moves and special slots.
namespace Vintagestory.API.Common
{
    [System.Flags]
    public enum EnumItemStorageFlags { General = 1, Backpack = 2, Metallurgy = 4, Jewellery = 8, Alchemy = 16, Agriculture = 32, Currency = 64, Outfit = 128, Offhand = 256, Arrow = 512, Skill = 1024, Custom1 = 2048 }

    public enum EnumMergePriority { AutoMerge, DirectMerge, ConfirmedMerge }

    /// <summary>One move of items between slots: what was asked and what was moved.</summary>
    public class ItemStackMoveOperation
    {
        public IWorldAccessor World;
        public IPlayer ActingPlayer;
        public EnumMergePriority CurrentPriority;
        public int RequestedQuantity;
        public int MovedQuantity;
        public int NotMovedQuantity => RequestedQuantity - MovedQuantity;

        public ItemStackMoveOperation(IWorldAccessor world, int requestedQuantity, EnumMergePriority currentPriority = EnumMergePriority.AutoMerge)
        {
            World = world; RequestedQuantity = requestedQuantity; CurrentPriority = currentPriority;
        }
    }

    /// <summary>The off-hand slot: holds only what may be carried in the off-hand.</summary>
    public class ItemSlotOffhand : ItemSlot
    {
        public ItemSlotOffhand(InventoryBase inventory) : base(inventory) { }

        public override bool CanHold(ItemSlot sourceSlot)
            => sourceSlot.Itemstack != null && (sourceSlot.Itemstack.Collectible.GetStorageFlags(sourceSlot.Itemstack) & EnumItemStorageFlags.Offhand) != 0;
    }

    /// <summary>A bag slot: holds only bags.</summary>
    public class ItemSlotBackpack : ItemSlot
    {
        public ItemSlotBackpack(InventoryBase inventory) : base(inventory) { }

        public override bool CanHold(ItemSlot sourceSlot)
            => sourceSlot.Itemstack != null && (sourceSlot.Itemstack.Collectible.GetStorageFlags(sourceSlot.Itemstack) & EnumItemStorageFlags.Backpack) != 0;

        public override int MaxSlotStackSize { get; set; } = 1;
    }
}
