using System;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RunicMagic.Inscription.Services;

/// <summary>
/// Temporarily applies a fixed number of uses of durability wear to Advanced
/// Runic Ink before an inscription actually consumes the ink.
/// <para>
/// The caller either commits the reservation to keep the wear or rolls it
/// back to restore the original stack.
/// </para>
/// </summary>
public sealed class AdvancedRunicInkWearReservation
{
    private readonly ICoreServerAPI api;
    private readonly IServerPlayer player;
    private readonly ItemSlot slot;
    private readonly ItemStack originalStack;
    private readonly int requiredUses;
    private readonly int originalRemaining;
    private readonly string originalCode;
    private bool applied;
    private bool completed;

    internal AdvancedRunicInkWearReservation(
        ICoreServerAPI api,
        IServerPlayer player,
        ItemSlot slot,
        ItemStack originalStack,
        int requiredUses,
        int originalRemaining)
    {
        this.api = api;
        this.player = player;
        this.slot = slot;
        this.originalStack = originalStack;
        this.requiredUses = requiredUses;
        this.originalRemaining = originalRemaining;
        // A missing code is stored as empty text so the ordinal comparisons never see null.
        this.originalCode = originalStack.Collectible.Code?.ToString() ?? string.Empty;
    }

    public bool TryApply()
    {
        // A reservation applies at most once and never after it is committed or rolled back.
        if (completed || applied || slot.Itemstack is not { } current)
        {
            return false;
        }

        string currentCode = current.Collectible.Code?.ToString() ?? string.Empty;
        // Apply only to a single unchanged item with 16 maximum uses, whose remaining uses still
        // match the captured count and cover the request; any change since capture refuses without
        // touching the slot.
        if (current.StackSize != 1
            || !string.Equals(currentCode, originalCode, StringComparison.Ordinal)
            || current.Collectible.GetMaxDurability(current) != 16
            || current.Collectible.GetRemainingDurability(current) != originalRemaining
            || originalRemaining < requiredUses)
        {
            return false;
        }

        // Mark before entering the game's wear path. If the call partly or
        // fully damaged the item but then failed, rollback can restore the
        // captured stack instead of permanently losing the requested wear.
        applied = true;
        try
        {
            current.Collectible.DamageItem(api.World, player.Entity, slot, requiredUses, true);
            slot.MarkDirty();

            int expected = originalRemaining - requiredUses;
            var after = slot.Itemstack;
            // When the wear uses up every remaining use, the game is expected to empty the slot;
            // otherwise the same item must remain with exactly the expected uses left, e.g. 10
            // left minus 4 required gives 6.
            if (expected == 0
                ? slot.Empty
                : after is not null
                    && string.Equals(after.Collectible.Code?.ToString(), originalCode, StringComparison.Ordinal)
                    && after.Collectible.GetRemainingDurability(after) == expected)
            {
                return true;
            }
        }
        catch (Exception exception)
        {
            api.Logger.Error(
                "RunicMagic could not apply Advanced Runic Ink wear for {0}: {1}",
                player.PlayerUID,
                exception.Message);
        }

        // Both a failed check and an exception end here, so the slot never keeps unverified wear.
        RollBack();
        return false;
    }

    /// <summary>
    /// Keeps the applied wear and completes the reservation.
    /// </summary>
    /// <exception cref="InvalidOperationException">Called before wear was applied.</exception>
    public void Commit()
    {
        if (!applied)
        {
            throw new InvalidOperationException("Advanced Runic Ink wear cannot commit before it is applied.");
        }

        completed = true;
    }

    /// <summary>Restores the original stack if wear was applied and completes the reservation.</summary>
    public void RollBack()
    {
        // Rollback after commit, or a second rollback, does nothing, so callers may roll back
        // unconditionally in cleanup.
        if (completed)
        {
            return;
        }

        if (applied)
        {
            // A clone is written so the captured stack itself never becomes the live slot item and
            // stays reusable.
            slot.Itemstack = originalStack.Clone();
            slot.MarkDirty();
        }

        completed = true;
    }
}
