/*
 * Scores tomes and fragments for artifact loot selection, names the string ids that cast handlers
 * are matched against, and holds the loaded catalog of magic definitions. ArtifactLootScoring
 * builds one ordinal id lookup over the catalog's subjects, actions, descriptors and operators (or
 * over a given component list). EvaluateTome walks a tome's semantic occurrences in order, sums
 * tier points and exceptional bonuses, then turns the score into a tier and a selection weight.
 * CastHandlerIds is constants plus membership and prefix checks. MagicAssetCatalog defaults each
 * list to empty, so an unset section reads as an empty collection.
 */
namespace RunicMagic.Core.Configuration;

/// <summary>
/// Result of EvaluateTome, where Tier is the higher of the top component tier and the score band.
/// </summary>
public readonly record struct TomeLootEvaluation(
    int Score,
    int Tier,
    bool ContainsExceptional,
    double SelectionWeight);

public sealed class ArtifactLootScoring
{
    /// <summary>
    /// Must hold exactly four RuneTierPoints entries, or every tome evaluation throws.
    /// </summary>
    private readonly ArtifactLootScoringDefinition config;
    /// <summary>
    /// Built with ToDictionary, so a duplicate id throws at construction, including one id repeated
    /// across subjects, actions, descriptors and operators; ids are matched case-sensitively.
    /// </summary>
    private readonly IReadOnlyDictionary<string, SemanticComponentDefinition> semantics;

    public ArtifactLootScoring(MagicAssetCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        // A missing Scoring section fails here at construction rather than on the first
        // evaluation.
        config = catalog.ArtifactLoot.Scoring
            ?? throw new InvalidOperationException("RunicMagic artifact loot scoring configuration is unavailable.");
        semantics = catalog.Subjects
            .Concat(catalog.Actions)
            .Concat(catalog.Descriptors)
            .Concat(catalog.Operators)
            .ToDictionary(item => item.Id, StringComparer.Ordinal);
    }

    public ArtifactLootScoring(
        ArtifactLootScoringDefinition config,
        IEnumerable<SemanticComponentDefinition> semanticComponents)
    {
        this.config = config ?? throw new ArgumentNullException(nameof(config));
        ArgumentNullException.ThrowIfNull(semanticComponents);
        semantics = semanticComponents.ToDictionary(item => item.Id, StringComparer.Ordinal);
    }

    public TomeLootEvaluation EvaluateTome(TomeDefinition tome)
    {
        ArgumentNullException.ThrowIfNull(tome);
        var score = 0;
        // Starts at 1 so the tier is never below the lowest band.
        var tier = 1;
        var containsExceptional = false;
        // Each occurrence is scored separately, so a descriptor repeated across effects counts
        // every time, and "other:and" must be in the lookup for tomes with two or more effects.
        foreach (var occurrence in EnumerateTomeSemanticOccurrences(tome))
        {
            if (!semantics.TryGetValue(occurrence, out var semantic))
            {
                throw new InvalidOperationException(
                    $"RunicMagic cannot score Tome '{tome.Id}' because semantic '{occurrence}' is unavailable.");
            }

            var componentTier = semantic.DiscoveryTier;
            // Component tiers 1 to 4 map to RuneTierPoints indexes 0 to 3.
            if (componentTier is < 1 or > 4 || config.RuneTierPoints.Count != 4)
            {
                throw new InvalidOperationException(
                    $"RunicMagic cannot score Tome '{tome.Id}' because its tier configuration is invalid.");
            }

            // Points are rounded away from zero per occurrence and checked throws
            // OverflowException instead of wrapping; with points {1, 2.5, 4, 6}, a tier-1 subject
            // plus a tier-2 action scores 1 + 3 = 4.
            score += checked((int)Math.Round(
                config.RuneTierPoints[componentTier - 1],
                MidpointRounding.AwayFromZero));
            tier = Math.Max(tier, componentTier);
            if (semantic.Exceptional)
            {
                containsExceptional = true;
                score += checked((int)Math.Round(
                    config.ExceptionalScoreBonus,
                    MidpointRounding.AwayFromZero));
            }
        }

        // Band maxima are inclusive; with maxima 5, 10 and 15, score 5 gives band 1, 11 gives 3
        // and 16 gives 4.
        var scoreTier = score <= config.Tier1MaximumScore
            ? 1
            : score <= config.Tier2MaximumScore
                ? 2
                : score <= config.Tier3MaximumScore
                    ? 3
                    : 4;
        // A single high-tier component lifts the whole tome even when the total score is low.
        var effectiveTier = Math.Max(tier, scoreTier);
        // The factor is raised to the score, so below 1 it makes high-scoring tomes rarer; 0.9
        // with score 4 gives about 0.656, and score 0 gives 1.
        var complexityWeight = Math.Pow(config.ComplexityWeightPerPoint, score);
        var exceptionalMultiplier = containsExceptional
            ? config.ExceptionalWeightMultiplier
            : 1;
        // For example, weight 10 with complexity 0.656 and no exceptional component gives about
        // 6.56.
        var selectionWeight = tome.Weight * complexityWeight * exceptionalMultiplier;

        return new TomeLootEvaluation(
            score,
            effectiveTier,
            containsExceptional,
            selectionWeight);
    }

