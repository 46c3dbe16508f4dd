using Vintagestory.API.Common;

namespace OneHand;

/// <summary>
/// Custom slot that never accepts items put into it from another slot.
/// Used for the hotbar and backpack slots that are locked by this mod.
/// </summary>
public sealed class ItemSlotOneHandLocked : ItemSlot
{
    public ItemSlotOneHandLocked(InventoryBase inventory) : base(inventory)
    {
    }

    /// <summary>
    /// Refusing both checks blocks placing and merging items into the slot by the normal transfer
    /// paths.
    /// </summary>
    public override bool CanHold(ItemSlot sourceSlot) => false;

    public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
        => false;
}
