using RunicMagic.Casting.Presentation;
using RunicMagic.Language.Model;

namespace RunicMagic.WrittenSpells.Services;

/// <summary>
/// Versionable projection rules for readable parchment. Binding and legacy materialization share this
/// logic so changing the visible shape never changes cast eligibility or stored recorded-source truth.
/// </summary>
public static class WrittenSpellPresentation
{
    private const int MaximumFullTokenCount = 10;
    private const int SampleSegmentLength = 3;

    /// <summary>
    /// Summarizes valid core semantics without exposing descriptors, modifiers, targets, budgets, or side effects.
    /// </summary>
    public static string BuildCoreRuneSummary(string inscriptionText, WorldLexicon lexicon)
    {
        ArgumentNullException.ThrowIfNull(lexicon);
        // Only tokens the lexicon knows and whose semantic is visible are kept, so unknown words
        // and hidden descriptors never show.
        string[] coreTokens = (inscriptionText ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Where(token => lexicon.TryGetSemantic(token, out string? semanticId) &&
                IsVisibleCoreSemantic(semanticId))
            .ToArray();
        if (coreTokens.Length <= MaximumFullTokenCount)
        {
            return string.Join(' ', coreTokens);
        }

        // Above ten tokens, three are shown from the start, middle and end. With 20 tokens: middle
        // starts at max(3, 17/2=8)=8 and is capped at 20-6=14, so tokens 0-2, 8-10 and 17-19.
        int middleStart = Math.Max(SampleSegmentLength, (coreTokens.Length - SampleSegmentLength) / 2);
        int latestStart = coreTokens.Length - SampleSegmentLength * 2;
        middleStart = Math.Min(middleStart, latestStart);
        string beginning = string.Join(' ', coreTokens.Take(SampleSegmentLength));
        string middle = string.Join(' ', coreTokens.Skip(middleStart).Take(SampleSegmentLength));
        string end = string.Join(' ', coreTokens.TakeLast(SampleSegmentLength));
        return $"{beginning} … {middle} … {end}";
    }

    /// <summary>
    /// Resolves the color of the deterministic core motif; descriptors never alter the inventory tint.
    /// </summary>
    public static int ResolveDisplayRgb(string inscriptionText, WorldLexicon lexicon)
    {
        ArgumentNullException.ThrowIfNull(lexicon);
        // Colour uses every known semantic, hidden descriptors included; an element colour wins,
        // otherwise the action colour is used.
        string[] coreTokens = (inscriptionText ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(token => lexicon.TryGetSemantic(token, out string? semanticId) ? semanticId : string.Empty)
            .Where(semanticId => semanticId.Length > 0)
            .ToArray();
        if (SpellVisualPalette.TryResolveElementRgb(coreTokens, out int elementRgb))
        {
            return elementRgb;
        }

        return SpellVisualPalette.ResolveActionRgb(coreTokens);
    }

    /// <summary>
    /// Projection policy for semantic IDs already admitted by the validated discovered lexicon.
    /// </summary>
    public static bool IsVisibleCoreSemantic(string semanticId)
    {
        if (string.IsNullOrWhiteSpace(semanticId))
        {
            return false;
        }

        if (semanticId.StartsWith("action:", StringComparison.Ordinal) ||
            semanticId.StartsWith("subject:", StringComparison.Ordinal))
        {
            return true;
        }

        // Power, damage tier, projectile range and drain descriptors are hidden, so the summary
        // does not reveal strength or side effects.
        return semanticId.StartsWith("descriptor:", StringComparison.Ordinal) &&
            !semanticId.StartsWith("descriptor:power.", StringComparison.Ordinal) &&
            !semanticId.StartsWith("descriptor:damage_tier.", StringComparison.Ordinal) &&
            !semanticId.StartsWith("descriptor:projectile_range.", StringComparison.Ordinal) &&
            !string.Equals(semanticId, "descriptor:drain", StringComparison.Ordinal);
    }
}
