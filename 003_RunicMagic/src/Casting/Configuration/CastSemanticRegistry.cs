/*
 * Indexes casting component definitions by semantic id and answers three questions about a parsed
 * Spell: whether its subject, actions and descriptors form an allowed combination, the longest
 * post-cast lockout among its descriptors, and a summed strength score for cooldowns. The
 * constructor checks each enabled definition's id against the SemanticRegistry, so later lookups
 * use only the local dictionary. Lookups are ordinal. A missing id throws in the lockout and
 * strength methods but yields UnsupportedComponent in ValidateComponents.
 */
using RunicMagic.Core.Configuration;
using RunicMagic.Magic.Model;
using RunicMagic.Magic.Semantics;
using RunicMagic.Casting.Model;

namespace RunicMagic.Casting.Configuration;

public sealed class CastSemanticRegistry
{
    private readonly Dictionary<string, CastSemanticDefinition> definitions;

    public CastSemanticRegistry(CastingDefinitionSet casting, SemanticRegistry semantics)
    {
        ArgumentNullException.ThrowIfNull(casting);
        ArgumentNullException.ThrowIfNull(semantics);
        // ToDictionary throws on a repeated SemanticId. Disabled definitions are still indexed, so
        // lockout and strength lookups find them.
        definitions = casting.Components.ToDictionary(item => item.SemanticId, StringComparer.Ordinal);
        foreach (CastSemanticDefinition definition in casting.Components)
        {
            if (definition.Enabled)
                semantics.GetRequired(definition.SemanticId);
        }
    }

    public CastSemanticDefinition GetRequired(string semanticId)
        => definitions.TryGetValue(semanticId, out CastSemanticDefinition? definition)
            ? definition
            : throw new InvalidOperationException($"No RunicMagic casting definition exists for '{semanticId}'.");

    /// <summary>
    /// Takes the maximum, not the sum: descriptors with 500 and 1200 give 1200. Zero, negative and
    /// NaN values never beat the running value, so they add no lockout. The checked cast throws if
    /// a value exceeds int range.
    /// </summary>
    public int GetPostCastLockoutMilliseconds(Spell spell)
    {
        int lockout = 0;
        foreach (SpellEffect effect in spell.Effects)
        {
            foreach (string descriptorId in effect.DescriptorIds)
            {
                CastSemanticDefinition descriptor = GetRequired(descriptorId);
                if (descriptor.Parameters.TryGetValue("postCastLockoutMilliseconds", out double value) && value > lockout)
                    lockout = checked((int)value);
            }
        }

        return lockout;
    }
/// <summary>
/// Sums every positive finite strengthModifier on strength-handler descriptors, counting repeats
/// each time: 0.5 and 1.5 give 2.0. Other handlers, and zero, negative, NaN or infinite modifiers,
/// add nothing.
/// </summary>
public double GetCooldownStrengthScore(Spell spell)
{
    double score = 0;
    foreach (SpellEffect effect in spell.Effects)
    {
        foreach (string id in effect.DescriptorIds)
        {
            CastSemanticDefinition descriptor =
                GetRequired(id);

            if (CastHandlerIds.IsStrengthDescriptor(
                    descriptor.Handler) &&
                descriptor.Parameters.TryGetValue(
                    "strengthModifier",
                    out double modifier) &&
                double.IsFinite(modifier) &&
                modifier > 0)
            {
                score += modifier;
            }
        }
    }

    return score;
}

