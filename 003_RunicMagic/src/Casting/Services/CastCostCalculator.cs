/*
 * Computes a spell's cost from the cost definitions of its subject, each effect's action and each
 * effect's descriptors, all looked up in CastSemanticRegistry. Each definition feeds one of three
 * accumulators by cost type, and the result is the additive sum times the product, plus the
 * post-additive sum.
 */
using RunicMagic.Casting.Configuration;
using RunicMagic.Magic.Model;

namespace RunicMagic.Casting.Services;

public sealed class CastCostCalculator
{
    private readonly CastSemanticRegistry registry;

    public CastCostCalculator(CastSemanticRegistry registry)
    {
        this.registry = registry;
    }

    public double Calculate(Spell spell)
    {
        double additive = 0;
        double multiplier = 1;
        double postAdditive = 0;
        Apply(registry.GetRequired(spell.SubjectId), ref additive, ref multiplier, ref postAdditive);
        foreach (var effect in spell.Effects)
        {
            Apply(registry.GetRequired(effect.ActionId), ref additive, ref multiplier, ref postAdditive);
            foreach (var descriptorId in effect.DescriptorIds)
                Apply(registry.GetRequired(descriptorId), ref additive, ref multiplier, ref postAdditive);
        }
        // Example: subject additive 2, action additive 3, a descriptor multiplicative 1.5 and a
        // descriptor post_additive 1 give (2+3)*1.5+1 = 8.5; the order of the terms does not
        // matter.
        var total = additive * multiplier + postAdditive;
        // NaN, infinity or a negative total, for example from a negative multiplier, throws
        // instead of returning a cost.
        if (!double.IsFinite(total) || total < 0)
            throw new InvalidOperationException("RunicMagic calculated an invalid spell cost.");
        return total;
    }

    private static void Apply(Core.Configuration.CastSemanticDefinition definition, ref double additive, ref double multiplier, ref double postAdditive)
    {
        switch (definition.CostType)
        {
            case "additive": additive += definition.Cost; break;
            case "multiplicative": multiplier *= definition.Cost; break;
            case "post_additive": postAdditive += definition.Cost; break;
            // Cost type strings must match exactly, so any other spelling or letter case throws.
            default: throw new InvalidOperationException($"Unknown RunicMagic cost type '{definition.CostType}'.");
        }
    }
}