    public double GetFragmentSelectionWeight(FragmentDefinition fragment)
    {
        ArgumentNullException.ThrowIfNull(fragment);
        if (!semantics.TryGetValue(fragment.SemanticId, out var semantic))
        {
            throw new InvalidOperationException(
                $"RunicMagic cannot score Fragment '{fragment.Id}' because semantic '{fragment.SemanticId}' is unavailable.");
        }

        // Fragment weight ignores tier and score; only the exceptional multiplier applies.
        return fragment.Weight *
               (semantic.Exceptional ? config.ExceptionalWeightMultiplier : 1);
    }

    /// <summary>
    /// Yields the subject id, then for each effect its action id followed by its descriptor ids,
    /// with "other:and" between consecutive effects but not before the first. As an iterator, its
    /// null check runs on first enumeration, not at the call.
    /// </summary>
    public static IEnumerable<string> EnumerateTomeSemanticOccurrences(TomeDefinition tome)
    {
        ArgumentNullException.ThrowIfNull(tome);
        yield return tome.SubjectId;
        for (var effectIndex = 0; effectIndex < tome.Effects.Count; effectIndex++)
        {
            if (effectIndex > 0) yield return "other:and";
            var effect = tome.Effects[effectIndex];
            yield return effect.ActionId;
            foreach (var descriptor in effect.DescriptorIds) yield return descriptor;
        }
    }
}

public static class CastHandlerIds
{
    public const string Unsupported = "unsupported";
    public const string SubjectSelf = "subject.self";
    public const string SubjectTouch = "subject.touch";
    public const string SubjectProjectile = "subject.projectile";
    public const string SubjectAreaSelf = "subject.area_self";
    public const string SubjectAreaProjectile = "subject.area_projectile";
    public const string SubjectCone = "subject.cone";
    public const string SubjectPiercingProjectile = "subject.piercing_projectile";

    public const string ActionHarm = "action.harm";
    public const string ActionHeal = "action.heal";
    public const string ActionShield = "action.shield";
    public const string ActionBlink = "action.blink";
    public const string ActionLevitate = "action.levitate";
    public const string ActionLight = "action.light";
    public const string ActionHaste = "action.haste";
    public const string ActionCleanse = "action.cleanse";
    public const string ActionDispel = "action.dispel";
    public const string ActionPoison = "action.poison";
    public const string ActionThermoregulate = "action.thermoregulate";
    public const string ActionDyeItem = "action.dye_item";
    public const string ActionDyeEntity = "action.dye_entity";
    public const string ActionHeatItem = "action.heat_item";
    public const string ActionWaterBreathing = "action.water_breathing";
    public const string ActionRoot = "action.root";
    public const string ActionExecute = "action.execute";
    public const string ActionMendItem = "action.mend_item";

