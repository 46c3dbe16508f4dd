/*
 * Reads the RunicMagic JSON assets under config/magic/ through the game asset manager. For each
 * kind it either merges the sets or takes the single set, and at the first broken rule it throws
 * an InvalidOperationException that rejects the whole configuration. Load is the only public entry
 * point. It deserializes every category, checks set counts and schema versions, applies the
 * administrator's server settings on the server side, then runs the per-category and
 * cross-reference validators before packing everything into a MagicAssetCatalog. The validators
 * keep no state of their own, but their order matters: later checks index dictionaries and look up
 * policies that earlier checks proved present and unique.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Common;

namespace RunicMagic.Core.Configuration;

/// <summary>
/// Loads and validates the magic configuration assets before any runtime
/// service consumes them.
/// </summary>
public static class MagicConfigLoader
{
    /// <summary>
    /// Returns a fully validated catalog or throws; there is never a partial result. All categories
    /// are loaded first, then set counts are checked, then server overrides are applied, then
    /// uniqueness is checked, then each category and the links between categories are validated.
    /// Each later validator can therefore rely on what the earlier ones guarantee.
    /// </summary>
    public static MagicAssetCatalog Load(ICoreAPI api)
    {
        // Generator definitions get no schema check here; ValidateGenerators checks each
        // generator's SchemaVersion individually later on.
        var generators = LoadAssets<TokenGeneratorDefinition>(api, "config/magic/generators/");
        // Binding sets can come from any number of files under the bindings folder, and all of
        // them must declare schema version 1.
        var bindingSets = LoadAssets<GeneratorBindingSet>(api, "config/magic/bindings/");
        ValidateSchemaVersions("generator binding set", bindingSets.Select(set => set.SchemaVersion));
        // A set with a null Bindings list is rejected here, before the SelectMany below would try
        // to enumerate that null list.
        if (bindingSets.Any(set => set.Bindings == null))
        {
            throw new InvalidOperationException("RunicMagic generator binding configuration is missing a binding list.");
        }

        // Flattens every binding file into one list in asset order. The uniqueness check further
        // down catches the same semantic ID being bound in two different files.
        var bindings = bindingSets.SelectMany(set => set.Bindings).ToList();
        // Each component category goes through LoadComponentSets, which applies the same
        // schema-version and null-list checks. The four lists are kept apart so the prefix check
        // and the casting handler-prefix check can tell which category an ID came from.
        var subjects = LoadComponentSets(api, "config/magic/subjects/", "subject component set");
        var actions = LoadComponentSets(api, "config/magic/actions/", "action component set");
        var descriptors = LoadComponentSets(api, "config/magic/descriptors/", "descriptor component set");
        var operators = LoadComponentSets(api, "config/magic/operators/", "operator component set");
        // Tome sets follow the same pattern as binding sets: version 1 on every file, no null
        // Tomes list, then flattened.
        var tomeSets = LoadAssets<TomeDefinitionSet>(api, "config/magic/tomes/");
        ValidateSchemaVersions("tome definition set", tomeSets.Select(set => set.SchemaVersion));
        if (tomeSets.Any(set => set.Tomes == null))
        {
            throw new InvalidOperationException("RunicMagic Tome configuration is missing a Tome list.");
        }

        var tomes = tomeSets.SelectMany(set => set.Tomes).ToList();
        // Fragment sets likewise must all be version 1 and carry a non-null Fragments list before
        // they are flattened.
        var fragmentSets = LoadAssets<FragmentDefinitionSet>(api, "config/magic/fragments/");
        ValidateSchemaVersions("fragment definition set", fragmentSets.Select(set => set.SchemaVersion));
        if (fragmentSets.Any(set => set.Fragments == null))
        {
            throw new InvalidOperationException("RunicMagic Fragment configuration is missing a Fragment list.");
        }

        var fragments = fragmentSets.SelectMany(set => set.Fragments).ToList();
        // These four kinds get no schema-version check here. Their own validators check the
        // versions: artifact loot must be 3, casting 10, and requirement and color-target sets 1.
        var artifactLootSets = LoadAssets<ArtifactLootDefinitionSet>(api, "config/magic/artifacts/");
        var castingSets = LoadAssets<CastingDefinitionSet>(api, "config/magic/casting/");
        var inscriptionSets = LoadAssets<InscriptionDefinitionSet>(api, "config/magic/requirements/");
        var colorTargetSets = LoadAssets<ColorTargetDefinitionSet>(api, "config/magic/color-targets/");
        // Zero casting sets and two or more both fail, because the code below takes element 0 as
        // the only casting definition.
        if (castingSets.Count != 1)
        {
            throw new InvalidOperationException("RunicMagic requires exactly one casting definition set.");
        }
        // Exactly one artifact loot set is allowed, for the same reason: index 0 is treated as the
        // whole definition.
        if (artifactLootSets.Count != 1)
        {
            throw new InvalidOperationException("RunicMagic requires exactly one artifact loot definition set.");
        }
        // Requirement sets are the only kind that may span several files. At least one must exist,
        // and MergeRequirementSets combines them into one.
        if (inscriptionSets.Count == 0)
        {
            throw new InvalidOperationException("RunicMagic requires at least one requirement definition set.");
        }
        // Exactly one color-target set must exist; its contents are validated by
        // ValidateColorTargets at the end.
        if (colorTargetSets.Count != 1)
        {
            throw new InvalidOperationException("RunicMagic requires exactly one color-target definition set.");
        }

        var casting = castingSets[0];
        var artifactLoot = artifactLootSets[0];
        // Merging happens before any inscription validation, so duplicates that span files are
        // caught by the same checks as duplicates inside one file.
        var inscription = MergeRequirementSets(inscriptionSets);
        var colorTargets = colorTargetSets[0];
        // Runs only on the server side and only when RunicMagicRuntime.ServerConfig holds a value.
        // A client, or a server without that config, validates the casting and artifact loot sets
        // exactly as loaded from the assets.
        if (api.Side == EnumAppSide.Server && RunicMagicRuntime.ServerConfig is { } serverConfig)
        {
            // Apply server settings before full validation so validation
            // observes the effective administrator configuration.
            RunicServerConfigApplier.Apply(serverConfig, casting, artifactLoot);
        }

        // ValidateUnique skips blank values, so an empty generator code passes this check and is
        // rejected by ValidateGenerators instead.
        ValidateUnique("generator code", generators.Select(item => item.Code));
        // A semantic ID may be bound to a generator at most once across all binding files.
        ValidateUnique("binding semantic ID", bindings.Select(item => item.SemanticId));
        // A single uniqueness pass over all four component categories, so the same ID cannot be
        // declared twice, whether in two files or in two categories.
        ValidateUnique("semantic component ID", subjects.Concat(actions).Concat(descriptors).Concat(operators).Select(item => item.Id));
        // Operator components must use the "other:" prefix; the other three categories are
        // prefixed with their own category name.
        ValidateSemanticComponents("subject:", subjects);
        ValidateSemanticComponents("action:", actions);
        ValidateSemanticComponents("descriptor:", descriptors);
        ValidateSemanticComponents("other:", operators);
        // Tome and fragment IDs must each be unique within their own kind. The required "tome:"
        // and "fragment:" prefixes are checked later in ValidateDiscoveryDefinitions.
        ValidateUnique("tome ID", tomes.Select(item => item.Id));
        ValidateUnique("fragment ID", fragments.Select(item => item.Id));
        // Cast component semantic IDs must be unique because
        // ValidateEnabledTomeCastingCompatibility builds a dictionary keyed on them.
        ValidateUnique("cast semantic ID", casting.Components.Select(item => item.SemanticId));
        // Exactly one generator may be flagged IsDefault. For example, two defaults, or none at
        // all, both abort loading.
        if (generators.Count(item => item.IsDefault) != 1)
        {
            throw new InvalidOperationException("RunicMagic requires exactly one default token generator.");
        }

        // Bindings are checked against every known semantic ID, including disabled components and
        // operators, not only the enabled ones.
        ValidateGenerators(generators, bindings, subjects.Concat(actions).Concat(descriptors).Concat(operators).Select(item => item.Id));
        // This runs before the scoring and casting-compatibility checks. It guarantees that every
        // tome has a non-null, non-empty Effects list with non-null DescriptorIds, and those later
        // checks enumerate these lists without null checks.
        ValidateDiscoveryDefinitions(tomes, fragments, subjects, actions, descriptors, operators);
        // Structural loot checks must come before ValidateArtifactLootScoring, which builds a
        // scorer from the Scoring section and walks every tier's ContentTierWeights.
        ValidateArtifactLootDefinitions(artifactLoot);
        ValidateArtifactLootScoring(artifactLoot, tomes, fragments, subjects.Concat(actions).Concat(descriptors).Concat(operators));
        // Must come before ValidateEnabledTomeCastingCompatibility. That method takes the enabled
        // ancient_tome policy with First and reads AllowedActionIds and AllowedSubjectIds without
        // null checks, and both are proved safe here.
        ValidateCastingDefinitions(casting, subjects, actions, descriptors);
        ValidateEnabledTomeCastingCompatibility(tomes, casting);
        // Inscription rules are checked against all four component categories; only enabled
        // components count as valid semantic rule targets.
        ValidateInscriptionDefinitions(inscription, subjects.Concat(actions).Concat(descriptors).Concat(operators));
        ValidateColorTargets(colorTargets);

        // The catalog holds the flattened lists plus the single or merged sets. On the server,
        // Casting and ArtifactLoot are the same objects that RunicServerConfigApplier.Apply
        // received above.
        return new MagicAssetCatalog
        {
            Generators = generators,
            Bindings = bindings,
            Subjects = subjects,
            Actions = actions,
            Descriptors = descriptors,
            Operators = operators,
            Tomes = tomes,
            Fragments = fragments,
            ArtifactLoot = artifactLoot,
            Casting = casting,
            Inscription = inscription,
            ColorTargets = colorTargets,
        };
    }

    /// <summary>
    /// Concatenates every requirement set into one fresh set whose version is fixed at 1. Entries
    /// are appended in asset order and nothing is deduplicated here. If two files both define
    /// source rule "x", the merged set holds both, and ValidateInscriptionDefinitions then rejects
    /// the duplicate.
    /// </summary>
    private static InscriptionDefinitionSet MergeRequirementSets(IEnumerable<InscriptionDefinitionSet> sets)
    {
        var merged = new InscriptionDefinitionSet { SchemaVersion = 1 };
        foreach (var set in sets)
        {
            // Each input set must itself be version 1. Any other value, 0 included, aborts the
            // merge with the offending number in the message.
            if (set.SchemaVersion != 1)
            {
                throw new InvalidOperationException(
                    $"RunicMagic requirement definition schema version '{set.SchemaVersion}' is unsupported.");
            }

            // Null lists in one file are skipped rather than treated as errors, so a file may
            // supply only materials, or only tier rules.
            if (set.Sources != null)
            {
                merged.Sources.AddRange(set.Sources);
            }
            if (set.TierRequirements != null)
            {
                merged.TierRequirements.AddRange(set.TierRequirements);
            }
            if (set.Semantics != null)
            {
                merged.Semantics.AddRange(set.Semantics);
            }
            if (set.Materials != null)
            {
                merged.Materials.AddRange(set.Materials);
            }
        }

        return merged;
    }

    /// <summary>
    /// Checks the merged inscription set in four passes: source rules, tier rules, semantic rules,
    /// and material profiles. Each pass throws at the first bad entry, naming it in the message.
    /// </summary>
    private static void ValidateInscriptionDefinitions(
        InscriptionDefinitionSet inscription,
        IEnumerable<SemanticComponentDefinition> semanticComponents)
    {
        if (inscription.SchemaVersion != 1 ||
            inscription.Sources == null ||
            inscription.TierRequirements == null ||
            inscription.Semantics == null ||
            inscription.Materials == null)
        {
            throw new InvalidOperationException("RunicMagic inscription configuration is invalid.");
        }

        // Only enabled components are valid semantic rule targets, so a rule for a disabled
        // component is rejected rather than ignored.
        var semanticIds = semanticComponents
            .Where(item => item.Enabled)
            .Select(item => item.Id)
            .ToHashSet(StringComparer.Ordinal);
        // One requirement-ID set is shared by the source, tier and semantic passes. IDs must
        // therefore be unique across the whole inscription configuration: reusing "ink-basic"
        // under both a source rule and a tier rule throws.
        var requirementIds = new HashSet<string>(StringComparer.Ordinal);
        var sourceCodes = new HashSet<string>(StringComparer.Ordinal);
        var tierValues = new HashSet<int>();
        var semanticRuleIds = new HashSet<string>(StringComparer.Ordinal);
        var materialIds = new HashSet<string>(StringComparer.Ordinal);

        // Source codes must be non-blank and unique, must parse as a cast source policy code, and
        // must map to a profile whose Authority is PlayerWritten. A source the profiles treat as
        // anything other than player-written cannot carry inscription rules.
        foreach (var sourceRule in inscription.Sources)
        {
            if (string.IsNullOrWhiteSpace(sourceRule.Source) ||
                !sourceCodes.Add(sourceRule.Source) ||
                !RunicMagic.Casting.Model.CastSourceProfiles.TryParsePolicyCode(
                    sourceRule.Source,
                    out var sourceKind) ||
                RunicMagic.Casting.Model.CastSourceProfiles.Get(sourceKind).Authority !=
                    RunicMagic.Casting.Model.InscriptionAuthorityKind.PlayerWritten ||
                sourceRule.Requirements == null)
            {
                throw new InvalidOperationException(
                    $"RunicMagic inscription source rule '{sourceRule.Source}' is invalid.");
            }
            // The owner string only labels the error message, for example "source 'verbal'", so a
            // maintainer can find the bad entry.
            ValidateInscriptionRequirements(sourceRule.Requirements, requirementIds, $"source '{sourceRule.Source}'");
        }

        foreach (var tierRule in inscription.TierRequirements)
        {
            // Semantic tiers range from 1 to 4, and each tier may have at most one rule. A second
            // rule for tier 2, or a rule for tier 5, throws.
            if (tierRule.SemanticTier < 1 ||
                tierRule.SemanticTier > 4 ||
                !tierValues.Add(tierRule.SemanticTier) ||
                tierRule.Requirements == null)
            {
                throw new InvalidOperationException(
                    $"RunicMagic inscription tier rule '{tierRule.SemanticTier}' is invalid.");
            }
            ValidateInscriptionRequirements(
                tierRule.Requirements,
                requirementIds,
                $"semantic tier '{tierRule.SemanticTier}'");
        }

        foreach (var semanticRule in inscription.Semantics)
        {
            // Semantic rules need a non-blank ID that appears only once and names an enabled
            // component from any of the four categories.
            if (string.IsNullOrWhiteSpace(semanticRule.SemanticId) ||
                !semanticRuleIds.Add(semanticRule.SemanticId) ||
                !semanticIds.Contains(semanticRule.SemanticId) ||
                semanticRule.Requirements == null)
            {
                throw new InvalidOperationException(
                    $"RunicMagic inscription semantic rule '{semanticRule.SemanticId}' is invalid.");
            }
            ValidateInscriptionRequirements(
                semanticRule.Requirements,
                requirementIds,
                $"semantic '{semanticRule.SemanticId}'");
        }

        // Material profiles are validated only for shape; nothing here links them to requirement
        // tags or roles.
        foreach (var material in inscription.Materials)
        {
            // The role and every tag must be inscription identifiers, and tags must be non-empty
            // and distinct. CodePatterns may be an empty list but may not hold blank entries.
            // Attribute keys must be non-blank, while their values are not checked.
            if (string.IsNullOrWhiteSpace(material.Id) ||
                !materialIds.Add(material.Id) ||
                !IsInscriptionIdentifier(material.Role) ||
                material.Tier < 1 ||
                material.Tags == null ||
                material.Tags.Count == 0 ||
                material.Tags.Any(tag => !IsInscriptionIdentifier(tag)) ||
                material.Tags.Distinct(StringComparer.Ordinal).Count() != material.Tags.Count ||
                material.CodePatterns == null ||
                material.CodePatterns.Any(string.IsNullOrWhiteSpace) ||
                material.RequiredCollectibleAttributes == null ||
                material.RequiredCollectibleAttributes.Keys.Any(string.IsNullOrWhiteSpace))
            {
                throw new InvalidOperationException(
                    $"RunicMagic inscription material profile '{material.Id}' is invalid.");
            }
        }
    }

    /// <summary>
    /// Adds every requirement ID to the shared set, so a duplicate anywhere in the inscription
    /// config fails at the second occurrence.
    /// </summary>
    private static void ValidateInscriptionRequirements(
        IEnumerable<InscriptionRequirementDefinition> requirements,
        ISet<string> requirementIds,
        string owner)
    {
        foreach (var requirement in requirements)
        {
            // MinimumTier and QuantityPerOccurrence must be at least 1, and
            // CooldownReductionPercent must be finite and between 0 and 50 inclusive. An
            // "inscriptionInk" requirement must not be consumed on inscription, while an
            // "inscriptionConsume" requirement must be. Other kinds from RunicRequirementKinds.All
            // may set the flag either way.
            if (string.IsNullOrWhiteSpace(requirement.Id) ||
                !requirementIds.Add(requirement.Id) ||
                !RunicRequirementKinds.All.Contains(requirement.Kind) ||
                !IsInscriptionIdentifier(requirement.Role) ||
                requirement.MinimumTier < 1 ||
                requirement.QuantityPerOccurrence < 1 ||
                !double.IsFinite(requirement.CooldownReductionPercent) ||
                requirement.CooldownReductionPercent < 0 ||
                requirement.CooldownReductionPercent > 50 ||
                requirement.RequiredTags == null ||
                requirement.RequiredTags.Count == 0 ||
                requirement.RequiredTags.Any(tag => !IsInscriptionIdentifier(tag)) ||
                requirement.RequiredTags.Distinct(StringComparer.Ordinal).Count() != requirement.RequiredTags.Count ||
                (requirement.Kind == "inscriptionInk" && requirement.ConsumeOnInscription) ||
                (requirement.Kind == "inscriptionConsume" && !requirement.ConsumeOnInscription))
            {
                throw new InvalidOperationException(
                    $"RunicMagic inscription requirement '{requirement.Id}' on {owner} is invalid.");
            }
        }
    }

    /// <summary>
    /// Accepts non-blank strings made only of lowercase letters, digits, and the characters '-',
    /// '.', ':' and '_'. For example, "ink:iron_1" passes, while "Ink" and "ink tag" fail, on the
    /// uppercase letter and the space respectively.
    /// </summary>
    private static bool IsInscriptionIdentifier(string value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value.All(character => char.IsLower(character) ||
                                      char.IsDigit(character) ||
                                      character is '-' or '.' or ':' or '_');
    }

    /// <summary>
    /// Checks the single color-target set: version 1, three non-null lists, IDs unique across all
    /// three lists, then the shape of each family and entity target.
    /// </summary>
    private static void ValidateColorTargets(ColorTargetDefinitionSet targets)
    {
        if (targets.SchemaVersion != 1 ||
            targets.ItemFamilies == null ||
            targets.BlockFamilies == null ||
            targets.EntityTargets == null)
        {
            throw new InvalidOperationException("RunicMagic color-target configuration is invalid.");
        }

        // One uniqueness pass over item families, block families and entity targets, so an item
        // family and an entity target cannot share an ID.
        ValidateUnique(
            "color target ID",
            targets.ItemFamilies.Select(item => item.Id)
                .Concat(targets.BlockFamilies.Select(item => item.Id))
                .Concat(targets.EntityTargets.Select(item => item.Id)));

        // Item and block families share the same rules. They need at least one distinct source
        // code and at least one variant with a distinct code, and every code must pass
        // IsAssetCode.
        foreach (var family in targets.ItemFamilies.Concat(targets.BlockFamilies))
        {
            // Rgb must fit in 24 bits, from 0 to 0xFFFFFF. For example, a variant with Rgb
            // 0x1000000 or -1 fails the whole family.
            if (string.IsNullOrWhiteSpace(family.Id) ||
                family.SourceCodes == null ||
                family.SourceCodes.Count == 0 ||
                family.SourceCodes.Any(code => !IsAssetCode(code)) ||
                family.SourceCodes.Distinct(StringComparer.Ordinal).Count() != family.SourceCodes.Count ||
                family.Variants == null ||
                family.Variants.Count == 0 ||
                family.Variants.Any(variant =>
                    !IsAssetCode(variant.Code) || variant.Rgb is < 0 or > 0xFFFFFF) ||
                family.Variants.Select(variant => variant.Code).Distinct(StringComparer.Ordinal).Count() !=
                    family.Variants.Count)
            {
                throw new InvalidOperationException(
                    $"RunicMagic color family '{family.Id}' is invalid.");
            }
        }

        // An entity pattern may hold one '*', and only as its last character. "game:wolf-*"
        // passes. "game:*" fails because trimming leaves "game:", which has nothing after the
        // colon. "game:wolf-**" fails on the star count, and "game:*-wolf" fails because the star
        // is not at the end.
        foreach (var target in targets.EntityTargets)
        {
            if (string.IsNullOrWhiteSpace(target.Id) ||
                target.CodePatterns == null ||
                target.CodePatterns.Count == 0 ||
                target.CodePatterns.Any(pattern =>
                    !IsAssetCode(pattern.TrimEnd('*')) ||
                    pattern.Count(character => character == '*') > 1 ||
                    (pattern.Contains('*') && !pattern.EndsWith('*'))))
            {
                throw new InvalidOperationException(
                    $"RunicMagic entity color target '{target.Id}' is invalid.");
            }
        }
    }

    /// <summary>
    /// An asset code needs a domain part and a path part split by a colon. The first colon must be
    /// neither the first nor the last character, and the whole string may use only lowercase
    /// letters, digits, '-', '.', '/', ':' and '_'. For example, "game:dye-red" passes, while
    /// ":dye-red" and "game:" fail.
    /// </summary>
    private static bool IsAssetCode(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var separator = value.IndexOf(':');
        return separator > 0 &&
               separator < value.Length - 1 &&
               value.All(character => char.IsLower(character) ||
                                      char.IsDigit(character) ||
                                      character is '-' or '.' or '/' or ':' or '_');
    }

    /// <summary>
    /// Checks the structure of the single artifact loot set before any scoring runs. The version
    /// must be 3 and the scoring section must be present, with exactly four rune tier points,
    /// strictly rising tier score limits, bounded exceptional and complexity factors, and four
    /// tiers.
    /// </summary>
    private static void ValidateArtifactLootDefinitions(ArtifactLootDefinitionSet artifactLoot)
    {
        var scoring = artifactLoot.Scoring;
        if (artifactLoot.SchemaVersion != 3)
        {
            throw new InvalidOperationException(
                $"RunicMagic artifact loot configuration requires schemaVersion 3, got {artifactLoot.SchemaVersion}.");
        }
        if (scoring == null)
        {
            throw new InvalidOperationException("RunicMagic artifact loot configuration is missing the scoring section.");
        }
        // Exactly four rune tier point values are required. The message reports the count found,
        // or 0 when the list is null.
        if (scoring.RuneTierPoints == null || scoring.RuneTierPoints.Count != 4)
        {
            throw new InvalidOperationException(
                $"RunicMagic artifact loot scoring requires exactly 4 runeTierPoints values, got {scoring.RuneTierPoints?.Count ?? 0}.");
        }
        // Rune tier points must be positive whole numbers. The tier maxima must rise strictly,
        // with the first at least 1; for example, 10, 20 and 30 pass, while 10, 10 and 30 fail.
        // The exceptional weight multiplier and the complexity weight per point must both lie in
        // (0, 1].
        if (scoring.RuneTierPoints.Any(value => !double.IsFinite(value) || value <= 0 || value != Math.Round(value)) ||
            scoring.Tier1MaximumScore < 1 ||
            scoring.Tier2MaximumScore <= scoring.Tier1MaximumScore ||
            scoring.Tier3MaximumScore <= scoring.Tier2MaximumScore ||
            !double.IsFinite(scoring.ExceptionalScoreBonus) ||
            scoring.ExceptionalScoreBonus < 0 ||
            !double.IsFinite(scoring.ExceptionalWeightMultiplier) ||
            scoring.ExceptionalWeightMultiplier <= 0 ||
            scoring.ExceptionalWeightMultiplier > 1 ||
            !double.IsFinite(scoring.ComplexityWeightPerPoint) ||
            scoring.ComplexityWeightPerPoint <= 0 || scoring.ComplexityWeightPerPoint > 1 ||
            artifactLoot.Tiers == null ||
            artifactLoot.Tiers.Count != 4 ||
            artifactLoot.Tiers.Select(item => item.Tier).Distinct().Count() != 4)
        {
            throw new InvalidOperationException("RunicMagic artifact loot configuration is invalid.");
        }

        // The earlier check requires four distinct tier numbers, and this loop requires each to
        // lie between 1 and 4, so together the tiers are exactly 1, 2, 3 and 4.
        foreach (var tier in artifactLoot.Tiers)
        {
            // Each of the tome, fragment and scroll weights must be finite and non-negative, and
            // their sum must be positive. For example, weights of 0, 0 and 0 are rejected, while
            // 0, 0 and 1 pass. Content tier weights follow the same rule: no duplicate content
            // tier, each between 1 and 4, and a positive total.
            if (tier.Tier is < 1 or > 4 ||
                !double.IsFinite(tier.TomeWeight) ||
                tier.TomeWeight < 0 ||
                !double.IsFinite(tier.FragmentWeight) ||
                tier.FragmentWeight < 0 ||
                !double.IsFinite(tier.ScrollWeight) ||
                tier.ScrollWeight < 0 ||
                tier.TomeWeight + tier.FragmentWeight + tier.ScrollWeight <= 0 ||
                tier.ContentTierWeights == null ||
                tier.ContentTierWeights.Count == 0 ||
                tier.ContentTierWeights.Select(item => item.ContentTier).Distinct().Count() != tier.ContentTierWeights.Count ||
                tier.ContentTierWeights.Any(item =>
                    item.ContentTier is < 1 or > 4 ||
                    !double.IsFinite(item.Weight) ||
                    item.Weight < 0) ||
                tier.ContentTierWeights.Sum(item => item.Weight) <= 0 ||
                tier.SupplementalLoot == null ||
                tier.SupplementalLoot.Select(item => item.Id).Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.Ordinal).Count() != tier.SupplementalLoot.Count(item => !string.IsNullOrWhiteSpace(item.Id)) ||
                tier.SupplementalLoot.Any(item =>
                    string.IsNullOrWhiteSpace(item.Id) ||
                    string.IsNullOrWhiteSpace(item.ItemCode) ||
                    !double.IsFinite(item.Chance) ||
                    item.Chance is < 0 or > 1 ||
                    item.MinimumQuantity < 1 ||
                    item.MaximumQuantity < item.MinimumQuantity))
            {
                throw new InvalidOperationException(
                    $"RunicMagic artifact loot tier '{tier.Tier}' has invalid weights.");
            }
        }
    }

    /// <summary>
    /// Runs the configured scorer over every enabled tome and fragment and checks that it agrees
    /// with their declared discovery tiers. It also checks that every content tier a cache can roll
    /// actually holds enabled content.
    /// </summary>
    private static void ValidateArtifactLootScoring(
        ArtifactLootDefinitionSet artifactLoot,
        IReadOnlyCollection<TomeDefinition> tomes,
        IReadOnlyCollection<FragmentDefinition> fragments,
        IEnumerable<SemanticComponentDefinition> semanticComponents)
    {
        // Materialized once, because the list feeds both the scorer and a lookup dictionary. The
        // dictionary relies on the earlier uniqueness check over component IDs.
        var semanticDefinitions = semanticComponents.ToArray();
        var semanticDefinitionsById = semanticDefinitions
            .ToDictionary(item => item.Id, StringComparer.Ordinal);
        var scoring = new ArtifactLootScoring(artifactLoot.Scoring, semanticDefinitions);
        // Disabled tomes are skipped, so their declared tier may disagree with their score.
        foreach (var tome in tomes.Where(item => item.Enabled))
        {
            var loot = scoring.EvaluateTome(tome);
            // The tier computed from a tome's score must equal its DiscoveryTier, and its
            // selection weight must be finite and positive. Otherwise loading fails with the score
            // and both tiers in the message.
            if (loot.Tier != tome.DiscoveryTier || !double.IsFinite(loot.SelectionWeight) || loot.SelectionWeight <= 0)
            {
                throw new InvalidOperationException(
                    $"RunicMagic Tome '{tome.Id}' is configured as Tier {tome.DiscoveryTier} " +
                    $"but its canonical loot score {loot.Score} resolves to Tier {loot.Tier}.");
            }
        }
        foreach (var fragment in fragments.Where(item => item.Enabled))
        {
            // A fragment must name a known component, and its DiscoveryTier must equal that
            // component's tier. For example, a fragment at tier 2 for a tier-3 component is
            // rejected. Its selection weight must also be finite and positive.
            if (!semanticDefinitionsById.TryGetValue(fragment.SemanticId, out var semantic) ||
                semantic.DiscoveryTier != fragment.DiscoveryTier ||
                !double.IsFinite(scoring.GetFragmentSelectionWeight(fragment)) ||
                scoring.GetFragmentSelectionWeight(fragment) <= 0)
            {
                throw new InvalidOperationException(
                    $"RunicMagic Fragment '{fragment.Id}' does not match the canonical tier of semantic '{fragment.SemanticId}'.");
            }
        }
        // Every content tier with a positive weight in any cache tier must contain at least one
        // enabled tome or fragment. Entries with zero weight are exempt, because they can never be
        // rolled.
        foreach (var tier in artifactLoot.Tiers)
        {
            foreach (var content in tier.ContentTierWeights.Where(item => item.Weight > 0))
            {
                var hasTome = tomes.Any(item => item.Enabled && item.DiscoveryTier == content.ContentTier);
                var hasFragment = fragments.Any(item => item.Enabled && item.DiscoveryTier == content.ContentTier);
                if (!hasTome && !hasFragment)
                {
                    throw new InvalidOperationException(
                        $"RunicMagic cache Tier {tier.Tier} references empty content Tier {content.ContentTier}.");
                }
            }
        }
    }

    /// <summary>
    /// Validates the single casting set: version 10, global cooldown and cost limits, per-source
    /// policies, the three required sources, and then each cast component's handler, cost,
    /// compatibility lists and handler-specific parameters.
    /// </summary>
    private static void ValidateCastingDefinitions(
        CastingDefinitionSet casting,
        IReadOnlyCollection<SemanticComponentDefinition> subjects,
        IReadOnlyCollection<SemanticComponentDefinition> actions,
        IReadOnlyCollection<SemanticComponentDefinition> descriptors)
    {
        if (casting.SchemaVersion != 10 || casting.Policy == null || casting.Components == null)
        {
            throw new InvalidOperationException("RunicMagic casting configuration is invalid.");
        }

        var policy = casting.Policy;
        // Every interval, cooldown and per-cost or per-strength factor must be non-negative and
        // finite, and the maximum cooldown must not be below the minimum. For example, a minimum
        // of 500 with a maximum of 200 throws.
        if (policy.MinimumRequestIntervalMilliseconds < 0 ||
            policy.BaseCooldownMilliseconds < 0 ||
            !double.IsFinite(policy.CooldownMillisecondsPerCost) ||
            policy.CooldownMillisecondsPerCost < 0 ||
            !double.IsFinite(policy.CooldownMillisecondsPerStrength) ||
            policy.CooldownMillisecondsPerStrength < 0 ||
            policy.MinimumCooldownMilliseconds < 0 ||
            policy.MaximumCooldownMilliseconds < policy.MinimumCooldownMilliseconds ||
            policy.MaximumActiveSpellVariantsPerFamily < 0 ||
            policy.Sources == null)
        {
            throw new InvalidOperationException("RunicMagic casting policy limits are invalid.");
        }

        // Source codes are trimmed and lowercased before the duplicate check and the parse, so "
        // Verbal " and "verbal" count as the same source.
        var sourcePolicies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var sourcePolicy in policy.Sources)
        {
            var source = sourcePolicy?.Source?.Trim().ToLowerInvariant() ?? string.Empty;
            // Every per-source count and multiplier must be non-negative, and
            // SaturationFractionPerCast must lie in [0, 1]. With ExhaustionMaximumStacks at 3,
            // exactly three hunger multipliers of at least 1 are required, such as 1, 1.5 and 2,
            // along with a positive recovery time. With 0 stacks, the multiplier list must be
            // empty.
            if (sourcePolicy == null ||
                string.IsNullOrWhiteSpace(source) ||
                !sourcePolicies.Add(source) ||
                !RunicMagic.Casting.Model.CastSourceProfiles.TryParsePolicyCode(source, out _) ||
                sourcePolicy.MaximumStrongDescriptorsPerEffect < 0 ||
                sourcePolicy.MaximumStrongDescriptorsPerSpell < 0 ||
                sourcePolicy.MaximumBloodDescriptorsPerEffect < 0 ||
                sourcePolicy.MaximumBloodDescriptorsPerSpell < 0 ||
                !double.IsFinite(sourcePolicy.MaximumSpellCost) ||
                sourcePolicy.MaximumSpellCost < 0 ||
                !double.IsFinite(sourcePolicy.CooldownMultiplier) ||
                sourcePolicy.CooldownMultiplier < 0 ||
                !double.IsFinite(sourcePolicy.SaturationFractionPerCast) ||
                sourcePolicy.SaturationFractionPerCast < 0 ||
                sourcePolicy.SaturationFractionPerCast > 1 ||
                sourcePolicy.ExhaustionMaximumStacks < 0 ||
                !double.IsFinite(sourcePolicy.ExhaustionRecoverySecondsPerStack) ||
                sourcePolicy.ExhaustionRecoverySecondsPerStack < 0 ||
                sourcePolicy.ExhaustionHungerDamageMultipliers == null ||
                (sourcePolicy.ExhaustionMaximumStacks > 0 &&
                    (sourcePolicy.ExhaustionHungerDamageMultipliers.Count != sourcePolicy.ExhaustionMaximumStacks ||
                     sourcePolicy.ExhaustionRecoverySecondsPerStack <= 0 ||
                     sourcePolicy.ExhaustionHungerDamageMultipliers.Any(multiplier =>
                         !double.IsFinite(multiplier) || multiplier < 1))) ||
                (sourcePolicy.ExhaustionMaximumStacks == 0 &&
                    sourcePolicy.ExhaustionHungerDamageMultipliers.Count > 0))
            {
                throw new InvalidOperationException("RunicMagic cast source policy limits are invalid.");
            }
        }

        // Each of the three required sources needs an enabled policy whose Source string is
        // exactly "verbal", "ancient_tome" or "ancient_scroll". This comparison uses the raw
        // string with ordinal comparison, not the normalized form used above.
        if (policy.Sources.FirstOrDefault(item => item.Enabled && string.Equals(item.Source, "verbal", StringComparison.Ordinal)) == null)
        {
            throw new InvalidOperationException("RunicMagic requires an enabled verbal cast source policy.");
        }
        if (policy.Sources.FirstOrDefault(item => item.Enabled && string.Equals(item.Source, "ancient_tome", StringComparison.Ordinal)) == null)
        {
            throw new InvalidOperationException("RunicMagic requires an enabled Ancient Tome cast source policy.");
        }
        if (policy.Sources.FirstOrDefault(item => item.Enabled && string.Equals(item.Source, "ancient_scroll", StringComparison.Ordinal)) == null)
        {
            throw new InvalidOperationException("RunicMagic requires an enabled Ancient Scroll cast source policy.");
        }

        // Maps each subject, action and descriptor ID to its category word. Operators are left
        // out, so a cast component for an operator ID fails the handler check below.
        var semanticIds = subjects.Select(item => (item.Id, Prefix: "subject"))
            .Concat(actions.Select(item => (item.Id, Prefix: "action")))
            .Concat(descriptors.Select(item => (item.Id, Prefix: "descriptor")))
            .ToDictionary(item => item.Id, item => item.Prefix, StringComparer.Ordinal);
        // Allowed-action and allowed-subject lists may name only enabled components, so these sets
        // leave out disabled ones.
        var activeActionIds = actions.Where(item => item.Enabled)
            .Select(item => item.Id)
            .ToHashSet(StringComparer.Ordinal);
        var activeSubjectIds = subjects.Where(item => item.Enabled)
            .Select(item => item.Id)
            .ToHashSet(StringComparer.Ordinal);
        // Every handler a cast component may name. The per-handler checks below and the switch in
        // ValidateCastHandlerParameters give each of these its own parameter rules.
        var supportedHandlers = new HashSet<string>
        {
            "unsupported",
            "subject.self",
            "subject.touch",
            "subject.projectile",
            "subject.area_self",
            "subject.area_projectile",
            "subject.cone",
            "subject.piercing_projectile",
            "action.harm",
            "action.heal",
            "action.shield",
            "action.blink",
            "action.levitate",
            "action.dye_item",
            "action.dye_entity",
            "action.heat_item",
            "action.light",
            "action.haste",
            "action.cleanse",
            "action.dispel",
            "action.water_breathing",
            "action.root",
            "action.execute",
            "action.mend_item",
            "action.poison",
            "action.thermoregulate",
            "descriptor.element.fire",
            "descriptor.element.cold",
            "descriptor.element.shock",
            "descriptor.strength",
            "descriptor.strength.blood",
            "descriptor.strength.solar",
            "descriptor.strength.lunar",
            "descriptor.strength.overwhelming",
            "descriptor.damage_tier",
            "descriptor.drain",
            "descriptor.projectile_range",
            "descriptor.area_radius",
            "descriptor.color.static",
            "descriptor.color.rainbow",
            "descriptor.color.animated",
        };
        foreach (var definition in casting.Components)
        {
            // An enabled component's handler must start with its category word and a dot. For
            // example, an enabled action using "subject.self" fails. For a disabled component the
            // required prefix is empty, so any supported handler passes, "unsupported" included.
            if (!semanticIds.TryGetValue(definition.SemanticId, out var expectedPrefix) ||
                string.IsNullOrWhiteSpace(definition.Handler) ||
                !supportedHandlers.Contains(definition.Handler) ||
                !definition.Handler.StartsWith(definition.Enabled ? expectedPrefix + "." : string.Empty, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"RunicMagic cast semantic '{definition.SemanticId}' has an invalid handler.");
            }

            // Cost types are additive, multiplicative or post_additive, and every cost must be
            // finite and non-negative. A multiplicative cost of 0 is also rejected, since it would
            // zero out the whole spell cost in CalculateConfiguredTomeCost.
            if (definition.CostType is not ("additive" or "multiplicative" or "post_additive") ||
                !double.IsFinite(definition.Cost) ||
                definition.Cost < 0 ||
                (definition.CostType == "multiplicative" && definition.Cost == 0))
            {
                throw new InvalidOperationException(
                    $"RunicMagic cast semantic '{definition.SemanticId}' has an invalid cost. Negative discount costs remain intentionally unsupported.");
            }

            // Allowed ID lists must exist, contain no duplicates, and reference only enabled
            // actions or subjects. Parameters must exist with finite values, and ColorFrames must
            // be non-null.
            if (definition.AllowedActionIds == null ||
                definition.AllowedActionIds.Any(id => !activeActionIds.Contains(id)) ||
                definition.AllowedActionIds.Distinct(StringComparer.Ordinal).Count() != definition.AllowedActionIds.Count ||
                definition.AllowedSubjectIds == null ||
                definition.AllowedSubjectIds.Any(id => !activeSubjectIds.Contains(id)) ||
                definition.AllowedSubjectIds.Distinct(StringComparer.Ordinal).Count() != definition.AllowedSubjectIds.Count ||
                definition.Parameters == null ||
                definition.Parameters.Values.Any(value => !double.IsFinite(value)) ||
                definition.ColorFrames == null)
            {
                throw new InvalidOperationException(
                    $"RunicMagic cast semantic '{definition.SemanticId}' has invalid compatibility data.");
            }

            // Fire takes exactly four parameters. The duration is a whole number from 1 to 12000
            // ms, the temperature delta lies in (0, 100], and the object ignition threshold in [0,
            // 100]. The wildfire threshold lies above the object threshold, up to 100; for
            // example, thresholds of 40 and 60 pass, while 60 and 40 fail.
            if (definition.Handler == "descriptor.element.fire" &&
                (!definition.Parameters.TryGetValue("durationMilliseconds", out var minimumFireDurationMilliseconds) ||
                 minimumFireDurationMilliseconds <= 0 ||
                 minimumFireDurationMilliseconds > 12_000 ||
                 minimumFireDurationMilliseconds != Math.Truncate(minimumFireDurationMilliseconds) ||
                 !definition.Parameters.TryGetValue("environmentTemperatureDeltaCelsius", out var minimumFireTemperature) ||
                 minimumFireTemperature <= 0 ||
                 minimumFireTemperature > 100 ||
                 !definition.Parameters.TryGetValue("objectIgnitionPowerThreshold", out var threshold) ||
                 threshold < 0 ||
                 threshold > 100 ||
                 !definition.Parameters.TryGetValue("wildfirePowerThresholdExclusive", out var wildfirePowerThreshold) ||
                 wildfirePowerThreshold <= threshold ||
                 wildfirePowerThreshold > 100 ||
                 definition.Parameters.Count != 4 ||
                 definition.ColorFrames.Count != 0))
            {
                throw new InvalidOperationException(
                    $"RunicMagic cast semantic '{definition.SemanticId}' requires an integral fire duration from 1 to 12000 milliseconds, a positive environmental temperature delta up to 100 C, and ordered object/wildfire ignition power thresholds.");
            }

            // Cold takes exactly seven parameters. The drop lies in (0, 10] °C, the body floor
            // from 31 to 37, the base slow fraction in (0, 1), the per-strength slow in [0, 0.25],
            // and the maximum slow from the base value up to, but not including, 1. The slow
            // duration is a whole number from 1 to 30000 ms.
            if (definition.Handler == "descriptor.element.cold" &&
                (!definition.Parameters.TryGetValue("temperatureDropCelsius", out var temperatureDrop) ||
                 temperatureDrop <= 0 ||
                 temperatureDrop > 10 ||
                 !definition.Parameters.TryGetValue("minimumBodyTemperatureCelsius", out var freezingFloor) ||
                 freezingFloor is < 31 or > 37 ||
                 !definition.Parameters.TryGetValue("movementSlowFraction", out var baseMovementSlowFraction) ||
                 baseMovementSlowFraction is <= 0 or >= 1 ||
                 !definition.Parameters.TryGetValue("movementSlowFractionPerStrength", out var movementSlowPerStrength) ||
                 movementSlowPerStrength is < 0 or > 0.25 ||
                 !definition.Parameters.TryGetValue("maximumMovementSlowFraction", out var maximumMovementSlowFraction) ||
                 maximumMovementSlowFraction < baseMovementSlowFraction ||
                 maximumMovementSlowFraction >= 1 ||
                 !definition.Parameters.TryGetValue("movementSlowDurationMilliseconds", out var movementSlowDuration) ||
                 movementSlowDuration is < 1 or > 30_000 ||
                 movementSlowDuration != Math.Truncate(movementSlowDuration) ||
                 !definition.Parameters.TryGetValue("environmentTemperatureDeltaCelsius", out var freezingTemperature) ||
                 freezingTemperature is <= 0 or > 100 ||
                 definition.Parameters.Count != 7 ||
                 definition.ColorFrames.Count != 0))
            {
                throw new InvalidOperationException(
                    $"RunicMagic cast semantic '{definition.SemanticId}' requires a positive cold-temperature drop up to 10 C, a body-temperature floor from 31 to 37 C, a bounded non-stacking movement slow definition, and a positive environmental temperature delta up to 100 C.");
            }

            // Shock takes three whole-millisecond timings: base stun from 1 to 10000, per-strength
            // from 0 to 5000, and a maximum from the base up to 30000. For example, a base of 2000
            // with a maximum of 1500 fails.
            if (definition.Handler == "descriptor.element.shock" &&
                (!definition.Parameters.TryGetValue("baseStunMilliseconds", out var baseStun) ||
                 baseStun is < 1 or > 10_000 ||
                 baseStun != Math.Truncate(baseStun) ||
                 !definition.Parameters.TryGetValue("stunMillisecondsPerStrength", out var stunPerStrength) ||
                 stunPerStrength is < 0 or > 5_000 ||
                 stunPerStrength != Math.Truncate(stunPerStrength) ||
                 !definition.Parameters.TryGetValue("maximumStunMilliseconds", out var maximumStun) ||
                 maximumStun < baseStun ||
                 maximumStun > 30_000 ||
                 maximumStun != Math.Truncate(maximumStun) ||
                 definition.Parameters.Count != 3 ||
                 definition.ColorFrames.Count != 0))
            {
                throw new InvalidOperationException(
                    $"RunicMagic cast semantic '{definition.SemanticId}' requires integral Shock stun timings and a maximum at least as large as the base stun.");
            }

            // Blink needs a positive base distance, a non-negative per-strength gain, a maximum
            // from the base up to 128, and a collision step in (0, 1], with exactly four
            // parameters.
            if (definition.Handler == "action.blink" &&
                (!definition.Parameters.TryGetValue("baseDistance", out var baseDistance) ||
                 baseDistance <= 0 ||
                 !definition.Parameters.TryGetValue("distancePerStrength", out var distancePerStrength) ||
                 distancePerStrength < 0 ||
                 !definition.Parameters.TryGetValue("maximumDistance", out var maximumDistance) ||
                 maximumDistance < baseDistance ||
                 maximumDistance > 128 ||
                 !definition.Parameters.TryGetValue("collisionStep", out var collisionStep) ||
                 collisionStep is <= 0 or > 1 ||
                 definition.Parameters.Count != 4 ||
                 definition.ColorFrames.Count != 0))
            {
                throw new InvalidOperationException(
                    $"RunicMagic cast semantic '{definition.SemanticId}' requires positive Blink distance values, a maximum distance at least as large as the base distance, and a collision step in (0, 1].");
            }

            // Levitate durations are whole milliseconds: base from 1 to 300000, per-strength from
            // 0 to 60000, and a maximum between the base and 300000. The movement multiplier lies
            // in (0, 1] and the vertical speed in [0, 1].
            if (definition.Handler == "action.levitate" &&
                (!definition.Parameters.TryGetValue("baseDurationMilliseconds", out var baseLevitateDuration) ||
                 baseLevitateDuration is < 1 or > 300_000 ||
                 baseLevitateDuration != Math.Truncate(baseLevitateDuration) ||
                 !definition.Parameters.TryGetValue("durationPerStrengthMilliseconds", out var levitateDurationPerStrength) ||
                 levitateDurationPerStrength is < 0 or > 60_000 ||
                 levitateDurationPerStrength != Math.Truncate(levitateDurationPerStrength) ||
                 !definition.Parameters.TryGetValue("maximumDurationMilliseconds", out var maximumLevitateDuration) ||
                 maximumLevitateDuration < baseLevitateDuration ||
                 maximumLevitateDuration > 300_000 ||
                 maximumLevitateDuration != Math.Truncate(maximumLevitateDuration) ||
                 !definition.Parameters.TryGetValue("movementMultiplier", out var levitateMovement) ||
                 levitateMovement is <= 0 or > 1 ||
                 !definition.Parameters.TryGetValue("verticalMotionSpeed", out var levitateVerticalMotionSpeed) ||
                 levitateVerticalMotionSpeed is < 0 or > 1 ||
                 definition.Parameters.Count != 5 ||
                 definition.ColorFrames.Count != 0))
            {
                throw new InvalidOperationException(
                    $"RunicMagic cast semantic '{definition.SemanticId}' requires integral Levitate durations, a movement multiplier in (0, 1], and a bounded vertical motion speed.");
            }

            // Shield needs positive base and per-strength absorption, a maximum absorption from
            // the base up to 256, a whole hit count from 1 to 64, and a whole duration from 1 to
            // 1800000 ms.
            if (definition.Handler == "action.shield" &&
                (!definition.Parameters.TryGetValue("baseAbsorption", out var shieldBaseAbsorption) ||
                 shieldBaseAbsorption <= 0 ||
                 !definition.Parameters.TryGetValue("absorptionPerStrength", out var shieldAbsorptionPerStrength) ||
                 shieldAbsorptionPerStrength <= 0 ||
                 !definition.Parameters.TryGetValue("maximumAbsorption", out var shieldMaximumAbsorption) ||
                 shieldMaximumAbsorption < shieldBaseAbsorption ||
                 shieldMaximumAbsorption > 256 ||
                 !definition.Parameters.TryGetValue("baseHits", out var shieldBaseHits) ||
                 shieldBaseHits is < 1 or > 64 ||
                 shieldBaseHits != Math.Truncate(shieldBaseHits) ||
                 !definition.Parameters.TryGetValue("durationMilliseconds", out var shieldDurationMilliseconds) ||
                 shieldDurationMilliseconds is < 1 or > 1_800_000 ||
                 shieldDurationMilliseconds != Math.Truncate(shieldDurationMilliseconds) ||
                 definition.Parameters.Count != 5 ||
                 definition.ColorFrames.Count != 0))
            {
                throw new InvalidOperationException(
                    $"RunicMagic cast semantic '{definition.SemanticId}' requires positive shield base/scaling absorption, maximum absorption >= base absorption (<=256), an integral hit count from 1 to 64 and an integral duration from 1 to 1800000 milliseconds.");
            }

            // Heat needs a positive base strength and a whole operation cap from 1 to 64, with no
            // other parameters.
            if (definition.Handler == "action.heat_item" &&
                (!definition.Parameters.TryGetValue("baseStrength", out var heatBaseStrength) ||
                 heatBaseStrength <= 0 ||
                 !definition.Parameters.TryGetValue("maximumOperations", out var heatMaximumOperations) ||
                 heatMaximumOperations is < 1 or > 64 ||
                 heatMaximumOperations != Math.Truncate(heatMaximumOperations) ||
                 definition.Parameters.Count != 2 ||
                 definition.ColorFrames.Count != 0))
            {
                throw new InvalidOperationException(
                    $"RunicMagic cast semantic '{definition.SemanticId}' requires positive base strength and an integral operation cap from 1 to 64.");
            }

            // A static color takes one whole-number "rgb" in 24-bit range. For example, 16777215
            // passes, while 16777216 or 255.5 fail.
            if (definition.Handler == "descriptor.color.static" &&
                (!definition.Parameters.TryGetValue("rgb", out var rgb) ||
                 rgb is < 0 or > 0xFFFFFF ||
                 rgb != Math.Truncate(rgb) ||
                 definition.Parameters.Count != 1 ||
                 definition.ColorFrames.Count != 0))
            {
                throw new InvalidOperationException(
                    $"RunicMagic cast semantic '{definition.SemanticId}' requires an integral RGB value from 0 to 16777215.");
            }

            if (definition.Handler == "descriptor.color.rainbow" &&
                (definition.Parameters.Count != 0 || definition.ColorFrames.Count != 0))
            {
                throw new InvalidOperationException(
                    $"RunicMagic cast semantic '{definition.SemanticId}' must not define parameters for the Scriptor rainbow handler.");
            }

            // Animated colors take no parameters and at least two frames, each within 0 to
            // 0xFFFFFF.
            if (definition.Handler == "descriptor.color.animated" &&
                (definition.Parameters.Count != 0 ||
                 definition.ColorFrames.Count < 2 ||
                 definition.ColorFrames.Any(frame => frame is < 0 or > 0xFFFFFF)))
            {
                throw new InvalidOperationException(
                    $"RunicMagic cast semantic '{definition.SemanticId}' requires at least two 24-bit RGB animation frames.");
            }

            // Runs for every component, including those already checked above. The switch there
            // accepts the handlers already checked above as valid, so they are not validated
            // twice.
            ValidateCastHandlerParameters(definition);
        }
    }

    /// <summary>
    /// Checks each handler's parameter count, names and ranges. Handlers already checked in
    /// ValidateCastDefinitions map straight to true, and any handler with no arm falls to false.
    /// Radii lie in (0, 16], cone range in (0, 32], and hit counts are whole numbers from 1 to 16.
    /// Solar hours need end &gt; start, for example 6 to 18. Lunar hours only need start != end, so
    /// a night of 20 to 6 passes. A damage_tier descriptor must also have a Cost of exactly 0.
    /// </summary>
    private static void ValidateCastHandlerParameters(CastSemanticDefinition definition)
    {
        var valid = definition.Handler switch
        {
            "unsupported" => definition.Parameters.Count == 0 && definition.ColorFrames.Count == 0,
            "subject.self" or "subject.touch" or "action.dye_item" or "action.dye_entity" =>
                definition.Parameters.Count == 0 && definition.ColorFrames.Count == 0,
            "subject.projectile" => HasValidProjectileParameters(definition, 3),
            "subject.area_self" =>
                definition.Parameters.Count == 2 &&
                definition.Parameters.TryGetValue("radius", out var areaRadius) &&
                areaRadius is > 0 and <= 16 &&
                HasBooleanParameter(definition, "includeCaster") &&
                definition.ColorFrames.Count == 0,
            "subject.area_projectile" =>
                HasValidProjectileParameters(definition, 5) &&
                definition.Parameters.TryGetValue("radius", out var projectileRadius) &&
                projectileRadius is > 0 and <= 16 &&
                HasBooleanParameter(definition, "includeCaster"),
            "subject.cone" =>
                definition.Parameters.Count == 4 &&
                definition.Parameters.TryGetValue("range", out var coneRange) &&
                coneRange is > 0 and <= 32 &&
                definition.Parameters.TryGetValue("halfAngleDegrees", out var halfAngle) &&
                halfAngle is > 0 and <= 90 &&
                definition.Parameters.TryGetValue("maximumEntityHits", out var coneHits) &&
                coneHits is >= 1 and <= 16 &&
                coneHits == Math.Truncate(coneHits) &&
                HasBooleanParameter(definition, "includeCaster") &&
                definition.ColorFrames.Count == 0,
            "subject.piercing_projectile" =>
                HasValidProjectileParameters(definition, 4) &&
                definition.Parameters.TryGetValue("maximumEntityHits", out var piercingHits) &&
                piercingHits is >= 1 and <= 16 &&
                piercingHits == Math.Truncate(piercingHits),
            "action.harm" =>
                definition.Parameters.Count == 4 &&
                definition.Parameters.TryGetValue("baseStrength", out var harmBase) &&
                harmBase > 0 &&
                definition.Parameters.TryGetValue("strengthScale", out var harmScale) &&
                harmScale > 0 &&
                definition.Parameters.TryGetValue("baseDamageTier", out var baseDamageTier) &&
                baseDamageTier is >= 0 and <= 5 &&
                baseDamageTier == Math.Truncate(baseDamageTier) &&
                definition.Parameters.TryGetValue("maximumDamageTier", out var maximumDamageTier) &&
                maximumDamageTier is >= 0 and <= 5 &&
                maximumDamageTier == Math.Truncate(maximumDamageTier) &&
                maximumDamageTier >= baseDamageTier &&
                definition.ColorFrames.Count == 0,
            "action.heal" =>
                definition.Parameters.Count == 2 &&
                definition.Parameters.TryGetValue("baseStrength", out var healBase) &&
                healBase > 0 &&
                definition.Parameters.TryGetValue("strengthScale", out var healScale) &&
                healScale > 0 &&
                definition.ColorFrames.Count == 0,
            "descriptor.strength" =>
                definition.Parameters.Count == 1 &&
                definition.Parameters.TryGetValue("strengthModifier", out var strengthModifier) &&
                strengthModifier > 0 &&
                definition.ColorFrames.Count == 0,
            "descriptor.strength.blood" =>
                definition.Parameters.Count == 3 &&
                definition.Parameters.TryGetValue("strengthModifier", out var bloodStrengthModifier) &&
                bloodStrengthModifier > 0 &&
                definition.Parameters.TryGetValue("sacrificeMaxHealthFraction", out var sacrificeFraction) &&
                sacrificeFraction > 0 && sacrificeFraction <= 1 &&
                definition.Parameters.TryGetValue("sacrificeMultiplierPerStrongDescriptor", out var sacrificeMultiplier) &&
                sacrificeMultiplier > 0 && sacrificeMultiplier <= 1 &&
                definition.ColorFrames.Count == 0,
            "descriptor.strength.solar" =>
                definition.Parameters.Count == 3 &&
                definition.Parameters.TryGetValue("strengthModifier", out var solarModifier) &&
                solarModifier > 0 &&
                definition.Parameters.TryGetValue("dayStartHour", out var solarStart) &&
                solarStart >= 0 && solarStart < 24 &&
                definition.Parameters.TryGetValue("dayEndHour", out var solarEnd) &&
                solarEnd > 0 && solarEnd <= 24 && solarEnd > solarStart &&
                definition.ColorFrames.Count == 0,
            "descriptor.strength.lunar" =>
                definition.Parameters.Count == 3 &&
                definition.Parameters.TryGetValue("strengthModifier", out var lunarModifier) &&
                lunarModifier > 0 &&
                definition.Parameters.TryGetValue("nightStartHour", out var lunarStart) &&
                lunarStart >= 0 && lunarStart < 24 &&
                definition.Parameters.TryGetValue("nightEndHour", out var lunarEnd) &&
                lunarEnd >= 0 && lunarEnd < 24 && lunarStart != lunarEnd &&
                definition.ColorFrames.Count == 0,
            "descriptor.strength.overwhelming" =>
                definition.Parameters.Count == 2 &&
                definition.Parameters.TryGetValue("strengthModifier", out var overwhelmModifier) &&
                overwhelmModifier > 0 &&
                definition.Parameters.TryGetValue("postCastLockoutMilliseconds", out var overwhelmLockout) &&
                overwhelmLockout > 0 && overwhelmLockout <= 600_000 &&
                overwhelmLockout == Math.Truncate(overwhelmLockout) &&
                definition.ColorFrames.Count == 0,
            "descriptor.damage_tier" =>
                definition.Cost == 0 &&
                definition.Parameters.Count == 1 &&
                definition.Parameters.TryGetValue("damageTierModifier", out var damageModifier) &&
                damageModifier is >= 1 and <= 5 &&
                damageModifier == Math.Truncate(damageModifier) &&
                definition.ColorFrames.Count == 0,
            "descriptor.drain" =>
                definition.Parameters.Count == 1 &&
                definition.Parameters.TryGetValue("healFraction", out var healFraction) &&
                healFraction > 0 && healFraction <= 1 &&
                definition.ColorFrames.Count == 0,
            "action.light" =>
                definition.Parameters.Count == 4 &&
                definition.Parameters.TryGetValue("durationMilliseconds", out var lightDuration) &&
                lightDuration is >= 1 and <= 1_800_000 &&
                lightDuration == Math.Truncate(lightDuration) &&
                definition.Parameters.TryGetValue("hue", out var lightHue) &&
                lightHue is >= 0 and <= 255 && lightHue == Math.Truncate(lightHue) &&
                definition.Parameters.TryGetValue("saturation", out var lightSaturation) &&
                lightSaturation is >= 0 and <= 255 && lightSaturation == Math.Truncate(lightSaturation) &&
                definition.Parameters.TryGetValue("brightness", out var lightBrightness) &&
                lightBrightness is >= 1 and <= 31 && lightBrightness == Math.Truncate(lightBrightness),
            "action.haste" =>
                definition.Parameters.Count == 4 &&
                definition.Parameters.TryGetValue("baseDurationMilliseconds", out var baseDuration) &&
                baseDuration is >= 1 and <= 300_000 && baseDuration == Math.Truncate(baseDuration) &&
                definition.Parameters.TryGetValue("baseMovementBonusFraction", out var baseBonus) &&
                baseBonus is > 0 and <= 1 &&
                definition.Parameters.TryGetValue("movementBonusFractionPerStrength", out var bonusPerStrength) &&
                bonusPerStrength is >= 0 and <= 0.25 &&
                definition.Parameters.TryGetValue("maximumMovementBonusFraction", out var maximumBonus) &&
                maximumBonus >= baseBonus && maximumBonus <= 1,
            "action.dispel" or "action.cleanse" => definition.Parameters.Count == 0,
            "action.water_breathing" =>
                definition.Parameters.Count == 1 &&
                definition.Parameters.TryGetValue("durationMilliseconds", out var waterBreathingDuration) &&
                waterBreathingDuration is >= 1_000 and <= 1_800_000 &&
                waterBreathingDuration == Math.Truncate(waterBreathingDuration),
            "action.root" =>
                definition.Parameters.Count == 3 &&
                definition.Parameters.TryGetValue("baseDurationMilliseconds", out var rootBase) &&
                rootBase is >= 1 and <= 300_000 && rootBase == Math.Truncate(rootBase) &&
                definition.Parameters.TryGetValue("durationPerStrengthMilliseconds", out var rootScale) &&
                rootScale is >= 0 and <= 300_000 && rootScale == Math.Truncate(rootScale) &&
                definition.Parameters.TryGetValue("maximumDurationMilliseconds", out var rootMaximum) &&
                rootMaximum >= rootBase && rootMaximum <= 300_000 &&
                rootMaximum == Math.Truncate(rootMaximum),
            "action.execute" =>
                definition.Parameters.Count == 1 &&
                definition.Parameters.TryGetValue("maximumHealthFraction", out var executionFraction) &&
                executionFraction is > 0 and < 1,
            "action.mend_item" =>
                definition.Parameters.Count == 2 &&
                definition.Parameters.TryGetValue("repairMaxDurabilityFraction", out var minimumMend) &&
                minimumMend is > 0 and <= 1 &&
                definition.Parameters.TryGetValue("maximumResultDurabilityFraction", out var maximumMend) &&
                maximumMend is > 0 and <= 1 &&
                minimumMend <= maximumMend,
            "action.poison" =>
                definition.Parameters.Count == 5 &&
                definition.Parameters.TryGetValue("baseTotalDamage", out var poisonBaseDamage) &&
                poisonBaseDamage > 0 && poisonBaseDamage <= 1000 &&
                definition.Parameters.TryGetValue("damagePerStrength", out var poisonDamagePerStrength) &&
                poisonDamagePerStrength >= 0 && poisonDamagePerStrength <= 100 &&
                definition.Parameters.TryGetValue("durationMilliseconds", out var poisonDuration) &&
                poisonDuration is >= 1 and <= 300_000 &&
                poisonDuration == Math.Truncate(poisonDuration) &&
                definition.Parameters.TryGetValue("ticks", out var poisonTicks) &&
                poisonTicks is >= 1 and <= 128 &&
                poisonTicks == Math.Truncate(poisonTicks) &&
                definition.Parameters.TryGetValue("damageTier", out var poisonDamageTier) &&
                poisonDamageTier is >= 0 and <= 5 &&
                poisonDamageTier == Math.Truncate(poisonDamageTier),
            "action.thermoregulate" =>
                definition.Parameters.Count == 3 &&
                definition.Parameters.TryGetValue("baseCorrectionCelsius", out var thermoBase) &&
                thermoBase > 0 && thermoBase <= 50 &&
                definition.Parameters.TryGetValue("correctionPerStrengthCelsius", out var thermoPerStrength) &&
                thermoPerStrength >= 0 && thermoPerStrength <= 20 &&
                definition.Parameters.TryGetValue("maximumCorrectionCelsius", out var thermoMaximum) &&
                thermoMaximum >= thermoBase && thermoMaximum <= 50,
            "descriptor.area_radius" =>
                definition.Parameters.Count == 1 &&
                definition.Parameters.TryGetValue("radiusModifier", out var radiusModifier) &&
                radiusModifier > 0 &&
                radiusModifier <= 8 &&
                definition.ColorFrames.Count == 0,
            "descriptor.projectile_range" =>
                definition.Parameters.Count == 1 &&
                definition.Parameters.TryGetValue("lifetimeModifierMilliseconds", out var lifetimeModifier) &&
                lifetimeModifier > 0 &&
                lifetimeModifier == Math.Truncate(lifetimeModifier) &&
                definition.ColorFrames.Count == 0,
            "action.blink" or
            "action.shield" or
            "action.levitate" or
            "descriptor.element.fire" or
            "descriptor.element.cold" or
            "descriptor.color.static" or
            "descriptor.color.animated" or
            "action.heat_item" or
            "descriptor.element.shock" or
            "descriptor.color.rainbow" => true,
            _ => false,
        };

        // A false result names both the semantic ID and the handler, so the bad parameter set can
        // be found in the casting asset.
        if (!valid)
        {
            throw new InvalidOperationException(
                $"RunicMagic cast semantic '{definition.SemanticId}' has invalid parameters for handler '{definition.Handler}'.");
        }
    }

    /// <summary>
    /// Every projectile-based subject shares speed and lifetime rules. Speed is positive, and the
    /// base lifetime is a positive whole number of ms, with a whole-number maximum between the base
    /// and RunicHardLimits.MaximumProjectileLifetimeMilliseconds. The expected count covers the
    /// extra keys of each variant: 3 for plain projectiles, 4 for piercing with maximumEntityHits,
    /// and 5 for area with radius and includeCaster.
    /// </summary>
    private static bool HasValidProjectileParameters(CastSemanticDefinition definition, int expectedParameterCount)
    {
        return definition.Parameters.Count == expectedParameterCount &&
               definition.Parameters.TryGetValue("speed", out var speed) && speed > 0 &&
               definition.Parameters.TryGetValue("baseLifetimeMilliseconds", out var lifetime) &&
               lifetime > 0 && lifetime == Math.Truncate(lifetime) &&
               definition.Parameters.TryGetValue("maximumLifetimeMilliseconds", out var maximumLifetime) &&
               maximumLifetime >= lifetime && maximumLifetime <= RunicHardLimits.MaximumProjectileLifetimeMilliseconds && maximumLifetime == Math.Truncate(maximumLifetime) &&
               definition.ColorFrames.Count == 0;
    }

    /// <summary>
    /// Booleans are stored in the double-valued parameter map, so a flag must be exactly 0 or 1.
    /// For example, 0.5 or a missing key fails.
    /// </summary>
    private static bool HasBooleanParameter(CastSemanticDefinition definition, string key)
    {
        return definition.Parameters.TryGetValue(key, out var value) && value is 0 or 1;
    }

    /// <summary>
    /// Validates every enabled Tome against the enabled cast policy and semantic
    /// tables. This intentionally accepts narrowed policy limits while rejecting
    /// references to disabled or unsupported entries.
    /// </summary>
    private static void ValidateEnabledTomeCastingCompatibility(
        IReadOnlyCollection<TomeDefinition> tomes,
        CastingDefinitionSet casting)
    {
        // Keys are unique here because cast semantic IDs were checked for duplicates in Load
        // before this runs.
        var castDefinitions = casting.Components.ToDictionary(item => item.SemanticId, StringComparer.Ordinal);
        // First cannot fail, because ValidateCastDefinitions already required an enabled policy
        // whose Source is exactly "ancient_tome".
        var tomePolicy = casting.Policy.Sources.First(item => item.Enabled && string.Equals(item.Source, "ancient_tome", StringComparison.Ordinal));
        foreach (var tome in tomes.Where(item => item.Enabled))
        {
            // The spell totals accumulate over all effects of the tome, while the runtime counters
            // below reset for each effect.
            var spellStrongTotal = 0;
            var spellBloodTotal = 0;
            // The tome's subject must have an enabled cast component. A component present only as
            // a semantic definition, with no casting entry, is rejected here.
            if (!castDefinitions.TryGetValue(tome.SubjectId, out var subject) || !subject.Enabled)
            {
                throw new InvalidOperationException($"Enabled RunicMagic Tome '{tome.Id}' uses unsupported Subject '{tome.SubjectId}'.");
            }

            foreach (var effect in tome.Effects)
            {
                var runtimeStrongCount = 0;
                var runtimeBloodCount = 0;
                var runtimeElementCount = 0;
                // An empty allowed list means no restriction. A non-empty one must contain the
                // other side of the pairing, so the check runs both ways: the action must allow
                // the subject, and the subject must allow the action.
                if (!castDefinitions.TryGetValue(effect.ActionId, out var action) || !action.Enabled ||
                    (action.AllowedSubjectIds.Count > 0 && !action.AllowedSubjectIds.Contains(tome.SubjectId, StringComparer.Ordinal)) ||
                    (subject.AllowedActionIds.Count > 0 && !subject.AllowedActionIds.Contains(effect.ActionId, StringComparer.Ordinal)))
                {
                    throw new InvalidOperationException($"Enabled RunicMagic Tome '{tome.Id}' has an unsupported or incompatible Action '{effect.ActionId}'.");
                }

                foreach (var descriptorId in effect.DescriptorIds)
                {
                    // Descriptors are checked against both the effect's action and the tome's
                    // subject, under the same rule that an empty list allows everything.
                    if (!castDefinitions.TryGetValue(descriptorId, out var descriptor) || !descriptor.Enabled ||
                        (descriptor.AllowedActionIds.Count > 0 && !descriptor.AllowedActionIds.Contains(effect.ActionId, StringComparer.Ordinal)) ||
                        (descriptor.AllowedSubjectIds.Count > 0 && !descriptor.AllowedSubjectIds.Contains(tome.SubjectId, StringComparer.Ordinal)))
                    {
                        throw new InvalidOperationException($"Enabled RunicMagic Tome '{tome.Id}' has an unsupported or incompatible Descriptor '{descriptorId}'.");
                    }

                    // Strong and blood descriptors are counted by exact semantic ID. For example,
                    // "descriptor:power.strong" listed twice in one effect adds 2 to both that
                    // effect's count and the spell total.
                    if (string.Equals(descriptorId, "descriptor:power.strong", StringComparison.Ordinal))
                    {
                        runtimeStrongCount++;
                        spellStrongTotal++;
                    }
                    if (string.Equals(descriptorId, "descriptor:power.blood", StringComparison.Ordinal))
                    {
                        runtimeBloodCount++;
                        spellBloodTotal++;
                    }
                    // Elements are recognised by handler prefix rather than by ID, so fire, cold
                    // and shock all count toward the same limit.
                    if (descriptor.Handler.StartsWith("descriptor.element.", StringComparison.Ordinal))
                    {
                        runtimeElementCount++;
                    }
                }

                // At most one elemental descriptor is allowed per effect. Fire and cold together
                // in one effect throw, though they may appear in separate effects.
                if (runtimeElementCount > 1)
                {
                    throw new InvalidOperationException(
                        "Enabled RunicMagic Tome '" + tome.Id + "' combines multiple mutually exclusive elemental descriptors in one effect.");
                }
                // A limit of 0 disables the check. For example, with a per-effect Strong limit of
                // 2, an effect carrying three Strong descriptors throws.
                if (tomePolicy.MaximumStrongDescriptorsPerEffect > 0 && runtimeStrongCount > tomePolicy.MaximumStrongDescriptorsPerEffect)
                {
                    throw new InvalidOperationException("Enabled RunicMagic Tome '" + tome.Id + "' exceeds the configured per-effect Strong limit.");
                }
                if (tomePolicy.MaximumBloodDescriptorsPerEffect > 0 && runtimeBloodCount > tomePolicy.MaximumBloodDescriptorsPerEffect)
                {
                    throw new InvalidOperationException("Enabled RunicMagic Tome '" + tome.Id + "' exceeds the configured per-effect Blood limit.");
                }
            }

            // Whole-spell limits follow the same rule, where 0 means unlimited, and apply to the
            // totals summed across all effects.
            if (tomePolicy.MaximumStrongDescriptorsPerSpell > 0 && spellStrongTotal > tomePolicy.MaximumStrongDescriptorsPerSpell)
            {
                throw new InvalidOperationException("Enabled RunicMagic Tome '" + tome.Id + "' exceeds the configured whole-spell Strong limit.");
            }
            if (tomePolicy.MaximumBloodDescriptorsPerSpell > 0 && spellBloodTotal > tomePolicy.MaximumBloodDescriptorsPerSpell)
            {
                throw new InvalidOperationException("Enabled RunicMagic Tome '" + tome.Id + "' exceeds the configured whole-spell Blood limit.");
            }
            // The cost is computed only after every referenced ID has been proved present, so the
            // dictionary lookups inside CalculateConfiguredTomeCost cannot miss. A
            // MaximumSpellCost of 0 means no cap.
            var spellCost = CalculateConfiguredTomeCost(tome, castDefinitions);
            if (tomePolicy.MaximumSpellCost > 0 && spellCost > tomePolicy.MaximumSpellCost)
            {
                throw new InvalidOperationException("Enabled RunicMagic Tome '" + tome.Id + "' exceeds the configured Ancient Tome spell-cost limit.");
            }
        }
    }

    /// <summary>
    /// Folds the subject, then each effect's action and descriptors, into three accumulators, and
    /// returns additive × multiplier + postAdditive. For example, with additive costs 2 and 3, a
    /// multiplicative 1.5 and a post_additive 1, the result is (2 + 3) × 1.5 + 1 = 8.5.
    /// </summary>
    private static double CalculateConfiguredTomeCost(
        TomeDefinition tome,
        IReadOnlyDictionary<string, CastSemanticDefinition> castDefinitions)
    {
        double additive = 0;
        double multiplier = 1;
        double postAdditive = 0;
        // Indexing throws if an ID is missing, and is called only after
        // ValidateEnabledTomeCastingCompatibility has checked every ID of the tome.
        ApplyConfiguredCost(castDefinitions[tome.SubjectId], ref additive, ref multiplier, ref postAdditive);
        foreach (var effect in tome.Effects)
        {
            ApplyConfiguredCost(castDefinitions[effect.ActionId], ref additive, ref multiplier, ref postAdditive);
            foreach (var descriptorId in effect.DescriptorIds)
            {
                ApplyConfiguredCost(castDefinitions[descriptorId], ref additive, ref multiplier, ref postAdditive);
            }
        }
        return additive * multiplier + postAdditive;
    }

    private static void ApplyConfiguredCost(
        CastSemanticDefinition definition,
        ref double additive,
        ref double multiplier,
        ref double postAdditive)
    {
        // Adds the cost into whichever accumulator its type selects. An unrecognised cost type
        // throws instead of being silently ignored.
        switch (definition.CostType)
        {
            case "additive":
                additive += definition.Cost;
                break;
            case "multiplicative":
                multiplier *= definition.Cost;
                break;
            case "post_additive":
                postAdditive += definition.Cost;
                break;
            default:
                throw new InvalidOperationException("Unknown RunicMagic cost type '" + definition.CostType + "'.");
        }
    }

    /// <summary>
    /// Checks tome and fragment references against the semantic components. Enabled entries may
    /// reference only enabled components, while disabled entries may reference any known component,
    /// so content can be switched off without deleting its links.
    /// </summary>
    private static void ValidateDiscoveryDefinitions(
        IReadOnlyCollection<TomeDefinition> tomes,
        IReadOnlyCollection<FragmentDefinition> fragments,
        IReadOnlyCollection<SemanticComponentDefinition> subjects,
        IReadOnlyCollection<SemanticComponentDefinition> actions,
        IReadOnlyCollection<SemanticComponentDefinition> descriptors,
        IReadOnlyCollection<SemanticComponentDefinition> operators)
    {
        // "All" sets include disabled components and serve disabled discovery entries; "enabled"
        // sets serve enabled ones.
        var allSubjects = subjects.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        var allActions = actions.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        var allDescriptors = descriptors.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        var enabledSubjects = subjects.Where(item => item.Enabled).Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        var enabledActions = actions.Where(item => item.Enabled).Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        var enabledDescriptors = descriptors.Where(item => item.Enabled).Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        // Fragments can name operators as well, so the combined sets add operator IDs. Tomes are
        // never checked against operators.
        var allSemanticIds = allSubjects
            .Concat(allActions)
            .Concat(allDescriptors)
            .Concat(operators.Select(item => item.Id))
            .ToHashSet(StringComparer.Ordinal);
        var enabledSemanticIds = enabledSubjects
            .Concat(enabledActions)
            .Concat(enabledDescriptors)
            .Concat(operators.Where(item => item.Enabled).Select(item => item.Id))
            .ToHashSet(StringComparer.Ordinal);

        foreach (var tome in tomes)
        {
            // The tome ID must start with "tome:", its tier must be 1 to 4, and its weight must be
            // finite and positive. These apply whether the tome is enabled or not.
            ValidateDiscoveryEntry(tome.Id, "tome:", tome.DiscoveryTier, tome.Weight);
            var subjectIds = tome.Enabled ? enabledSubjects : allSubjects;
            var actionIds = tome.Enabled ? enabledActions : allActions;
            var descriptorIds = tome.Enabled ? enabledDescriptors : allDescriptors;
            // Every tome needs a valid subject and at least one effect; a tome with an empty
            // effect list is rejected.
            if (!subjectIds.Contains(tome.SubjectId) || tome.Effects == null || tome.Effects.Count == 0)
            {
                throw new InvalidOperationException($"RunicMagic tome '{tome.Id}' has an invalid Subject or no effects.");
            }

            foreach (var effect in tome.Effects)
            {
                // Null effects and null descriptor lists are rejected. An empty descriptor list is
                // allowed, so an effect may consist of an action alone.
                if (effect == null || !actionIds.Contains(effect.ActionId) ||
                    effect.DescriptorIds == null || effect.DescriptorIds.Any(id => !descriptorIds.Contains(id)))
                {
                    throw new InvalidOperationException(
                        $"RunicMagic tome '{tome.Id}' references an invalid Action or Descriptor.");
                }
            }
        }

        foreach (var fragment in fragments)
        {
            ValidateDiscoveryEntry(fragment.Id, "fragment:", fragment.DiscoveryTier, fragment.Weight);
            // For example, an enabled fragment that names a disabled component fails, while the
            // same fragment with Enabled false passes.
            var validSemanticIds = fragment.Enabled ? enabledSemanticIds : allSemanticIds;
            if (!validSemanticIds.Contains(fragment.SemanticId))
            {
                throw new InvalidOperationException(
                    $"RunicMagic fragment '{fragment.Id}' references unknown semantic ID '{fragment.SemanticId}'.");
            }
        }
    }

    /// <summary>
    /// Shared by tomes and fragments: the ID must carry the given prefix, the tier must be 1 to 4,
    /// and the weight must be finite and positive. For example, "fragment:fire" with tier 0 fails
    /// on the tier.
    /// </summary>
    private static void ValidateDiscoveryEntry(string id, string requiredPrefix, int discoveryTier, double weight)
    {
        if (string.IsNullOrWhiteSpace(id) || !id.StartsWith(requiredPrefix, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"RunicMagic discovery ID '{id}' must begin with '{requiredPrefix}'.");
        }
        if (discoveryTier is < 1 or > 4 || !double.IsFinite(weight) || weight <= 0)
        {
            throw new InvalidOperationException(
                $"RunicMagic discovery entry '{id}' has an invalid tier or weight.");
        }
    }

    /// <summary>
    /// Checks each generator's version, code, type and default flag, then each binding's target
    /// generator, semantic ID, part limits and static token.
    /// </summary>
    private static void ValidateGenerators(IReadOnlyCollection<TokenGeneratorDefinition> generators, IReadOnlyCollection<GeneratorBindingDefinition> bindings, IEnumerable<string> semanticIds)
    {
        // Blank codes are left out, so a binding that names an empty generator code fails the
        // unknown-generator check.
        var generatorCodes = generators.Select(item => item.Code).Where(code => !string.IsNullOrWhiteSpace(code)).ToHashSet(StringComparer.Ordinal);
        var semanticIdSet = semanticIds.ToHashSet(StringComparer.Ordinal);
        // This lookup relies on the uniqueness check in Load having rejected duplicate non-blank
        // generator codes.
        var generatorsByCode = generators.ToDictionary(generator => generator.Code, StringComparer.Ordinal);
        foreach (var generator in generators)
        {
            if (generator.SchemaVersion != 1)
            {
                throw new InvalidOperationException($"RunicMagic generator '{generator.Code}' uses unsupported schema version {generator.SchemaVersion}.");
            }
            if (string.IsNullOrWhiteSpace(generator.Code))
            {
                throw new InvalidOperationException("RunicMagic generator codes cannot be empty.");
            }
            // Only the two generator types "mixed_groups" and "static_token" are accepted.
            if (generator.Type != "mixed_groups" && generator.Type != "static_token")
            {
                throw new InvalidOperationException($"Unsupported RunicMagic generator type '{generator.Type}' on '{generator.Code}'.");
            }
            // The single default generator, required in Load, must be "mixed_groups", since a
            // static_token generator cannot be the default.
            if (generator.IsDefault && generator.Type == "static_token")
            {
                throw new InvalidOperationException("A static_token generator cannot be the default generator.");
            }
        }
        foreach (var binding in bindings)
        {
            if (string.IsNullOrWhiteSpace(binding.SemanticId))
            {
                throw new InvalidOperationException("RunicMagic binding semantic IDs cannot be empty.");
            }
            // This check runs before the generatorsByCode lookup below, so that lookup only sees
            // codes known to exist.
            if (!generatorCodes.Contains(binding.Generator))
            {
                throw new InvalidOperationException($"RunicMagic binding '{binding.SemanticId}' references unknown generator '{binding.Generator}'.");
            }
            if (!semanticIdSet.Contains(binding.SemanticId))
            {
                throw new InvalidOperationException($"RunicMagic binding references unknown semantic ID '{binding.SemanticId}'.");
            }
            // Part limits are optional. When both are set, the minimum may not exceed the maximum;
            // for example, minParts 3 with maxParts 2 fails.
            if (binding.MinParts.HasValue && binding.MaxParts.HasValue && binding.MinParts.Value > binding.MaxParts.Value)
            {
                throw new InvalidOperationException($"RunicMagic binding '{binding.SemanticId}' has minParts greater than maxParts.");
            }
            // Because && binds tighter than ||, each limit is tested on its own. A limit that is
            // set must be at least 1, and an unset limit is ignored.
            if (binding.MinParts.HasValue && binding.MinParts.Value < 1 || binding.MaxParts.HasValue && binding.MaxParts.Value < 1)
            {
                throw new InvalidOperationException($"RunicMagic binding '{binding.SemanticId}' must use positive part limits.");
            }
            // Bindings to a static_token generator must supply a non-empty token with no
            // whitespace anywhere. For example, "fire rune" is rejected. Bindings to mixed_groups
            // generators ignore StaticToken.
            if (generatorsByCode[binding.Generator].Type == "static_token" &&
                (string.IsNullOrWhiteSpace(binding.StaticToken) || binding.StaticToken.Any(char.IsWhiteSpace)))
            {
                throw new InvalidOperationException($"Static RunicMagic binding '{binding.SemanticId}' requires a valid staticToken.");
            }
        }
    }

    /// <summary>
    /// Checks the prefix, the discovery tier from 1 to 4, and that exceptional components are
    /// always tier 4. For example, an exceptional component at tier 3 fails.
    /// </summary>
    private static void ValidateSemanticComponents(string requiredPrefix, IReadOnlyCollection<SemanticComponentDefinition> components)
    {
        foreach (var component in components)
        {
            if (string.IsNullOrWhiteSpace(component.Id) || !component.Id.StartsWith(requiredPrefix, StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"RunicMagic semantic ID '{component.Id}' must begin with '{requiredPrefix}'.");
            }
            if (component.DiscoveryTier is < 1 or > 4)
            {
                throw new InvalidOperationException($"RunicMagic semantic ID '{component.Id}' has an invalid discovery tier.");
            }
            if (component.Exceptional && component.DiscoveryTier != 4)
            {
                throw new InvalidOperationException($"RunicMagic semantic ID '{component.Id}' is exceptional but is not discovery tier 4.");
            }
        }
    }

    /// <summary>
    /// Loads one component category, requires version 1 and a non-null component list in every
    /// file, then flattens the files into one list in asset order.
    /// </summary>
    private static List<SemanticComponentDefinition> LoadComponentSets(ICoreAPI api, string path, string label)
    {
        var sets = LoadAssets<SemanticComponentSet>(api, path);
        ValidateSchemaVersions(label, sets.Select(set => set.SchemaVersion));
        if (sets.Any(set => set.Components == null))
        {
            throw new InvalidOperationException($"RunicMagic {label} configuration is missing a component list.");
        }

        return sets.SelectMany(set => set.Components).ToList();
    }

    /// <summary>
    /// Every version must be exactly 1. FirstOrDefault returns 0 both when no version differs from
    /// 1 and when the first mismatch is itself 0. The first check therefore catches non-zero
    /// mismatches, and the second pass catches a 0 that the first could not tell apart from no
    /// mismatch.
    /// </summary>
    private static void ValidateSchemaVersions(string label, IEnumerable<int> schemaVersions)
    {
        var unsupportedVersion = schemaVersions.FirstOrDefault(version => version != 1);
        if (unsupportedVersion is not 0)
        {
            throw new InvalidOperationException($"RunicMagic {label} uses unsupported schema version {unsupportedVersion}.");
        }
        // A set with no SchemaVersion in its JSON would carry 0 here, and this pass rejects it.
        // For example, versions [1, 0] pass the first test and fail this one.
        if (schemaVersions.Any(version => version == 0))
        {
            throw new InvalidOperationException($"RunicMagic {label} uses unsupported schema version 0.");
        }
    }

    /// <summary>
    /// Returns one deserialized object per asset found under the path, in the order the asset
    /// manager yields them. An empty folder gives an empty list, which the callers then judge
    /// against their required set counts.
    /// </summary>
    private static List<T> LoadAssets<T>(ICoreAPI api, string path)
    {
        var values = new List<T>();
        // Only assets in the runicmagic domain are read, so files from other domains under the
        // same path are not included.
        foreach (var asset in api.Assets.GetMany(path, "runicmagic", true))
        {
            try
            {
                // Any deserialization failure is rethrown with the asset location and the original
                // exception attached, so the log names the broken file.
                var value = asset.ToObject<T>();
                values.Add(value);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException($"Failed to load RunicMagic asset '{asset.Location}'.", exception);
            }
        }

        return values;
    }

    /// <summary>
    /// Throws on the first value that occurs more than once under ordinal, case-sensitive
    /// comparison. Blank values are ignored here and left to the category validators. For example,
    /// ["a", "A", "a"] reports 'a', while ["", ""] passes.
    /// </summary>
    private static void ValidateUnique(string label, IEnumerable<string> values)
    {
        var duplicate = values.Where(value => !string.IsNullOrWhiteSpace(value))
            .GroupBy(value => value, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate != null)
        {
            throw new InvalidOperationException($"Duplicate RunicMagic {label}: '{duplicate.Key}'.");
        }
    }
}
