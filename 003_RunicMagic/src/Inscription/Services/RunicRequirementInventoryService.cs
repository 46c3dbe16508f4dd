/*
 * Checks a player's inventory against catalyst requirement specs, plans which slots supply how
 * many units, and later takes those units out. Each entry point first gathers non-empty slots
 * through TryCollectInventorySlots, which stops after MaximumTrackedSlots. Planning shares one
 * per-slot usage map across requirements, so units given to one requirement cannot be given to
 * another. CapturePlan records each slot's quantity and a material identity string. Between
 * planning and committing, the inventory can change, so CanStillCommit compares those identities
 * again. TryReserve then removes the units, restoring the slots from backups if any step fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RunicMagic.Inscription.Model;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RunicMagic.Inscription.Services;

public sealed class RunicRequirementInventoryService
{
    /// <summary>
    /// Caps the number of slots scanned, the number of server-reserved credit stacks and the number
    /// of slots a plan may hold.
    /// </summary>
    private const int MaximumTrackedSlots = 2048;

    private readonly InscriptionRequirementRegistry requirements;

    public RunicRequirementInventoryService(InscriptionRequirementRegistry requirements)
    {
        this.requirements = requirements ?? throw new ArgumentNullException(nameof(requirements));
    }

    /// <summary>
    /// Same as the internal overload, with no server-reserved credits added to the pool.
    /// </summary>
    public bool TryValidatePresence(
        IServerPlayer player,
        IEnumerable<InscriptionRequirementSpec> requirementSpecs,
        out string? detail)
    {
        return TryValidatePresence(player, requirementSpecs, serverReservedCredits: null, out detail);
    }

    /// <summary>
    /// Checks only QuantityPerOccurrence, raised to at least 1, and ignores LiteralOccurrences. The
    /// requirements do not share stacks, so one stack can count toward several of them. A spec with
    /// quantity 0 still needs one unit.
    /// </summary>
    internal bool TryValidatePresence(
        IServerPlayer player,
        IEnumerable<InscriptionRequirementSpec> requirementSpecs,
        IReadOnlyList<ItemStack>? serverReservedCredits,
        out string? detail)
    {
        ArgumentNullException.ThrowIfNull(player);
        ArgumentNullException.ThrowIfNull(requirementSpecs);
        detail = null;
        if (!TryCollectInventorySlots(player, out IReadOnlyList<ItemSlot> slots, out detail))
            return false;

        // Slots whose Itemstack is null and stacks of size zero or less drop out before matching.
        List<ItemStack> stacks = slots.Select(slot => slot.Itemstack).OfType<ItemStack>()
            .Where(stack => stack.StackSize > 0).ToList();
        if (serverReservedCredits != null)
        {
            if (serverReservedCredits.Count > MaximumTrackedSlots)
            {
                detail = "Server-reserved catalyst credit count exceeds the hard limit.";
                return false;
            }

            // Reserved credits join the same pool as inventory stacks and are matched in the same
            // way.
            stacks.AddRange(serverReservedCredits.Where(stack => stack.StackSize > 0));
        }
        foreach (InscriptionRequirementSpec requirement in requirementSpecs)
        {
            int remaining = Math.Max(1, requirement.QuantityPerOccurrence);
            int available = 0;
            foreach (ItemStack stack in stacks)
            {
                bool matched = requirements.ResolveItemStack(stack)
                    .Any(material => requirements.MaterialSatisfies(material, requirement));
                if (!matched) continue;
                // If the running total overflows, checked arithmetic throws OverflowException
                // instead of wrapping to a negative count.
                available = checked(available + Math.Max(0, stack.StackSize));
                // Stops scanning once enough units are found, because the total beyond that point
                // is never reported.
                if (available >= remaining) break;
            }

            if (available < remaining)
            {
                detail = $"{requirement.Id}: missing {remaining - available} of {remaining} required catalyst unit(s).";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Each requirement needs LiteralOccurrences × QuantityPerOccurrence units, each factor at
    /// least 1. For example, 3 occurrences of 2 units gives 6. Slots are filled greedily in
    /// inventory order.
    /// </summary>
    public bool TryPlanConsumption(
        IServerPlayer player,
        IEnumerable<InscriptionRequirementSpec> requirementSpecs,
        out RunicMaterialConsumptionPlan? plan,
        out string? detail)
    {
        ArgumentNullException.ThrowIfNull(player);
        ArgumentNullException.ThrowIfNull(requirementSpecs);
        plan = null;
        detail = null;
        if (!TryCollectInventorySlots(player, out IReadOnlyList<ItemSlot> slots, out detail))
            return false;

        var used = new Dictionary<ItemSlot, int>();
        foreach (InscriptionRequirementSpec requirement in requirementSpecs)
        {
            // Checked multiplication throws on overflow rather than producing a small or negative
            // requirement.
            int remaining = checked(
                Math.Max(1, requirement.LiteralOccurrences) * Math.Max(1, requirement.QuantityPerOccurrence));
            int original = remaining;
            foreach (ItemSlot slot in slots)
            {
                if (remaining <= 0) break;
                ItemStack? stack = slot.Itemstack;
                if (stack is null) continue;
                bool matched = requirements.ResolveItemStack(stack)
                    .Any(material => requirements.MaterialSatisfies(material, requirement));
                if (!matched) continue;
                // A slot not yet used reads as 0. The slot's remaining capacity is its stack size
                // minus units already promised to earlier requirements.
                used.TryGetValue(slot, out int alreadyUsed);
                int available = Math.Max(0, stack.StackSize - alreadyUsed);
                if (available <= 0) continue;
                int take = Math.Min(available, remaining);
                used[slot] = checked(alreadyUsed + take);
                remaining -= take;
            }
            // A single short requirement fails the whole plan, and plan stays null.
            if (remaining > 0)
            {
                detail = $"{requirement.Id}: missing {remaining} of {original} required material unit(s).";
                return false;
            }
        }

        plan = CapturePlan(used);
        return true;
    }

    /// <summary>
    /// Plans the full set when possible. Otherwise it plans whatever catalysts are present and
    /// gives a proportional cooldown reduction. An empty spec list succeeds with no plan and zero
    /// reduction.
    /// </summary>
    public bool TryPlanAvailableConsumption(
        IServerPlayer player,
        IReadOnlyList<InscriptionRequirementSpec> requirementSpecs,
        out RunicMaterialConsumptionPlan? plan,
        out bool fullSet,
        out double cooldownReductionPercent,
        out string? detail)
    {
        ArgumentNullException.ThrowIfNull(player);
        ArgumentNullException.ThrowIfNull(requirementSpecs);
        plan = null;
        fullSet = false;
        cooldownReductionPercent = 0d;
        detail = null;
        if (requirementSpecs.Count == 0) return true;

        // If full planning fails, its detail is discarded and the method falls through to partial
        // planning.
        if (TryPlanConsumption(player, requirementSpecs, out plan, out detail) && plan is not null)
        {
            fullSet = true;
            // The full-set reduction sums occurrences × percent. For example, 2 occurrences at 5%
            // plus 1 at 10% gives 20%.
            cooldownReductionPercent = requirementSpecs.Sum(requirement =>
                Math.Max(1, requirement.LiteralOccurrences) * Math.Max(0d, requirement.CooldownReductionPercent));
            return true;
        }

        // Only a failed inventory scan makes the partial path return false. Finding no matching
        // catalysts still returns true.
        if (!TryCollectInventorySlots(player, out IReadOnlyList<ItemSlot> slots, out detail))
        {
            plan = null;
            return false;
        }
        var used = new Dictionary<ItemSlot, int>();
        // Specs with no reduction are skipped. The rest are filled in order of reduction per unit:
        // 10% over 2 units (5 each) goes before 8% over 4 units (2 each). Ties are broken by Id,
        // compared ordinally, so the order is fixed.
        foreach (InscriptionRequirementSpec requirement in requirementSpecs
                     .Where(requirement => requirement.CooldownReductionPercent > 0d)
                     .OrderByDescending(
                         requirement => requirement.CooldownReductionPercent
                             / Math.Max(1, requirement.QuantityPerOccurrence))
                     .ThenBy(requirement => requirement.Id, StringComparer.Ordinal))
        {
            double reduction = Math.Max(0d, requirement.CooldownReductionPercent);
            int locus = Math.Max(1, requirement.LiteralOccurrences);
            int originalOccurrences = checked(locus * Math.Max(1, requirement.QuantityPerOccurrence));
            int remainingOccurrences = originalOccurrences;
            foreach (ItemSlot slot in slots)
            {
                if (remainingOccurrences <= 0) break;
                ItemStack? stack = slot.Itemstack;
                if (stack is null) continue;
                bool matched = requirements.ResolveItemStack(stack)
                    .Any(material => requirements.MaterialSatisfies(material, requirement));
                if (!matched) continue;
                used.TryGetValue(slot, out int alreadyUsed);
                int available = Math.Max(0, stack.StackSize - alreadyUsed);
                if (available <= 0) continue;
                int take = Math.Min(available, remainingOccurrences);
                used[slot] = checked(alreadyUsed + take);
                remainingOccurrences -= take;
            }

            int satisfiedOccurrences = originalOccurrences - remainingOccurrences;
            // Reduction scales with the fraction of units found. For example, locus 2, quantity 3
            // gives 6 units. If 4 are found at 5%, the result is 2 × 5 × 4 / 6 ≈ 6.67%. Units from
            // partly met specs are still planned for consumption.
            cooldownReductionPercent += locus * reduction * satisfiedOccurrences / originalOccurrences;
        }

        // Clears any detail left by the failed full-set attempt, since this path reports success.
        detail = null;
        // When nothing was matched, plan stays null even though the method returns true.
        if (used.Count > 0) plan = CapturePlan(used);
        return true;
    }

    /// <summary>
    /// Copies the quantities into a new dictionary and records each slot's identity from its
    /// current stack. Those identities are what CanStillCommit later compares against.
    /// </summary>
    public RunicMaterialConsumptionPlan CapturePlan(IReadOnlyDictionary<ItemSlot, int> slotQuantities)
    {
        ArgumentNullException.ThrowIfNull(slotQuantities);
        var quantities = new Dictionary<ItemSlot, int>(slotQuantities);
        var identities = new Dictionary<ItemSlot, string>();
        foreach (ItemSlot slot in quantities.Keys)
            identities[slot] = BuildMaterialIdentity(slot.Itemstack);
        return new RunicMaterialConsumptionPlan(quantities, identities);
    }

    /// <summary>
    /// Fails when the plan is too large or its two maps differ in size. It also fails when any slot
    /// now holds fewer units than planned or an empty stack. A changed item code or profile
    /// resolution fails it too, and so does an empty identity.
    /// </summary>
    public bool CanStillCommit(RunicMaterialConsumptionPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (plan.SlotQuantities.Count > MaximumTrackedSlots ||
            plan.ExpectedMaterialIdentities.Count != plan.SlotQuantities.Count)
            return false;
        foreach ((ItemSlot slot, int quantity) in plan.SlotQuantities)
        {
            if (quantity <= 0 ||
                slot.Itemstack is not { } stack ||
                stack.StackSize < quantity ||
                !plan.ExpectedMaterialIdentities.TryGetValue(slot, out string? expectedIdentity) ||
                string.IsNullOrEmpty(expectedIdentity) ||
                !string.Equals(
                    expectedIdentity,
                    BuildMaterialIdentity(stack),
                    StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Validates the plan and then takes units out slot by slot. A clone of each stack is made
    /// before TakeOut, so every touched slot can be put back.
    /// </summary>
    public bool TryReserve(
        RunicMaterialConsumptionPlan plan,
        out RunicMaterialReservation? reservation)
    {
        ArgumentNullException.ThrowIfNull(plan);
        reservation = null;
        if (!CanStillCommit(plan)) return false;
        var reserved = new List<RunicMaterialReservationEntry>();
        foreach ((ItemSlot slot, int expected) in plan.SlotQuantities)
        {
            ItemStack? original = slot.Itemstack;
            if (original is null || expected <= 0)
            {
                Restore(reserved);
                return false;
            }

            ItemStack backup = original.Clone();
            ItemStack taken = slot.TakeOut(expected);
            // A short or null take records this slot's backup before restoring, so the partly
            // emptied slot is reset along with the earlier ones.
            if (taken is null || taken.StackSize != expected)
            {
                reserved.Add(new RunicMaterialReservationEntry(slot, backup, expected));
                Restore(reserved);
                return false;
            }
            reserved.Add(new RunicMaterialReservationEntry(slot, backup, expected));
            slot.MarkDirty();
        }
        reservation = new RunicMaterialReservation(reserved);
        return true;
    }

    /// <summary>
    /// Succeeds only when every slot in the plan was reserved; the reservation is then committed.
    /// </summary>
    public bool TryCommit(RunicMaterialConsumptionPlan plan)
    {
        if (!TryReserve(plan, out RunicMaterialReservation? reservation) || reservation is null)
            return false;
        reservation.Commit();
        return true;
    }

    /// <summary>
    /// Empty or null slots are skipped but still counted toward the limit. The callback returns
    /// false once the count passes the limit, and the exceeded flag reports it.
    /// </summary>
    private bool TryCollectInventorySlots(
        IServerPlayer player,
        out IReadOnlyList<ItemSlot> slots,
        out string? detail)
    {
        var collected = new List<ItemSlot>();
        int scanned = 0;
        bool exceeded = false;
        player.Entity.WalkInventory(slot =>
        {
            scanned++;
            if (scanned > MaximumTrackedSlots)
            {
                exceeded = true;
                return false;
            }
            if (slot is not null && !slot.Empty) collected.Add(slot);
            return true;
        });
        if (exceeded)
        {
            slots = Array.Empty<ItemSlot>();
            detail = $"Player inventory exceeds the RunicMagic safety scan limit of {MaximumTrackedSlots} slots.";
            return false;
        }
        slots = collected;
        detail = null;
        return true;
    }

    /// <summary>
    /// Builds code|profile:role:tier:tags entries. Both the tags and the entries are sorted
    /// ordinally, so the string does not depend on resolution order. A stack without a collectible
    /// gives an empty string, which CanStillCommit rejects.
    /// </summary>
    private string BuildMaterialIdentity(ItemStack? stack)
    {
        CollectibleObject? collectible = stack?.Collectible;
        if (collectible is null) return string.Empty;
        string codeText = collectible.Code?.ToString() ?? string.Empty;
        string[] profileIdentities = requirements.ResolveItemStack(stack!)
            .Select(selection => $"{selection.ProfileId}:{selection.Role}:{selection.Tier}:{string.Join(',', selection.Tags.OrderBy(tag => tag, StringComparer.Ordinal))}")
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
        return codeText + "|" + string.Join(';', profileIdentities);
    }

    /// <summary>
    /// Assigns a fresh clone each time, so the stored backup is never handed to the slot itself.
    /// </summary>
    private static void Restore(IEnumerable<RunicMaterialReservationEntry> entries)
    {
        foreach (RunicMaterialReservationEntry entry in entries)
        {
            entry.Slot.Itemstack = entry.OriginalStack.Clone();
            entry.Slot.MarkDirty();
        }
    }
}
