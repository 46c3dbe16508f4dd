/*
 * Knowledge held by one character in keyed maps and a set of guide unlocks. Each collection starts
 * empty, and CharacterId starts as an empty string, not null.
 */
using RunicMagic.Discovery.Model;

namespace RunicMagic.Discovery.Model;

public sealed class CharacterMagicKnowledgeState
{
    public string CharacterId { get; set; } = string.Empty;

    public Dictionary<string, EncounteredComponentRecord> EncounteredComponents { get; set; } = new();

    public Dictionary<string, ObservedSpellRecord> ObservedSpells { get; set; } = new();

    public Dictionary<string, DiscoveryHistoryRecord> DiscoveryHistory { get; set; } = new();

    public HashSet<string> GuideUnlocks { get; set; } = new();

    public Dictionary<string, ResearchEntryRecord> ResearchEntries { get; set; } = new();
}
