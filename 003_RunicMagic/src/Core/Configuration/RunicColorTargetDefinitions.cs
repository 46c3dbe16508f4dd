/*
 * Data classes listing color targets: a family groups source codes with variants that each pair an
 * RGB int with a code, and an entity target matches entity codes by pattern. Item and block
 * families are kept in separate lists.
 */
namespace RunicMagic.Core.Configuration;

public sealed class ColorVariantDefinition
{
    /// <summary>
    /// The color is held as one int; this class fixes no channel order or range.
    /// </summary>
    public int Rgb { get; set; }

    public string Code { get; set; } = string.Empty;
}

public sealed class ColorVariantFamilyDefinition
{
    public string Id { get; set; } = string.Empty;

    public List<string> SourceCodes { get; set; } = new();

    public List<ColorVariantDefinition> Variants { get; set; } = new();
}

public sealed class EntityColorTargetDefinition
{
    public string Id { get; set; } = string.Empty;

    public List<string> CodePatterns { get; set; } = new();
}

public sealed class ColorTargetDefinitionSet
{
    public int SchemaVersion { get; set; } = 1;

    public List<ColorVariantFamilyDefinition> ItemFamilies { get; set; } = new();

    public List<ColorVariantFamilyDefinition> BlockFamilies { get; set; } = new();

    public List<EntityColorTargetDefinition> EntityTargets { get; set; } = new();
}
