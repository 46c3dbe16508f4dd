/*
 * Holds the decisions from cast validation: the attempt result, the spell, its targets, cost,
 * spell keys and cooldown timings. Rejected builds a failed result whose targets share the same
 * status, and whose cost, keys and timings are zero or null.
 */
using System.Runtime.CompilerServices;
using RunicMagic.Inscription.Model;
using RunicMagic.Magic.Model;

namespace RunicMagic.Casting.Model;

/// <summary>
/// Carries the immutable decisions that remain stable after ordered validation succeeds.
/// </summary>
public sealed record CastValidationResult(
    CastAttemptResult Result,
    Spell? Spell,
    CastTargetResolution Targets,
    double SpellCost,
    string? ExactSpellKey,
    string? SpellFamilyKey,
    int SpellCooldownMilliseconds,
    int GlobalLockoutMilliseconds,
    CastRequirementEvaluation? RequirementEvaluation = null,
    int PreparedSpellCooldownMilliseconds = 0)
{
    /// <summary>
    /// Both checks matter. A successful result with no spell still counts as failure.
    /// </summary>
    public bool Success => Result.Success && Spell is not null;

    public static CastValidationResult Rejected(CastAttemptResult result)
    {
        // The requirement evaluation and prepared cooldown keep their defaults, null and 0.
        return new CastValidationResult(
            result,
            null,
            CastTargetResolution.Rejected(result.Status),
            0,
            null,
            null,
            0,
            0);
    }
}