    public const string DescriptorElementPrefix = "descriptor.element.";
    public const string DescriptorElementFire = "descriptor.element.fire";
    public const string DescriptorElementCold = "descriptor.element.cold";
    public const string DescriptorElementShock = "descriptor.element.shock";
    /// <summary>
    /// Has no trailing dot and equals DescriptorStrength, so IsStrengthDescriptor matches the plain
    /// strength id as well as its dotted variants.
    /// </summary>
    public const string DescriptorStrengthPrefix = "descriptor.strength";
    public const string DescriptorStrength = "descriptor.strength";
    public const string DescriptorStrengthBlood = "descriptor.strength.blood";
    public const string DescriptorStrengthSolar = "descriptor.strength.solar";
    public const string DescriptorStrengthLunar = "descriptor.strength.lunar";
    public const string DescriptorStrengthOverwhelming = "descriptor.strength.overwhelming";
    public const string DescriptorDamageTier = "descriptor.damage_tier";
    public const string DescriptorDrain = "descriptor.drain";
    public const string DescriptorProjectileRange = "descriptor.projectile_range";
    public const string DescriptorAreaRadius = "descriptor.area_radius";
    public const string DescriptorColorStatic = "descriptor.color.static";
    public const string DescriptorColorRainbow = "descriptor.color.rainbow";
    public const string DescriptorColorAnimated = "descriptor.color.animated";

    /// <summary>
    /// Exact ordinal string equality against the listed ids.
    /// </summary>
    public static bool IsProjectileSubject(string handler) =>
        handler == SubjectProjectile ||
        handler == SubjectAreaProjectile ||
        handler == SubjectPiercingProjectile;

    public static bool IsAreaSubject(string handler) =>
        handler == SubjectAreaSelf || handler == SubjectAreaProjectile;

    public static bool IsWorldItemAction(string handler) =>
        handler == ActionDyeItem ||
        handler == ActionHeatItem ||
        handler == ActionMendItem;

    /// <summary>
    /// Ordinal prefix test, so any id beginning with the prefix counts.
    /// </summary>
    public static bool IsStrengthDescriptor(string handler) =>
        handler.StartsWith(DescriptorStrengthPrefix, StringComparison.Ordinal);

    public static bool IsElementDescriptor(string handler) =>
        handler.StartsWith(DescriptorElementPrefix, StringComparison.Ordinal);
}

/// <summary>
/// Init-only container; every property starts as an empty list or a new definition set.
/// </summary>
public sealed class MagicAssetCatalog
{
    public IReadOnlyList<TokenGeneratorDefinition> Generators { get; init; } =
        Array.Empty<TokenGeneratorDefinition>();
    public IReadOnlyList<GeneratorBindingDefinition> Bindings { get; init; } =
        Array.Empty<GeneratorBindingDefinition>();
    public IReadOnlyList<SemanticComponentDefinition> Subjects { get; init; } =
        Array.Empty<SemanticComponentDefinition>();
    public IReadOnlyList<SemanticComponentDefinition> Actions { get; init; } =
        Array.Empty<SemanticComponentDefinition>();
    public IReadOnlyList<SemanticComponentDefinition> Descriptors { get; init; } =
        Array.Empty<SemanticComponentDefinition>();
    public IReadOnlyList<SemanticComponentDefinition> Operators { get; init; } =
        Array.Empty<SemanticComponentDefinition>();
    public IReadOnlyList<TomeDefinition> Tomes { get; init; } =
        Array.Empty<TomeDefinition>();
    public IReadOnlyList<FragmentDefinition> Fragments { get; init; } =
        Array.Empty<FragmentDefinition>();
    public ArtifactLootDefinitionSet ArtifactLoot { get; init; } = new();
    public CastingDefinitionSet Casting { get; init; } = new();
    public InscriptionDefinitionSet Inscription { get; init; } = new();
    public ColorTargetDefinitionSet ColorTargets { get; init; } = new();

    /// <summary>
    /// Counts only the four semantic component lists; generators, bindings, tomes and fragments are
    /// not included.
    /// </summary>
    public int ComponentCount =>
        Subjects.Count + Actions.Count + Descriptors.Count + Operators.Count;
}
