/*
 * Data classes for material requirements tied to inscription: requirement entries can be listed
 * per source, per semantic tier or per semantic id, and material profiles describe items by role,
 * tier, tags, code patterns and collectible attributes. RunicRequirementKinds names the five
 * requirement kind strings as constants and gathers them in one set.
 */
namespace RunicMagic.Core.Configuration;

public static class RunicRequirementKinds
{
    public const string InscriptionInk = "inscriptionInk";

    public const string InscriptionConsume = "inscriptionConsume";

    public const string KnowledgeAcquireConsume = "knowledgeAcquireConsume";

    public const string PresenceCatalyst = "presenceCatalyst";

    public const string OptionalCastReagent = "optionalCastReagent";

    /// <summary>
    /// The set uses ordinal comparison, so membership is exact and case-sensitive: inscriptionInk
    /// is in the set but InscriptionInk is not.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        InscriptionInk,
        InscriptionConsume,
        KnowledgeAcquireConsume,
        PresenceCatalyst,
        OptionalCastReagent
    };
}

public sealed class InscriptionRequirementDefinition
{
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Kind is a plain string defaulting to inscriptionConsume, one of the members of
    /// RunicRequirementKinds.All; nothing in this class stops another value from being assigned.
    /// </summary>
    public string Kind { get; set; } = RunicRequirementKinds.InscriptionConsume;

    public string Role { get; set; } = string.Empty;

    public List<string> RequiredTags { get; set; } = new();

    public int MinimumTier { get; set; } = 1;

    public bool ConsumeOnInscription { get; set; } = true;

    /// <summary>
    /// QuantityPerOccurrence defaults to 1, while CooldownReductionPercent below has no initializer
    /// and starts at 0.
    /// </summary>
    public int QuantityPerOccurrence { get; set; } = 1;

    public double CooldownReductionPercent { get; set; }
}

public sealed class InscriptionTierRequirementDefinition
{
    public int SemanticTier { get; set; } = 1;

    public bool Enabled { get; set; } = true;

    public List<InscriptionRequirementDefinition> Requirements { get; set; } = new();
}

public sealed class InscriptionSourceRequirementDefinition
{
    public string Source { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public List<InscriptionRequirementDefinition> Requirements { get; set; } = new();
}

public sealed class InscriptionSemanticRequirementDefinition
{
    public string SemanticId { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public List<InscriptionRequirementDefinition> Requirements { get; set; } = new();
}

public sealed class InscriptionMaterialProfileDefinition
{
    public string Id { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public string Role { get; set; } = string.Empty;

    public int Tier { get; set; } = 1;

    public List<string> Tags { get; set; } = new();

    public List<string> CodePatterns { get; set; } = new();

    /// <summary>
    /// Maps attribute names to bool values and starts empty.
    /// </summary>
    public Dictionary<string, bool> RequiredCollectibleAttributes { get; set; } = new();
}

public sealed class InscriptionDefinitionSet
{
    public int SchemaVersion { get; set; } = 1;

    public List<InscriptionSourceRequirementDefinition> Sources { get; set; } = new();

    public List<InscriptionTierRequirementDefinition> TierRequirements { get; set; } = new();

    public List<InscriptionSemanticRequirementDefinition> Semantics { get; set; } = new();

    public List<InscriptionMaterialProfileDefinition> Materials { get; set; } = new();
}