    /// <summary>
    /// Returns the first failure found. The order of checks decides which status a spell with
    /// several problems gets.
    /// </summary>
    public CastAttemptStatus ValidateComponents(Spell spell)
    {
        if (!definitions.TryGetValue(spell.SubjectId, out CastSemanticDefinition? subject) || !subject.Enabled)
            return CastAttemptStatus.UnsupportedComponent;

        // Action ids with no definition are dropped here. They are reported as
        // UnsupportedComponent only later in the loop, so a cleanse/dispel or world-item clash
        // among known actions is reported first.
        string[] handlers = [.. spell.Effects.Select(effect => definitions.TryGetValue(effect.ActionId, out CastSemanticDefinition? action) ? action.Handler : string.Empty).Where(handler => handler.Length > 0)];
        bool cleanse = handlers.Contains("action.cleanse", StringComparer.Ordinal);
        bool dispel = handlers.Contains("action.dispel", StringComparer.Ordinal);
        if (cleanse && dispel)
            return CastAttemptStatus.IncompatibleComponent;

        // A world-item action cannot share a spell with any other kind of action.
        bool hasWorldItemAction = handlers.Any(CastHandlerIds.IsWorldItemAction);
        bool hasGeneralEffect = handlers.Any(static handler => !CastHandlerIds.IsWorldItemAction(handler));
        if (hasWorldItemAction && hasGeneralEffect)
            return CastAttemptStatus.IncompatibleComponent;

        // These five counters span the whole spell, so for example two effects that each carry an
        // area radius are rejected. Element, alignment and color counters reset for each effect.
        int areaDescriptorCount = 0;
        int projectileRangeCount = 0;
        int solarCount = 0;
        int lunarCount = 0;
        int overwhelmingCount = 0;
        bool hasSolarDescriptor = false;
        bool hasLunarDescriptor = false;
        foreach (SpellEffect effect in spell.Effects)
        {
            if (!definitions.TryGetValue(effect.ActionId, out CastSemanticDefinition? action) || !action.Enabled)
                return CastAttemptStatus.UnsupportedComponent;
            // An empty allowed list means no restriction, here and in the checks below.
            if (action.AllowedSubjectIds.Count > 0 && !action.AllowedSubjectIds.Contains(spell.SubjectId, StringComparer.Ordinal))
                return CastAttemptStatus.IncompatibleComponent;

            if (subject.AllowedActionIds.Count > 0 && !subject.AllowedActionIds.Contains(effect.ActionId, StringComparer.Ordinal))
                return CastAttemptStatus.IncompatibleComponent;

            int elementCount = 0;
            int alignmentCount = 0;
            int colorCount = 0;
            foreach (string descriptorId in effect.DescriptorIds)
            {
                if (!definitions.TryGetValue(descriptorId, out CastSemanticDefinition? descriptor) || !descriptor.Enabled)
                    return CastAttemptStatus.UnsupportedComponent;

                if (descriptor.AllowedActionIds.Count > 0 && !descriptor.AllowedActionIds.Contains(effect.ActionId, StringComparer.Ordinal))
                    return CastAttemptStatus.IncompatibleComponent;

                if (descriptor.AllowedSubjectIds.Count > 0 && !descriptor.AllowedSubjectIds.Contains(spell.SubjectId, StringComparer.Ordinal))
                    return CastAttemptStatus.IncompatibleComponent;

                if (descriptor.Handler == "descriptor.area_radius" && ++areaDescriptorCount > 1)
                    return CastAttemptStatus.IncompatibleComponent;

                // Up to two projectile-range descriptors are allowed in the spell; the third is
                // rejected.
                if (descriptor.Handler == "descriptor.projectile_range" && ++projectileRangeCount > 2)
                    return CastAttemptStatus.IncompatibleComponent;

                if ((descriptor.Handler == "descriptor.strength.solar" && ++solarCount > 1) ||
                    (descriptor.Handler == "descriptor.strength.lunar" && ++lunarCount > 1) ||
                    (descriptor.Handler == "descriptor.strength.overwhelming" && ++overwhelmingCount > 1))
                {
                    return CastAttemptStatus.IncompatibleComponent;
                }

                if (CastHandlerIds.IsElementDescriptor(descriptor.Handler) && ++elementCount > 1)
                    return CastAttemptStatus.IncompatibleComponent;

                if (descriptor.Handler is "descriptor.color.static" or "descriptor.color.rainbow" or "descriptor.color.animated")
                    colorCount++;

                // At most one solar or lunar descriptor is allowed per effect. The flags carry
                // across effects so the final check rejects solar in one effect and lunar in
                // another.
                if (descriptor.Handler is "descriptor.strength.solar" or "descriptor.strength.lunar")
                {
                    if (++alignmentCount > 1)
                        return CastAttemptStatus.IncompatibleComponent;

                    hasSolarDescriptor |= descriptor.Handler == "descriptor.strength.solar";
                    hasLunarDescriptor |= descriptor.Handler == "descriptor.strength.lunar";
                }
            }

            // Dye actions need at least one color descriptor in the same effect.
            if (action.Handler is "action.dye_item" or "action.dye_entity" && colorCount == 0)
                return CastAttemptStatus.IncompatibleComponent;
        }

        return hasSolarDescriptor && hasLunarDescriptor
            ? CastAttemptStatus.IncompatibleComponent
            : CastAttemptStatus.Success;
    }
}
