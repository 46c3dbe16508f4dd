/*
 * Data classes for the rune content catalogs: generator bindings from semantic ids to named
 * generators, semantic components, tomes built from a subject plus action-and-descriptor effects,
 * fragments tied to one semantic id, and artifact loot scoring with per-tier weights. Each catalog
 * is wrapped in a set class carrying a SchemaVersion, and entries in different sets refer to one
 * another only through string ids such as SemanticId.
 */
namespace RunicMagic.Core.Configuration;

public sealed class GeneratorBindingDefinition
{
    public string SemanticId { get; set; } = string.Empty;

    public string Generator { get; set; } = string.Empty;

    /// <summary>
    /// MinParts and MaxParts are nullable, so an unset bound stays null rather than 0, unlike
    /// TokenGeneratorDefinition, whose part bounds default to 3 and 6.
    /// </summary>
    public int? MinParts { get; set; }

    public int? MaxParts { get; set; }

    /// <summary>
    /// StaticToken is nullable as well and starts null.
    /// </summary>
    public string? StaticToken { get; set; }
}

public sealed class GeneratorBindingSet
{
    public int SchemaVersion { get; set; } = 1;

    public List<GeneratorBindingDefinition> Bindings { get; set; } = new();
}

public sealed class SemanticComponentDefinition
{
    public string Id { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public int DiscoveryTier { get; set; } = 1;

    public bool Exceptional { get; set; }

    public bool AllowsDuplicates { get; set; }
}

public sealed class SemanticComponentSet
{
    public int SchemaVersion { get; set; } = 1;

    public List<SemanticComponentDefinition> Components { get; set; } = new();
}

public sealed class SpellEffectDefinition
{
    public string ActionId { get; set; } = string.Empty;

    public List<string> DescriptorIds { get; set; } = new();
}

public sealed class TomeDefinition
{
    public string Id { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public int DiscoveryTier { get; set; } = 1;

    /// <summary>
    /// Tomes and fragments both default to DiscoveryTier 1 and Weight 1, while
    /// ArtifactLootContentTierWeightDefinition.Weight has no initializer and starts at 0.
    /// </summary>
    public double Weight { get; set; } = 1;

    public string SubjectId { get; set; } = string.Empty;

    public List<SpellEffectDefinition> Effects { get; set; } = new();
}

public sealed class TomeDefinitionSet
{
    public int SchemaVersion { get; set; } = 1;

    public List<TomeDefinition> Tomes { get; set; } = new();
}

public sealed class FragmentDefinition
{
    public string Id { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public int DiscoveryTier { get; set; } = 1;

    public double Weight { get; set; } = 1;

    public string SemanticId { get; set; } = string.Empty;
}

public sealed class FragmentDefinitionSet
{
    public int SchemaVersion { get; set; } = 1;

    public List<FragmentDefinition> Fragments { get; set; } = new();
}

public sealed class ArtifactLootContentTierWeightDefinition
{
    public int ContentTier { get; set; }

    public double Weight { get; set; }
}

public sealed class ArtifactSupplementalLootDefinition
{
    public string Id { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public double Chance { get; set; }

    public string ItemCode { get; set; } = string.Empty;

    /// <summary>
    /// Both quantity bounds default to 1; this class does not check that the minimum is at most the
    /// maximum.
    /// </summary>
    public int MinimumQuantity { get; set; } = 1;

    public int MaximumQuantity { get; set; } = 1;
}

public sealed class ArtifactLootScoringDefinition
{
    public List<double> RuneTierPoints { get; set; } = new();

    /// <summary>
    /// The three score ceilings default to 4, 11 and 24, rising from tier 1 to tier 3; no fourth
    /// ceiling is declared here.
    /// </summary>
    public int Tier1MaximumScore { get; set; } = 4;

    public int Tier2MaximumScore { get; set; } = 11;

    public int Tier3MaximumScore { get; set; } = 24;

    public double ExceptionalScoreBonus { get; set; } = 10;

    public double ExceptionalWeightMultiplier { get; set; } = 0.15;

    public double ComplexityWeightPerPoint { get; set; } = 0.97;
}

public sealed class ArtifactLootTierDefinition
{
    public int Tier { get; set; }

    public double TomeWeight { get; set; }

    public double FragmentWeight { get; set; }

    public double ScrollWeight { get; set; }

    public List<ArtifactLootContentTierWeightDefinition> ContentTierWeights { get; set; } = new();

    public List<ArtifactSupplementalLootDefinition> SupplementalLoot { get; set; } = new();
}

public sealed class ArtifactLootDefinitionSet
{
    /// <summary>
    /// This set's SchemaVersion defaults to 3, whereas every other set in this file defaults to 1.
    /// </summary>
    public int SchemaVersion { get; set; } = 3;

    public ArtifactLootScoringDefinition Scoring { get; set; } = new();

    public List<ArtifactLootTierDefinition> Tiers { get; set; } = new();
}
