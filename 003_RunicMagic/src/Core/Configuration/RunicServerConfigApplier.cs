/*
 * Overlays a validated server config onto casting and artifact loot definitions that are already
 * loaded, changing those objects in place. Casting receives cooldown bounds, per-source cooldown
 * scaling, verbal casting exhaustion settings and element parameters for specific components. Loot
 * receives weight multipliers and clamped supplemental chances. Because values are multiplied into
 * the existing objects, applying twice to the same sets compounds every multiplier.
 */
using System;
using System.Linq;

namespace RunicMagic.Core.Configuration
{
    public static class RunicServerConfigApplier
    {
        public static void Apply(
            RunicServerConfig config,
            CastingDefinitionSet casting,
            ArtifactLootDefinitionSet artifactLoot)
        {
            // Validation runs first, so an invalid config throws before any definition is changed.
            RunicServerConfigValidator.Validate(config);
            ApplyCasting(config, casting);
            ApplyLoot(config, artifactLoot);
        }

        private static void ApplyCasting(RunicServerConfig config, CastingDefinitionSet casting)
        {
            var policy = casting.Policy;
            policy.MinimumCooldownMilliseconds = SecondsToMilliseconds(
                config.Casting.MinimumCooldownSeconds);
            policy.MaximumCooldownMilliseconds = SecondsToMilliseconds(
                config.Casting.MaximumCooldownSeconds);
            policy.MaximumActiveSpellVariantsPerFamily =
                config.Casting.MaximumActiveVariantsPerFamily;

            foreach (var source in policy.Sources)
            {
                // Scales each source's own multiplier; a scale of 0.5 turns a multiplier of 2 into
                // 1.
                source.CooldownMultiplier *= config.Casting.CooldownScale;
            }

            var verbal = policy.Sources.FirstOrDefault(static source =>
                string.Equals(source.Source, "verbal", StringComparison.Ordinal));
            if (verbal is not null)
            {
                verbal.SaturationFractionPerCast =
                    config.VerbalCasting.SaturationCostFraction;
                verbal.ExhaustionRecoverySecondsPerStack =
                    config.VerbalCasting.ExhaustionRecoveryOnlineSecondsPerStack;
                verbal.ExhaustionMaximumStacks =
                    config.VerbalCasting.MaximumExhaustionStacks;
                // The hunger multiplier list is resized to exactly the maximum stack count:
                // cleared at zero, truncated when longer and extended when shorter.
                if (verbal.ExhaustionMaximumStacks == 0)
                {
                    verbal.ExhaustionHungerDamageMultipliers.Clear();
                }
                else if (verbal.ExhaustionHungerDamageMultipliers.Count >
                    verbal.ExhaustionMaximumStacks)
                {
                    verbal.ExhaustionHungerDamageMultipliers = verbal.ExhaustionHungerDamageMultipliers
                        .Take(verbal.ExhaustionMaximumStacks)
                        .ToList();
                }
                else
                {
                    // The list is extended from its last entry in steps of 1, never below 1, so
                    // [1.0, 1.5] with four stacks becomes [1.0, 1.5, 2.5, 3.5] and an empty list
                    // with three stacks becomes [2, 3, 4].
                    var multiplier = verbal.ExhaustionHungerDamageMultipliers.LastOrDefault(1d);
                    while (verbal.ExhaustionHungerDamageMultipliers.Count <
                        verbal.ExhaustionMaximumStacks)
                    {
                        multiplier = Math.Max(1d, multiplier + 1d);
                        verbal.ExhaustionHungerDamageMultipliers.Add(multiplier);
                    }
                }
            }

            // Components are found by semantic id, and any that is absent is skipped without
            // error.
            var fire = casting.Components.FirstOrDefault(static item =>
                string.Equals(item.SemanticId, "descriptor:element.fire",
                    StringComparison.Ordinal));
            var cold = casting.Components.FirstOrDefault(static item =>
                string.Equals(item.SemanticId, "descriptor:element.cold",
                    StringComparison.Ordinal));
            var overwhelming = casting.Components.FirstOrDefault(static item =>
                string.Equals(item.SemanticId, "descriptor:power.overwhelming",
                    StringComparison.Ordinal));
            if (fire is not null)
            {
                // Fire and cold receive the same base temperature delta, written into each
                // component's parameter dictionary.
                fire.Parameters["environmentTemperatureDeltaCelsius"] =
                    config.Environment.BaseElementTemperatureDeltaC;
                fire.Parameters["objectIgnitionPowerThreshold"] =
                    config.Environment.HighPowerObjectIgnitionThreshold;
                fire.Parameters["wildfirePowerThresholdExclusive"] =
                    config.Environment.WildfirePowerThresholdExclusive;
            }
            if (cold is not null)
            {
                cold.Parameters["environmentTemperatureDeltaCelsius"] =
                    config.Environment.BaseElementTemperatureDeltaC;
            }
            if (overwhelming is not null)
            {
                overwhelming.Parameters["postCastLockoutMilliseconds"] =
                    SecondsToMilliseconds(config.Casting.OverwhelmingSharedLockSeconds);
            }
        }

        private static void ApplyLoot(
            RunicServerConfig config,
            ArtifactLootDefinitionSet artifactLoot)
        {
            foreach (var tier in artifactLoot.Tiers)
            {
                tier.TomeWeight *= config.Loot.TomeWeightMultiplier;
                tier.FragmentWeight *= config.Loot.FragmentWeightMultiplier;
                tier.ScrollWeight *= config.Loot.ScrollWeightMultiplier;

                foreach (var contentWeight in tier.ContentTierWeights)
                {
                    // Content tiers are 1-based while the multiplier list is 0-based, and a tier
                    // with no matching entry keeps its weight.
                    var index = contentWeight.ContentTier - 1;
                    if (index >= 0 &&
                        index < config.Loot.ContentTierWeightMultipliers.Count)
                    {
                        contentWeight.Weight *=
                            config.Loot.ContentTierWeightMultipliers[index];
                    }
                }

                foreach (var supplemental in tier.SupplementalLoot)
                {
                    // Chances are clamped to [0, 1], so 0.6 with a multiplier of 2 becomes 1.
                    supplemental.Chance = Math.Clamp(
                        supplemental.Chance * config.Loot.SupplementalLootChanceMultiplier,
                        0d,
                        1d);
                }
            }
        }

        /// <summary>
        /// Rounds half away from zero, so 1.2345 s gives 1235 ms, and the checked cast throws
        /// OverflowException when the result is outside the int range.
        /// </summary>
        private static int SecondsToMilliseconds(double seconds) =>
            checked((int)Math.Round(seconds * 1000d, MidpointRounding.AwayFromZero));
    }
}
