/*
 * One reserved slot, its stack beforehand, and the units reserved from it.
 */
using Vintagestory.API.Common;

namespace RunicMagic.Inscription.Model;

public sealed record RunicMaterialReservationEntry(
    ItemSlot Slot,
    ItemStack OriginalStack,
    int Quantity);
