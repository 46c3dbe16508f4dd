/*
 * Builds a temporary inventory from three sources, in order: the player's hotbar slots, then their
 * backpack slots, then one slot per collectible item entity lying near the player. Ingredient
 * lookups can then draw from all three. The hotbar and backpack slots are the player's own slot
 * objects, added by reference. Each ground item is wrapped in a ConstructionEntityItemSlot, whose
 * MarkDirty writes changes back to the entity and despawns it once its stack is used up.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace OneHand;

internal class ConstructionIngredientInventory : InventoryBase
{
    private const float NearbyItemRange = 1.5f;
    private readonly ItemSlot[] slots;

    internal ConstructionIngredientInventory(IPlayerInventoryManager inventoryManager, EntityAgent byEntity) :
        base("onehandconstruction", byEntity.EntityId.ToString(), null)
    {
        List<ItemSlot> builtSlots = new();
        AddSlots(builtSlots, inventoryManager.GetHotbarInventory());
        AddSlots(builtSlots, inventoryManager.GetOwnInventory("backpack"));

        // The search is centred at InternalY plus SelectionBox.Y1 plus half of SelectionBox.Y2, so
        // the 1.5-block range is measured from there rather than from the feet.
        Vec3d searchCenter = new(byEntity.Pos.X,
            byEntity.Pos.InternalY + byEntity.SelectionBox.Y1 + byEntity.SelectionBox.Y2 / 2,
            byEntity.Pos.Z);
        Entity[] entities = byEntity.World.GetEntitiesAround(searchCenter, NearbyItemRange, NearbyItemRange,
            entity => entity is EntityItem itemEntity && itemEntity.Itemstack != null && itemEntity.CanCollect(byEntity));
        // Sorting by EntityId gives the ground-item slots a stable order, whatever order the world
        // returned them in.
        Array.Sort(entities, (left, right) => left.EntityId.CompareTo(right.EntityId));

        foreach (Entity builtEntity in entities)
        {
            if (builtEntity is EntityItem itemEntity)
            {
                builtSlots.Add(new ConstructionEntityItemSlot(itemEntity));
            }
        }

        slots = builtSlots.ToArray();
    }

    public override int Count => slots.Length;

    public override ItemSlot this[int slotId]
    {
        // Out-of-range reads return null instead of throwing, while out-of-range writes throw.
        get => slotId >= 0 && slotId < slots.Length ? slots[slotId] : null;
        set
        {
            if (slotId < 0 || slotId >= slots.Length) throw new ArgumentOutOfRangeException(nameof(slotId));
            slots[slotId] = value;
        }
    }

    private static void AddSlots(List<ItemSlot> slots, IInventory inventory)
    {
        if (inventory == null) return;
        foreach (ItemSlot slot in inventory) slots.Add(slot);
    }

    /// <summary>
    /// No tree data is read or written, so this inventory keeps no saved state of its own.
    /// </summary>
    public override void FromTreeAttributes(ITreeAttribute tree)
    {
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
    }
}

internal class ConstructionEntityItemSlot : ItemSlot
{
    private readonly EntityItem itemEntity;

    internal ConstructionEntityItemSlot(EntityItem itemEntity) : base(null)
    {
        this.itemEntity = itemEntity;
        itemstack = itemEntity.Itemstack;
    }

    public override void MarkDirty()
    {
        itemEntity.Itemstack = itemstack;
        itemEntity.WatchedAttributes.MarkPathDirty("itemstack");
        // A null or emptied stack means the item was fully consumed, so the entity is despawned
        // with the PickedUp reason.
        if (itemstack == null || itemstack.StackSize <= 0)
        {
            itemEntity.Die(EnumDespawnReason.PickedUp, null);
        }
    }
}
