/*
 * Turns inscription text or lists of semantic IDs into requirement plans, and checks item stacks
 * against those plans. The constructor indexes the enabled source, tier, semantic and material
 * definitions once. Each plan builder validates its IDs against the lexicon and semantic registry,
 * then passes them to BuildSemanticRequirements, which collects tier and per-semantic requirements
 * filtered by accepted kinds; inscription plans also get the source's own requirements in front.
 * Material checks resolve an ItemStack into material selections and match them to requirements by
 * role, tier and tags. Reagent switches are read from the server config on every call, so config
 * changes affect later plans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RunicMagic.Casting.Model;
using RunicMagic.Core;
using RunicMagic.Core.Configuration;
using RunicMagic.Inscription.Model;
using RunicMagic.Language.Model;
using RunicMagic.Language.SpellSyntax;
using RunicMagic.Magic.Semantics;
using Vintagestory.API.Common;

namespace RunicMagic.Inscription.Services;

public sealed class InscriptionRequirementRegistry
{
    private readonly InscriptionDefinitionSet definitions;
    private readonly WorldLexicon lexicon;
    private readonly SpellCodec spellCodec;
    private readonly SemanticRegistry semanticRegistry;
    /// <summary>
    /// Enabled source definitions keyed by the profile's PolicyCode; disabled entries never reach
    /// this lookup.
    /// </summary>
    private readonly Dictionary<string, InscriptionSourceRequirementDefinition> sources;
    private readonly Dictionary<int, InscriptionTierRequirementDefinition> tierRequirements;
    private readonly Dictionary<string, InscriptionSemanticRequirementDefinition> semantics;
    private readonly Dictionary<string, InscriptionMaterialProfileDefinition> materials;

    public InscriptionRequirementRegistry(InscriptionDefinitionSet definitions, WorldLexicon lexicon, SpellCodec spellCodec, SemanticRegistry semanticRegistry)
    {
        this.definitions = definitions ?? throw new ArgumentNullException(nameof(definitions));
        this.lexicon = lexicon ?? throw new ArgumentNullException(nameof(lexicon));
        this.spellCodec = spellCodec ?? throw new ArgumentNullException(nameof(spellCodec));
        this.semanticRegistry = semanticRegistry ?? throw new ArgumentNullException(nameof(semanticRegistry));
        // Disabled entries are filtered out before ToDictionary, so only duplicate keys among
        // enabled entries make the constructor throw.
        sources = definitions.Sources.Where(static item => item.Enabled).ToDictionary(static item => item.Source, StringComparer.Ordinal);
        // Keyed by semantic discovery tier; BuildSemanticRequirements looks up each semantic's
        // DiscoveryTier here.
        tierRequirements = definitions.TierRequirements.Where(static item => item.Enabled).ToDictionary(static item => item.SemanticTier);
        semantics = definitions.Semantics.Where(static item => item.Enabled).ToDictionary(static item => item.SemanticId, StringComparer.Ordinal);
        materials = definitions.Materials.Where(static item => item.Enabled).ToDictionary(static item => item.Id, StringComparer.Ordinal);
    }

    public InscriptionDefinitionSet Definitions => definitions;

    /// <summary>
    /// Reports every expected failure through detail and a false result; the plan holds the
    /// normalized text, the semantic IDs in written order, and the requirements.
    /// </summary>
    public bool TryBuildPlan(CastSourceProfileKind sourceKind, string inscriptionText, out InscriptionRequirementPlan? plan, out string? detail)
    {
        plan = null;
        detail = null;
        CastSourceProfile profile;
        try
        {
            // An unknown kind surfaces as ArgumentOutOfRangeException, which is turned into a
            // false result.
            profile = CastSourceProfiles.Get(sourceKind);
        }
        catch (ArgumentOutOfRangeException)
        {
            detail = "Unknown RunicMagic inscription source profile.";
            return false;
        }
        // Both conditions are required here; TryBuildSemanticInscriptionPlan checks only the
        // authority.
        if (!profile.UsesWrittenSpellBinding || profile.Authority != InscriptionAuthorityKind.PlayerWritten)
        {
            detail = "This cast source is not a player-authored inscription medium.";
            return false;
        }

        // Whitespace runs collapse to single spaces, so "a   b " becomes "a b" and the 4096 limit
        // counts the normalized length.
        string text = NormalizeInscription(inscriptionText);
        if (text.Length == 0 || text.Length > 4096)
        {
            detail = "The inscription text is empty or exceeds the configured observation limit.";
            return false;
        }

        // Parsing checks that the text is a valid spell; mapping the tokens to semantics is a
        // separate step after it.
        SpellParseResult parsed = spellCodec.Parse(text);
        if (!parsed.Success || parsed.Spell is null)
        {
            detail = parsed.Detail ?? "The inscription is not a valid spell.";
            return false;
        }

        // Duplicates and order are kept so BuildSemanticRequirements can count how often each
        // semantic occurs.
        string[] ids = text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        List<string> semanticIds = new(ids.Length);
        foreach (string id in ids)
        {
            if (!lexicon.TryGetSemantic(id, out string? semantic))
            {
                detail = $"The inscription contains unknown world token '{id}'.";
                return false;
            }
            semanticIds.Add(semantic);
        }

        // Inscription plans accept only these two kinds; reagent-role entries are still dropped
        // when their kind is disabled.
        HashSet<string> defaultKinds = new(StringComparer.Ordinal) { "inscriptionInk", "inscriptionConsume" };
        List<InscriptionRequirementSpec> requirements = BuildSemanticRequirements(semanticIds, defaultKinds);
        // Source requirements go first with an occurrence count of 1 and no semantic. When no
        // source definition matches, the plan holds only the semantic requirements.
        if (sources.TryGetValue(profile.PolicyCode, out InscriptionSourceRequirementDefinition? sourceDefinition))
        {
            requirements.InsertRange(0, sourceDefinition.Requirements.Where(IsInscriptionRequirement).Where(IsRequirementEnabled).Select(item => ToSpec(item, 1, null, null)));
        }
        plan = new InscriptionRequirementPlan(sourceKind, text, semanticIds, requirements);
        return true;
    }

    /// <summary>
    /// Takes semantic IDs directly rather than parsed text, and rebuilds the token text from the
    /// lexicon.
    /// </summary>
    public bool TryBuildSemanticInscriptionPlan(CastSourceProfileKind sourceKind, IReadOnlyList<string> literalSemanticIds, out InscriptionRequirementPlan? plan, out string? detail)
    {
        ArgumentNullException.ThrowIfNull(literalSemanticIds);
        plan = null;
        detail = null;
        CastSourceProfile profile;
        try
        {
            profile = CastSourceProfiles.Get(sourceKind);
        }
        catch (ArgumentOutOfRangeException)
        {
            detail = "Unknown RunicMagic inscription source profile.";
            return false;
        }
        if (profile.Authority != InscriptionAuthorityKind.PlayerWritten)
        {
            detail = "This source is not a player-authored inscription medium.";
            return false;
        }
        if (literalSemanticIds.Count == 0)
        {
            detail = "The semantic inscription is empty.";
            return false;
        }

        List<string> semanticIds = new(literalSemanticIds.Count);
        List<string> tokens = new(literalSemanticIds.Count);
        foreach (string semanticId in literalSemanticIds)
        {
            if (string.IsNullOrWhiteSpace(semanticId))
            {
                detail = "The semantic inscription contains an empty semantic ID.";
                return false;
            }

            // The result is discarded; this call only validates the ID, and any exception it
            // throws is not caught here.
            semanticRegistry.GetRequired(semanticId);
            if (!lexicon.TryGetToken(semanticId, out string? token))
            {
                detail = $"The semantic inscription references '{semanticId}' without a world token.";
                return false;
            }

            semanticIds.Add(semanticId);
            tokens.Add(token);
        }

        HashSet<string> defaultKinds = new(StringComparer.Ordinal) { "inscriptionInk", "inscriptionConsume" };
        List<InscriptionRequirementSpec> requirements = BuildSemanticRequirements(semanticIds, defaultKinds);
        if (sources.TryGetValue(profile.PolicyCode, out InscriptionSourceRequirementDefinition? sourceDefinition))
        {
            requirements.InsertRange(0, sourceDefinition.Requirements
                .Where(IsInscriptionRequirement)
                .Where(IsRequirementEnabled)
                .Select(item => ToSpec(item, 1, null, null)));
        }

        // Joining with single spaces gives the same normalized form that TryBuildPlan stores.
        plan = new InscriptionRequirementPlan(sourceKind, string.Join(' ', tokens), semanticIds, requirements);
        return true;
    }

    /// <summary>
    /// The tool is retained, not consumed, so quantity is ignored and only ink requirements are
    /// checked. One matching selection is enough for each requirement. A null tool resolves to no
    /// selections, so every ink requirement is reported missing; a plan with no ink requirements
    /// passes.
    /// </summary>
    public InscriptionMaterialValidationResult ValidateRetainedWritingTool(InscriptionRequirementPlan plan, ItemStack? writingTool)
    {
        ArgumentNullException.ThrowIfNull(plan);
        InscriptionMaterialSelection[] materials = ResolveItemStack(writingTool).ToArray();
        string[] missing = plan.Requirements
            .Where(static item => item.Kind == "inscriptionInk")
            .Where(requirement => !materials.Any(selection => Satisfies(selection, requirement)))
            .Select(static requirement => requirement.Id)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return new InscriptionMaterialValidationResult(missing.Length == 0, missing);
    }

    /// <summary>
    /// Throws instead of returning a detail, and does not run the spell parser; each token only has
    /// to map to a registered semantic.
    /// </summary>
    public CastRequirementPlan BuildCastRequirementPlan(CastSourceProfileKind sourceKind, string tokenText)
    {
        string text = NormalizeInscription(tokenText);
        if (text.Length == 0 || text.Length > 4096)
        {
            throw new InvalidOperationException("The cast text is empty or exceeds the configured observation limit.");
        }
        string[] ids = text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        List<string> semanticIds = new(ids.Length);
        foreach (string id in ids)
        {
            if (!lexicon.TryGetSemantic(id, out string? semantic))
            {
                throw new InvalidOperationException($"The cast contains unknown world token '{id}'.");
            }
            semanticRegistry.GetRequired(semantic);
            semanticIds.Add(semantic);
        }
        // Starts empty, so with reagent requirements disabled no requirements are collected and
        // the cooldown reduction is 0.
        HashSet<string> acceptedKinds = new(StringComparer.Ordinal);
        if (IsRequirementKindEnabled("presenceCatalyst"))
        {
            acceptedKinds.Add("presenceCatalyst");
        }
        // Optional cast reagents apply only to sources that use them (none at present), and only
        // if the server enables them.
        if (SourceUsesOptionalCastReagents(sourceKind) && IsRequirementKindEnabled("optionalCastReagent"))
        {
            acceptedKinds.Add("optionalCastReagent");
        }
        List<InscriptionRequirementSpec> requirements = BuildSemanticRequirements(semanticIds, acceptedKinds);
        InscriptionRequirementSpec[] mandatory = requirements.Where(static item => item.Kind == "presenceCatalyst").ToArray();
        InscriptionRequirementSpec[] optional = requirements.Where(static item => item.Kind == "optionalCastReagent").ToArray();
        // Each optional reagent contributes occurrences (at least 1) times its percent (negatives
        // count as 0), and the sum is capped. For example, 3×10 plus 1×25 gives 55, capped to 50
        // when no server config exists.
        double cooldownReduction = Math.Min(
            RunicMagicRuntime.ServerConfig?.Casting.OptionalReagentCooldownReductionCapPercent ?? 50d,
            optional.Sum(static item => Math.Max(1, item.LiteralOccurrences) * Math.Max(0d, item.CooldownReductionPercent)));
        return new CastRequirementPlan(sourceKind, semanticIds, mandatory, optional, cooldownReduction);
    }

    /// <summary>
    /// Blank IDs and duplicates are dropped while keeping first-seen order, so every semantic is
    /// counted once.
    /// </summary>
    public KnowledgeAcquireRequirementPlan BuildKnowledgeAcquirePlan(IEnumerable<string> semanticIds)
    {
        ArgumentNullException.ThrowIfNull(semanticIds);
        string[] ordered = semanticIds.Where(static id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray();
        foreach (string semanticId in ordered)
        {
            semanticRegistry.GetRequired(semanticId);
            if (!lexicon.TryGetToken(semanticId, out _))
            {
                throw new InvalidOperationException($"Knowledge acquisition references semantic '{semanticId}' without a world token.");
            }
        }

        HashSet<string> acceptedKinds = new(StringComparer.Ordinal);
        if (IsRequirementKindEnabled("knowledgeAcquireConsume"))
        {
            acceptedKinds.Add("knowledgeAcquireConsume");
        }

        List<InscriptionRequirementSpec> requirements = BuildSemanticRequirements(ordered, acceptedKinds);
        return new KnowledgeAcquireRequirementPlan(ordered, requirements);
    }

    /// <summary>
    /// Groups the IDs in order of first appearance, so "x x y" yields x with two occurrences, then
    /// y. For each semantic, the tier's requirements are added first, then the semantic's own
    /// requirements; a tier entry is skipped when the semantic defines an entry of the same kind.
    /// </summary>
    private List<InscriptionRequirementSpec> BuildSemanticRequirements(IReadOnlyList<string> literalSemanticIds, IReadOnlySet<string> acceptedKinds)
    {
        List<InscriptionRequirementSpec> requirements = new();
        foreach (IGrouping<string, string> group in literalSemanticIds.GroupBy(static id => id, StringComparer.Ordinal).ToArray())
        {
            string semanticId = group.Key;
            int occurrences = group.Count();
            int semanticTier = semanticRegistry.GetRequired(semanticId).DiscoveryTier;
            // A missing definition leaves semanticDefinition null, which gives an empty override
            // set and no semantic-specific requirements.
            semantics.TryGetValue(semanticId, out InscriptionSemanticRequirementDefinition? semanticDefinition);
            // Only accepted and enabled entries count as overrides, so a disabled semantic reagent
            // does not suppress the tier's entry of that kind.
            HashSet<string> semanticOverrideKinds = semanticDefinition?.Requirements
                .Where(item => acceptedKinds.Contains(item.Kind) && IsRequirementEnabled(item))
                .Select(static item => item.Kind)
                .ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>(StringComparer.Ordinal);

            // Example: tier 2 defines ink and consume, and the semantic defines consume, so the
            // result is the tier's ink plus the semantic's consume.
            if (tierRequirements.TryGetValue(semanticTier, out InscriptionTierRequirementDefinition? tierDefinition))
            {
                requirements.AddRange(tierDefinition.Requirements
                    .Where(item => acceptedKinds.Contains(item.Kind) && IsRequirementEnabled(item) && !semanticOverrideKinds.Contains(item.Kind))
                    .Select(item => ToSpec(item, occurrences, semanticId, semanticTier)));
            }

            if (semanticDefinition is not null)
            {
                requirements.AddRange(semanticDefinition.Requirements
                    .Where(item => acceptedKinds.Contains(item.Kind) && IsRequirementEnabled(item))
                    .Select(item => ToSpec(item, occurrences, semanticId, semanticTier)));
            }
        }
        return requirements;
    }

    /// <summary>
    /// Assigns materials greedily. Requirements with more tags, then a higher minimum tier, are
    /// handled first, so specific requirements claim materials before generic ones. Each
    /// requirement takes the first selection, in input order, that has enough remaining quantity.
    /// </summary>
    public InscriptionMaterialValidationResult ValidateMaterials(InscriptionRequirementPlan plan, IEnumerable<InscriptionMaterialSelection> selectedMaterials)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(selectedMaterials);
        InscriptionMaterialSelection[] materials = selectedMaterials.ToArray();
        // Remaining quantity per selection; negative quantities count as zero.
        int[] available = materials.Select(static selection => Math.Max(0, selection.AvailableQuantity)).ToArray();
        List<string> missing = [];
        foreach (InscriptionRequirementSpec requirement in plan.Requirements.OrderByDescending(static item => item.RequiredTags.Count).ThenByDescending(static item => item.MinimumTier))
        {
            // A consuming requirement needs occurrences times the per-occurrence quantity, each at
            // least 1; 2 occurrences × 3 needs 6, and checked throws OverflowException on
            // overflow. A non-consuming requirement needs only 1 and deducts nothing.
            int requiredTotal = requirement.ConsumeOnInscription
                ? checked(Math.Max(1, requirement.LiteralOccurrences) * Math.Max(1, requirement.QuantityPerOccurrence))
                : 1;
            int selectedIndex = -1;
            for (int index = 0; index < materials.Length; index++)
            {
                if (available[index] >= requiredTotal && Satisfies(materials[index], requirement))
                {
                    selectedIndex = index;
                    break;
                }
            }
            if (selectedIndex < 0)
            {
                missing.Add(requirement.Id);
                continue;
            }
            if (requirement.ConsumeOnInscription)
            {
                // Deducting here means a later requirement cannot reuse the same units; a
                // selection holding 10 has 4 left after a requirement of 6.
                available[selectedIndex] -= requiredTotal;
            }
        }
        // A requirement ID can appear more than once in a plan, so missing IDs are deduplicated.
        string[] uniqueMissing = missing.Distinct(StringComparer.Ordinal).ToArray();
        return new InscriptionMaterialValidationResult(uniqueMissing.Length == 0, uniqueMissing);
    }

    /// <summary>
    /// Builds a plan for each text; texts that fail to plan add the marker
    /// "invalid-inscription-plan" instead of stopping the check. An empty text collection passes.
    /// </summary>
    public InscriptionMaterialValidationResult ValidateRetainedWritingTool(CastSourceProfileKind sourceKind, IEnumerable<string> inscriptionTexts, ItemStack? writingTool)
    {
        ArgumentNullException.ThrowIfNull(inscriptionTexts);
        List<string> missing = [];
        InscriptionMaterialSelection[] materials = ResolveItemStack(writingTool).ToArray();
        foreach (string text in inscriptionTexts)
        {
            if (!TryBuildPlan(sourceKind, text, out InscriptionRequirementPlan? plan, out _) || plan is null)
            {
                missing.Add("invalid-inscription-plan");
                continue;
            }
            foreach (InscriptionRequirementSpec requirement in plan.Requirements.Where(static item => item.Kind == "inscriptionInk"))
            {
                if (!materials.Any(selection => Satisfies(selection, requirement)))
                {
                    missing.Add(requirement.Id);
                }
            }
        }
        string[] uniqueMissing = missing.Distinct(StringComparer.Ordinal).ToArray();
        return new InscriptionMaterialValidationResult(uniqueMissing.Length == 0, uniqueMissing);
    }

    /// <summary>
    /// The selection gets quantity 1. An unknown or disabled profile returns false and leaves
    /// selection null.
    /// </summary>
    public bool TryCreateSelection(string profileId, out InscriptionMaterialSelection selection)
    {
        selection = default!;
        if (!materials.TryGetValue(profileId, out InscriptionMaterialProfileDefinition? definition)) return false;
        selection = new InscriptionMaterialSelection(definition.Id, definition.Role, definition.Tier, definition.Tags.ToHashSet(StringComparer.Ordinal), 1);
        return true;
    }

    /// <summary>
    /// One stack can match several profiles, and each match carries the whole stack size as its
    /// available quantity.
    /// </summary>
    public IReadOnlyList<InscriptionMaterialSelection> ResolveItemStack(ItemStack? itemStack)
    {
        CollectibleObject? collectible = itemStack?.Collectible;
        if (collectible is null) return [];
        // A collectible without a code gives an empty string, which only patterns such as "*" can
        // match.
        string code = collectible.Code?.ToString() ?? string.Empty;
        List<InscriptionMaterialSelection> selections = [];
        foreach (InscriptionMaterialProfileDefinition material in materials.Values)
        {
            // A profile with no code patterns accepts any code.
            if (material.CodePatterns.Count > 0 && !material.CodePatterns.Any(pattern => MatchesCodePattern(code, pattern))) continue;
            // Each listed attribute's bool value must equal the expected value; when Attributes is
            // null, the comparison treats the attribute as false.
            if (!material.RequiredCollectibleAttributes.All(pair => (collectible.Attributes?[pair.Key].AsBool() == true) == pair.Value)) continue;
            selections.Add(new InscriptionMaterialSelection(material.Id, material.Role, material.Tier, material.Tags.ToHashSet(StringComparer.Ordinal), itemStack!.StackSize));
        }
        return selections;
    }

    public bool MaterialSatisfies(InscriptionMaterialSelection material, InscriptionRequirementSpec requirement)
    {
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(requirement);
        return Satisfies(material, requirement);
    }

    /// <summary>
    /// Requires an exact role match and at least the minimum tier; a requirement with no tags
    /// matches on role and tier alone.
    /// </summary>
    private static bool Satisfies(InscriptionMaterialSelection material, InscriptionRequirementSpec requirement)
        => string.Equals(material.Role, requirement.Role, StringComparison.Ordinal)
           && material.Tier >= requirement.MinimumTier
           && requirement.RequiredTags.All(material.Tags.Contains);

    /// <summary>
    /// Supports at most one '*' wildcard; a pattern with two or more never matches. The length
    /// check stops prefix and suffix from overlapping: "ab*ba" does not match "aba" because 3 &lt;
    /// 4.
    /// </summary>
    private static bool MatchesCodePattern(string code, string pattern)
    {
        string normalized = pattern.Trim();
        int wildcard = normalized.IndexOf('*', StringComparison.Ordinal);
        if (wildcard < 0) return string.Equals(code, normalized, StringComparison.Ordinal);
        if (normalized.IndexOf('*', wildcard + 1) >= 0) return false;
        string prefix = normalized[..wildcard];
        string suffix = normalized[(wildcard + 1)..];
        return code.StartsWith(prefix, StringComparison.Ordinal)
            && code.EndsWith(suffix, StringComparison.Ordinal)
            && code.Length >= prefix.Length + suffix.Length;
    }

    /// <summary>
    /// Source-level requirements pass a null semantic and tier; semantic requirements carry the
    /// semantic ID, its tier, and its occurrence count.
    /// </summary>
    private static InscriptionRequirementSpec ToSpec(InscriptionRequirementDefinition definition, int literalOccurrences, string? semanticId, int? semanticTier)
        => new(
        definition.Id,
        definition.Kind,
        definition.Role,
        definition.RequiredTags,
        definition.MinimumTier,
        definition.ConsumeOnInscription,
        definition.QuantityPerOccurrence,
        definition.CooldownReductionPercent,
        literalOccurrences,
        semanticId,
        semanticTier);

    private static bool IsInscriptionRequirement(InscriptionRequirementDefinition definition)
        => definition.Kind is "inscriptionInk" or "inscriptionConsume";

    /// <summary>
    /// Roles other than "reagent" are always kept; reagent-role entries depend on whether their
    /// kind is enabled.
    /// </summary>
    private static bool IsRequirementEnabled(InscriptionRequirementDefinition definition)
        => !string.Equals(definition.Role, "reagent", StringComparison.Ordinal)
           || IsRequirementKindEnabled(definition.Kind);

    /// <summary>
    /// The master reagent switch disables every kind. Kinds without their own switch, such as
    /// "inscriptionInk", follow only the master switch.
    /// </summary>
    private static bool IsRequirementKindEnabled(string kind)
    {
        // Without a server config, the default config object supplies the switches.
        RunicServerRequirementConfig requirements = RunicMagicRuntime.ServerConfig?.Requirements ?? new RunicServerRequirementConfig();
        if (!requirements.ReagentRequirementsEnabled)
        {
            return false;
        }

        return kind switch
        {
            "inscriptionConsume" => requirements.InscriptionReagentsEnabled,
            "knowledgeAcquireConsume" => requirements.LearningReagentsEnabled,
            "presenceCatalyst" => requirements.PresenceCatalystsEnabled,
            "optionalCastReagent" => requirements.OptionalCastReagentsEnabled,
            _ => true
        };
    }

    private static bool SourceUsesOptionalCastReagents(CastSourceProfileKind sourceKind)
        => false;

    /// <summary>
    /// Null or whitespace-only input becomes empty; otherwise a split with a null separator array
    /// breaks on any whitespace character.
    /// </summary>
    private static string NormalizeInscription(string inscriptionText)
        => string.IsNullOrWhiteSpace(inscriptionText)
            ? string.Empty
            : string.Join(' ', inscriptionText.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
}
