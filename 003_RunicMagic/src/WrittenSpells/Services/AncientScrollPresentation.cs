/*
 * Builds scroll effect language keys and picks tome definitions from the catalog. Selection keeps
 * enabled tomes of the requested tier, then defers to the runtime repeat guard when one is set, or
 * else does its own cumulative-weight draw with the caller's roll. Inscription lookup compares
 * whitespace-collapsed text against each enabled tome's serialized spell.
 */
using RunicMagic.Core;
using RunicMagic.Core.Configuration;
using RunicMagic.Discovery.Services;
using RunicMagic.Language.SpellSyntax;

namespace RunicMagic.WrittenSpells.Services;

public static class AncientScrollPresentation
{
    public static string GetEffectLanguageKey(string tomeId)
    {
        string normalized = NormalizeTomeId(tomeId);
        // For example, "pack:fire-1" becomes "scroll-effect-fire-1", while an id with disallowed
        // characters becomes "scroll-effect-unknown".
        return normalized.Length == 0 ? "scroll-effect-unknown" : $"scroll-effect-{normalized}";
    }

    public static bool TrySelectDefinition(
        MagicAssetCatalog catalog,
        int discoveryTier,
        double unitRoll,
        out TomeDefinition? selected)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArtifactLootScoring scoring = new(catalog);
        System.Collections.Generic.IEnumerable<TomeDefinition> eligible = catalog.Tomes.Where(item => item.Enabled && item.DiscoveryTier == discoveryTier);
        ArtifactLootRepeatGuard? repeatGuard = RunicMagicRuntime.ArtifactLootRepeats;
        if (repeatGuard is not null)
        {
            selected = repeatGuard.SelectWeighted(
                eligible,
                item => scoring.EvaluateTome(item).SelectionWeight,
                item => item.Id,
                "scroll",
                discoveryTier,
                unitRoll);
            return selected is not null;
        }

        TomeDefinition[] items = eligible.ToArray();
        if (items.Length == 0)
        {
            selected = null;
            return false;
        }

        double totalWeight = items.Sum(item => scoring.EvaluateTome(item).SelectionWeight);
        if (!double.IsFinite(totalWeight) || totalWeight <= 0d)
        {
            selected = null;
            return false;
        }

        // The roll is held just below 1 so target stays under totalWeight, and a NaN or infinite
        // roll counts as 0.
        double clamped = double.IsFinite(unitRoll) ? Math.Clamp(unitRoll, 0d, Math.BitDecrement(1d)) : 0d;
        double target = clamped * totalWeight;
        foreach (TomeDefinition item in items)
        {
            // For example, with weights 2 and 3 and a roll of 0.5, target is 2.5, then 0.5, then
            // -2.5, so the second tome is picked.
            target -= scoring.EvaluateTome(item).SelectionWeight;
            if (target < 0d)
            {
                selected = item;
                return true;
            }
        }

        // This is reached only if rounding leaves target non-negative after every subtraction.
        selected = items[^1];
        return true;
    }

    public static bool TryResolveDefinitionForInscription(
        MagicAssetCatalog catalog,
        SpellCodec spellCodec,
        string inscriptionText,
        out TomeDefinition? selected)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(spellCodec);

        string normalized = NormalizeInscription(inscriptionText);
        // The first enabled match in catalog order wins, compared ordinally.
        selected = catalog.Tomes.FirstOrDefault(tome =>
            tome.Enabled &&
            string.Equals(
                spellCodec.Serialize(DiscoveryContentSelector.CreateSpell(tome)),
                normalized,
                StringComparison.Ordinal));
        return selected is not null;
    }

    private static string NormalizeTomeId(string? tomeId)
    {
        string normalized = (tomeId ?? string.Empty).Trim();
        int separator = normalized.IndexOf(':');
        // Only the text after the first colon is kept, and only if something follows it, so "a:"
        // stays whole and then fails the character check.
        if (separator >= 0 && separator + 1 < normalized.Length)
            normalized = normalized[(separator + 1)..];

        return normalized.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_')
            ? normalized
            : string.Empty;
    }

    private static string NormalizeInscription(string? value)
    {
        // A null separator array splits on whitespace, so runs collapse to single spaces and the
        // ends are dropped.
        return string.Join(' ', (value ?? string.Empty).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
    }
}
