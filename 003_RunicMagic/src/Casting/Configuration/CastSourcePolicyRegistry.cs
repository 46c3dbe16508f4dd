/*
 * Holds the global cast policy plus per-source policies keyed by parsed source kind, and applies a
 * source's limits to a spell: a cost cap, per-effect and per-spell caps on the strong and blood
 * power descriptors, and a cooldown formula scaled by the source's multiplier. Construction throws
 * on an unknown or repeated source code. A source counts as usable only when its policy exists and
 * is enabled. TryGetEnabled supplies the policy that the validation and cooldown methods take.
 */
using RunicMagic.Core.Configuration;
using RunicMagic.Casting.Model;
using RunicMagic.Magic.Model;

namespace RunicMagic.Casting.Configuration;

public sealed class CastSourcePolicyRegistry
{
    private readonly Dictionary<CastSourceProfileKind, CastSourcePolicyDefinition> sources;

    public CastSourcePolicyRegistry(CastPolicyDefinition policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        GlobalPolicy = policy;
        sources = [];
        foreach (CastSourcePolicyDefinition source in policy.Sources)
        {
            if (!CastSourceProfiles.TryParsePolicyCode(source.Source, out CastSourceProfileKind sourceKind))
            {
                throw new InvalidOperationException(
                    $"Unknown RunicMagic cast source policy '{source.Source}'.");
            }

            // Duplicates are detected by parsed kind, so two different codes that parse to the
            // same kind are also rejected.
            if (!sources.TryAdd(sourceKind, source))
            {
                throw new InvalidOperationException(
                    $"Duplicate RunicMagic cast source policy '{source.Source}'.");
            }
        }
    }

    public CastPolicyDefinition GlobalPolicy { get; }

    /// <summary>
    /// A source with no policy and a disabled one both return false with a null policy.
    /// </summary>
    public bool TryGetEnabled(
        CastSourceProfileKind sourceKind,
        out CastSourcePolicyDefinition? sourcePolicy)
    {
        if (sources.TryGetValue(
                sourceKind,
                out CastSourcePolicyDefinition? definition)
            && definition.Enabled)
        {
            sourcePolicy = definition;
            return true;
        }

        sourcePolicy = null;
        return false;
    }

    public CastAttemptStatus ValidateSpell(
        Spell spell,
        double spellCost,
        CastSourcePolicyDefinition sourcePolicy)
    {
        ArgumentNullException.ThrowIfNull(spell);
        ArgumentNullException.ThrowIfNull(sourcePolicy);

        // A maximum of zero or less means no cap, here and for each descriptor limit below.
        if (sourcePolicy.MaximumSpellCost > 0 &&
            spellCost > sourcePolicy.MaximumSpellCost)
        {
            return CastAttemptStatus.PowerLimitExceeded;
        }

        int spellStrongCount = 0;
        int spellBloodCount = 0;
        foreach (SpellEffect effect in spell.Effects)
        {
            // Counts exact ordinal matches, so an effect listing the strong descriptor twice
            // counts 2 toward both the effect and the spell limit.
            int strongCount = effect.DescriptorIds.Count(
                static id => string.Equals(
                    id,
                    "descriptor:power.strong",
                    StringComparison.Ordinal));

            int bloodCount = effect.DescriptorIds.Count(
                static id => string.Equals(
                    id,
                    "descriptor:power.blood",
                    StringComparison.Ordinal));

            spellStrongCount += strongCount;
            spellBloodCount += bloodCount;

            if (sourcePolicy.MaximumStrongDescriptorsPerEffect > 0 &&
                strongCount > sourcePolicy.MaximumStrongDescriptorsPerEffect)
            {
                return CastAttemptStatus.PowerLimitExceeded;
            }

            if (sourcePolicy.MaximumBloodDescriptorsPerEffect > 0 &&
                bloodCount > sourcePolicy.MaximumBloodDescriptorsPerEffect)
            {
                return CastAttemptStatus.PowerLimitExceeded;
            }
        }

        if (sourcePolicy.MaximumStrongDescriptorsPerSpell > 0 &&
            spellStrongCount > sourcePolicy.MaximumStrongDescriptorsPerSpell)
        {
            return CastAttemptStatus.PowerLimitExceeded;
        }

        if (sourcePolicy.MaximumBloodDescriptorsPerSpell > 0 &&
            spellBloodCount > sourcePolicy.MaximumBloodDescriptorsPerSpell)
        {
            return CastAttemptStatus.PowerLimitExceeded;
        }

        return CastAttemptStatus.Success;
    }

    public int ToCooldownMilliseconds(
        double spellCost,
        double strengthScore,
        CastSourcePolicyDefinition sourcePolicy)
    {
        // A multiplier of zero or less turns cooldowns off for the source and skips the formula.
        if (sourcePolicy.CooldownMultiplier <= 0)
            return 0;

        // Example: base 1000, 100 per cost with cost 2.5, and 200 per strength with score 1.5 give
        // 1000 + 250 + 300 = 1550. A negative strength score counts as 0.
        double rawCooldown =
            GlobalPolicy.BaseCooldownMilliseconds
            + (spellCost * GlobalPolicy.CooldownMillisecondsPerCost)
            + (Math.Max(0, strengthScore) *
               GlobalPolicy.CooldownMillisecondsPerStrength);

        // Rounds up, clamps to the global range, applies the multiplier, then rounds up again:
        // 1550 clamped to [500, 10000] times 1.5 gives 2325. Math.Clamp throws if the minimum
        // exceeds the maximum, and the checked cast throws beyond int range.
        return checked((int)Math.Ceiling(
            Math.Clamp(
                Math.Ceiling(rawCooldown),
                GlobalPolicy.MinimumCooldownMilliseconds,
                GlobalPolicy.MaximumCooldownMilliseconds)
            * sourcePolicy.CooldownMultiplier));
    }
}
