/*
 * Decides whether a spell's fire can ignite objects or start a wildfire. For each effect, it sums
 * the strength modifiers of that effect's strength descriptors. Then, for each fire descriptor in
 * the effect, it keeps the largest such sum seen so far and reads the two ignition thresholds from
 * that descriptor's parameters. The returned profile compares that largest sum against the
 * thresholds.
 */
using RunicMagic.Magic.Model;
using RunicMagic.Casting.Configuration;
using RunicMagic.Core.Configuration;

namespace RunicMagic.Casting.Services;

internal static class EnvironmentalFireIgnitionResolver
{
    public static EnvironmentalFireIgnitionProfile Resolve(Spell spell, CastSemanticRegistry registry)
    {
        // Starts at negative infinity so the first fire effect's strength always wins the
        // Math.Max; it is only read after a fire descriptor has been found.
        double maximumStrengthModifier = double.NegativeInfinity;
        double objectThreshold = 0;
        double wildfireThreshold = 0;
        var hasFireDescriptor = false;
        foreach (var effect in spell.Effects)
        {
            var strengthModifier = ResolvePower(effect.DescriptorIds, registry);
            foreach (var descriptorId in effect.DescriptorIds)
            {
                var descriptor = registry.GetRequired(descriptorId);
                if (descriptor.Handler != "descriptor.element.fire")
                {
                    continue;
                }

                hasFireDescriptor = true;
                maximumStrengthModifier = Math.Max(maximumStrengthModifier, strengthModifier);
                // When several fire descriptors occur, both thresholds come from the last one
                // visited.
                objectThreshold = CastSemanticParameters.Get(descriptor, "objectIgnitionPowerThreshold");
                wildfireThreshold = CastSemanticParameters.Get(descriptor, "wildfirePowerThresholdExclusive");
            }
        }

        if (!hasFireDescriptor)
        {
            return EnvironmentalFireIgnitionProfile.None;
        }
        // Object ignition compares inclusively and wildfire exclusively: with strength 3, an
        // object threshold of 3 and a wildfire threshold of 3, objects ignite but no wildfire
        // starts.
        return new EnvironmentalFireIgnitionProfile(
            maximumStrengthModifier,
            maximumStrengthModifier >= objectThreshold,
            maximumStrengthModifier > wildfireThreshold);
    }

    /// <summary>
    /// Sums the strengthModifier parameter over every descriptor whose handler counts as a strength
    /// descriptor; an effect with none yields 0.
    /// </summary>
    private static double ResolvePower(
        IEnumerable<string> descriptorIds,
        CastSemanticRegistry registry)
    {
        double power = 0;
        foreach (var descriptorId in descriptorIds)
        {
            var descriptor = registry.GetRequired(descriptorId);
            if (!CastHandlerIds.IsStrengthDescriptor(descriptor.Handler))
            {
                continue;
            }

            power += CastSemanticParameters.Get(
                descriptor,
                "strengthModifier");
        }

        return power;
    }
}
