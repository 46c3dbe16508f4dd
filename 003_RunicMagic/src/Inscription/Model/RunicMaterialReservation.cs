/*
 * Keeps each reserved slot's original stack so the reservation can end once, either by Commit or
 * by RollBack restoring those stacks. After either call, a later RollBack does nothing.
 */
using System.Linq;
using Vintagestory.API.Common;

namespace RunicMagic.Inscription.Model;

public sealed class RunicMaterialReservation
{
    private readonly IReadOnlyList<RunicMaterialReservationEntry> entries;
    private bool completed;

    public RunicMaterialReservation(IReadOnlyList<RunicMaterialReservationEntry> entries)
    {
        this.entries = entries ?? throw new ArgumentNullException(nameof(entries));
    }

    /// <summary>
    /// Sum of entry quantities, e.g. entries of 2 and 3 give 5; no entries give 0.
    /// </summary>
    public int ReservedUnits => entries.Sum(entry => entry.Quantity);

    internal IReadOnlyList<ItemStack> CapturePresenceCredits()
    {
        var credits = new List<ItemStack>();

        foreach (var entry in entries)
        {
            // Cloned so setting the size does not alter the saved original stack.
            var credit = entry.OriginalStack.Clone();
            credit.StackSize = entry.Quantity;
            credits.Add(credit);
        }

        return credits;
    }

    public void Commit()
    {
        completed = true;
    }

    public void RollBack()
    {
        // Single-use guard: once committed or already rolled back, nothing is restored again.
        if (completed)
        {
            return;
        }

        foreach (var entry in entries)
        {
            // A clone is written so later changes to the slot's stack leave the snapshot intact.
            entry.Slot.Itemstack = entry.OriginalStack.Clone();
            entry.Slot.MarkDirty();
        }

        completed = true;
    }
}
