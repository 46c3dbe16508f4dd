/*
 * Builds string keys that identify spells for cooldown tracking. The exact key joins the subject
 * id with each effect, in effect order, written as its action id and sorted descriptor ids. The
 * family key omits descriptors that only vary power, range, radius, damage tier, drain or colour,
 * and it also sorts the effect keys. Spells that differ only in those descriptors or in effect
 * order therefore share a family key.
 */
using System.Text;
using RunicMagic.Casting.Configuration;
using RunicMagic.Core.Configuration;
using RunicMagic.Magic.Model;

namespace RunicMagic.Casting.Services;

public static class SpellCooldownIdentity
{
    public static string CreateExact(Spell spell)
    {
        ArgumentNullException.ThrowIfNull(spell);
        var key = new StringBuilder();
        // Example: subject S with one effect of action a and descriptors d2, d1 gives S|a[d1,d2].
        key.Append(spell.SubjectId);
        foreach (var effect in spell.Effects)
        {
            key.Append('|');
            AppendEffect(key, effect, includeVariantDescriptors: true);
        }
        return key.ToString();
    }

    public static string CreateFamily(Spell spell, CastSemanticRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(spell);
        ArgumentNullException.ThrowIfNull(registry);
        // Sorting the effect keys ordinally makes the family key independent of the order of
        // spell.Effects.
        var effects = spell.Effects
            .Select(effect => CreateFamilyEffectKey(effect, registry))
            .OrderBy(key => key, StringComparer.Ordinal)
            .ToArray();
        var key = new StringBuilder();
        key.Append(spell.SubjectId);
        foreach (var effect in effects)
        {
            key.Append('|').Append(effect);
        }
        return key.ToString();
    }

    /// <summary>
    /// Example: action a with descriptors descriptor:power.x and d2 yields a[d2].
    /// </summary>
    private static string CreateFamilyEffectKey(
        SpellEffect effect,
        CastSemanticRegistry registry)
    {
        var key = new StringBuilder();
        AppendEffect(key, effect, includeVariantDescriptors: false, registry);
        return key.ToString();
    }

    /// <summary>
    /// Writes the action id, then the descriptor ids in ordinal order inside brackets, separated by
    /// commas. When includeVariantDescriptors is true the filter short-circuits and the registry is
    /// never read, so the exact key works without one.
    /// </summary>
    private static void AppendEffect(
        StringBuilder output,
        SpellEffect effect,
        bool includeVariantDescriptors,
        CastSemanticRegistry? registry = null)
    {
        output.Append(effect.ActionId);
        output.Append('[');
        var first = true;
        foreach (var id in effect.DescriptorIds
            .Where(id => includeVariantDescriptors
                || !IsFamilyVariantDescriptor(id, registry!))
            .OrderBy(id => id, StringComparer.Ordinal))
        {
            if (!first)
            {
                output.Append(',');
            }
            output.Append(id);
            first = false;
        }
        output.Append(']');
    }
    
    private static bool IsFamilyVariantDescriptor(
        string descriptorId,
        CastSemanticRegistry registry)
    {
        // Variant descriptors are matched by id prefix first, so these ids skip the registry
        // lookup; any other id has its handler looked up in the registry.
        if (descriptorId.StartsWith("descriptor:power.", StringComparison.Ordinal)
            || descriptorId.StartsWith("descriptor:projectile_range.", StringComparison.Ordinal)
            || descriptorId.StartsWith("descriptor:area_radius.", StringComparison.Ordinal)
            || descriptorId.StartsWith("descriptor:damage_tier.", StringComparison.Ordinal)
            || string.Equals(descriptorId, "descriptor:drain", StringComparison.Ordinal))
        {
            return true;
        }
        // Colour descriptors are recognised by their handler rather than by their id.
        var descriptor = registry.GetRequired(descriptorId);
        return descriptor.Handler is
            "descriptor.color.static" or
            "descriptor.color.rainbow" or
            "descriptor.color.animated";
    }
}
