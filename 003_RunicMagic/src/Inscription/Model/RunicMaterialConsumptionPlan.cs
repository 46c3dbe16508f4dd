/*
 * Per inventory slot, how many units to take and the material identity expected there.
 */
using Vintagestory.API.Common;

namespace RunicMagic.Inscription.Model;

public sealed record RunicMaterialConsumptionPlan(
    IReadOnlyDictionary<ItemSlot, int> SlotQuantities,
    IReadOnlyDictionary<ItemSlot, string> ExpectedMaterialIdentities);
