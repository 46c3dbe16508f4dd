/*
 * Computes the net temperature change a spell applies to its surroundings. Each effect's strength
 * descriptors are summed into a power value. Every fire descriptor in that effect then adds its
 * environmentTemperatureDeltaCelsius plus that power, and every cold descriptor subtracts the same
 * kind of sum; other descriptors are ignored.
 */
using RunicMagic.Magic.Model;
using RunicMagic.Casting.Configuration;
using RunicMagic.Core.Configuration;

namespace RunicMagic.Casting.Services;

internal static class EnvironmentalThermalResolver
{
    public static double ResolveNetTemperatureDeltaCelsius(
        Spell spell,
        CastSemanticRegistry registry)
    {
        double netDeltaCelsius = 0;
        foreach (var effect in spell.Effects)
        {
            var power = ResolvePower(effect.DescriptorIds, registry);
            foreach (var descriptorId in effect.DescriptorIds)
            {
                var descriptor = registry.GetRequired(descriptorId);
                if (descriptor.Handler == "descriptor.element.fire")
                {
                    // Power is added inside both branches, so it strengthens cold as well as fire:
                    // fire delta 20 with power 5 gives +25, cold delta 10 with power 5 gives -15,
                    // netting 10.
                    netDeltaCelsius += CastSemanticParameters.Get(
                        descriptor,
                        "environmentTemperatureDeltaCelsius")
                        + power;
                }
                else if (descriptor.Handler == "descriptor.element.cold")
                {
                    netDeltaCelsius -= CastSemanticParameters.Get(
                        descriptor,
                        "environmentTemperatureDeltaCelsius")
                        + power;
                }
            }
        }

        // A spell with no fire or cold descriptors returns 0.
        return netDeltaCelsius;
    }

    /// <summary>
    /// Only descriptors whose handler is a strength descriptor contribute their strengthModifier;
    /// an effect without any gives power 0.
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
