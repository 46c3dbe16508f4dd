/*
 * Data class for a token generator: a code and type, a part-count range that defaults to 3 to 6, a
 * limit on consecutive groups, and a list of weighted token groups.
 */
namespace RunicMagic.Core.Configuration;

public sealed class TokenGeneratorDefinition
{
    public int SchemaVersion { get; set; } = 1;

    public bool IsDefault { get; set; }

    public string Code { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public int MinParts { get; set; } = 3;

    public int MaxParts { get; set; } = 6;

    public int MaxConsecutiveGroups { get; set; } = 1;

    public List<TokenGroupDefinition> Groups { get; set; } = new();
}
