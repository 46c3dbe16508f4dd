/*
 * Stored shape of a world's language: schema version, language id, generation seed, the ordered
 * grammar parts of a spell, and an ordinal-keyed word map.
 */
namespace RunicMagic.Language.Model;

public sealed class MagicLanguageState
{
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public string LanguageId { get; set; } = string.Empty;
    public long GenerationSeed { get; set; }
    public List<MagicGrammarPart> SpellStructure { get; set; } = new();
    public Dictionary<string, string> Words { get; set; } = new(StringComparer.Ordinal);
}
