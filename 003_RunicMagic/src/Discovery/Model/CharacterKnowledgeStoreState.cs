/*
 * Root object saved for character knowledge: a schema version and a map of per-character state.
 */
using RunicMagic.Discovery.Model;

namespace RunicMagic.Discovery.Model;

public sealed class CharacterKnowledgeStoreState
{
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    public Dictionary<string, CharacterMagicKnowledgeState> Characters { get; set; } = new();
}
