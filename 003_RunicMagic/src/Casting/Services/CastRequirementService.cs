/*
 * Checks whether a character can cast and plans optional reagent use without consuming anything.
 * Evaluate finds the server player, builds the requirement plan from the source kind and token
 * text, and validates presence catalysts. It then plans optional reagents either all-or-nothing
 * or, in proportional mode, as whatever is available. The resulting evaluation carries the plan
 * and the earned cooldown reduction. Callers evaluate first and consume later with
 * TryCommitOptional.
 */
using System;
using System.Collections.Generic;
using RunicMagic.Casting.Model;
using RunicMagic.Core;
using RunicMagic.Inscription.Model;
using RunicMagic.Inscription.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RunicMagic.Casting.Services;

/// <summary>
/// Presence, availability, and optional-reagent planning for a cast. Optional reagents are only
/// consumed through <see cref="TryCommitOptional"/>.
/// </summary>
public sealed class CastRequirementService
{
    private readonly ICoreServerAPI api;
    private readonly InscriptionRequirementRegistry requirements;
    private readonly RunicRequirementInventoryService inventory;

    public CastRequirementService(ICoreServerAPI api, InscriptionRequirementRegistry requirements)
    {
        // Both dependencies are required. Null is refused when the service is built.
        this.api = api ?? throw new ArgumentNullException(nameof(api));
        this.requirements = requirements ?? throw new ArgumentNullException(nameof(requirements));
        inventory = new RunicRequirementInventoryService(this.requirements);
    }

    public CastAttemptStatus Evaluate(
        string characterId,
        CastSourceProfileKind sourceKind,
        string? tokenText,
        out CastRequirementEvaluation? evaluation)
        => Evaluate(characterId, sourceKind, tokenText, null, out evaluation);

    /// <summary>
    /// Internal overload that lets server code pass reserved presence credits. The public overload
    /// passes null.
    /// </summary>
    internal CastAttemptStatus Evaluate(
        string characterId,
        CastSourceProfileKind sourceKind,
        string? tokenText,
        IReadOnlyList<ItemStack>? serverReservedPresenceCredits,
        out CastRequirementEvaluation? evaluation)
    {
        evaluation = null;
        // The character id is looked up as a player UID. Anyone not online as a server player gets
        // CasterUnavailable.
        if (api.World.PlayerByUid(characterId) is not IServerPlayer player)
            return CastAttemptStatus.CasterUnavailable;

        CastRequirementPlan plan;
        try
        {
            // Only InvalidOperationException from plan building becomes InvalidRequest. Other
            // exceptions propagate.
            plan = requirements.BuildCastRequirementPlan(sourceKind, tokenText);
        }
        catch (InvalidOperationException)
        {
            return CastAttemptStatus.InvalidRequest;
        }

        // The failure detail is discarded; the caller sees only CatalystUnavailable.
        if (!inventory.TryValidatePresence(
                player,
                plan.PresenceCatalysts,
                serverReservedPresenceCredits,
                out _))
            return CastAttemptStatus.CatalystUnavailable;

        RunicMaterialConsumptionPlan? consumption = null;
        var full = false;
        var cooldown = 0d;
        // The match is exact and ordinal. A missing config or any other value selects
        // all-or-nothing mode.
        var proportionalOptional = string.Equals(
            RunicMagicRuntime.ServerConfig?.Requirements.OptionalCastReagentMode,
            "proportional",
            StringComparison.Ordinal);
        if (plan.OptionalCastReagents.Count > 0)
        {
            if (proportionalOptional)
            {
                // The return value is ignored. The outputs, including a partial plan and cooldown,
                // are used as they are.
                _ = inventory.TryPlanAvailableConsumption(
                    player,
                    plan.OptionalCastReagents,
                    out consumption,
                    out full,
                    out cooldown,
                    out _);
            }
            else
            {
                // All-or-nothing mode counts as full only with a successful, non-null plan. The
                // cooldown is then either the plan's maximum or zero.
                full = inventory.TryPlanConsumption(
                           player,
                           plan.OptionalCastReagents,
                           out consumption,
                           out _)
                       && consumption is not null;
                cooldown = full ? plan.MaximumCooldownReductionPercent : 0d;
            }
        }

        // Clamped to [0, maximum]. Example: maximum 30 and planned 45 gives 30, and a negative
        // plan gives 0. With no optional reagents the value stays 0.
        cooldown = Math.Min(plan.MaximumCooldownReductionPercent, Math.Max(0d, cooldown));
        evaluation = new CastRequirementEvaluation(plan, consumption, full, cooldown);
        return CastAttemptStatus.Success;
    }

    public bool TryCommitOptional(CastRequirementEvaluation evaluation)
    {
        ArgumentNullException.ThrowIfNull(evaluation);
        // A plan is consumed only if it earned something, either the full set or a positive
        // cooldown reduction.
        return evaluation.OptionalConsumptionPlan is not null
               && (evaluation.FullOptionalReagentSet || evaluation.CooldownReductionPercent > 0.0)
               && inventory.TryCommit(evaluation.OptionalConsumptionPlan);
    }
}
