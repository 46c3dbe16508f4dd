namespace RunicMagic.Core;

/// <summary>
/// Hard upper bounds that the process cannot enlarge through data or reflection.
/// Configuration may lower its own limits, but values above these ceilings are refused.
/// </summary>
public static class RunicHardLimits
{
    /// <summary>
    /// A whole save blob may take up to 64 MiB, which is 67,108,864 bytes. A single player's blob
    /// is capped at 2 MiB.
    /// </summary>
    public const int MaximumPersistentBlobBytes = 64 * 1024 * 1024;
    public const int MaximumPlayerPersistentBlobBytes = 2 * 1024 * 1024;
    public const int MaximumRegistryEntries = 250_000;
    public const int MaximumCooldownEntriesPerCharacter = 4_096;
    public const int MaximumKnowledgeCharacters = 100_000;
    public const int MaximumWorldLanguageWords = 4_096;
    public const int MaximumActiveEffectPlayers = 100_000;
    public const int MaximumThermalCells = 16_384;
    /// <summary>
    /// Thermal offsets are limited to plus or minus 256 °C per cell, across at most 16,384 cells.
    /// </summary>
    public const double MaximumThermalCellAbsoluteOffsetCelsius = 256.0;
    public const int MaximumQuarantineEntries = 1_024;
    public const int MaximumIdentifierLength = 128;
    public const int MaximumPacketTextCharacters = 4_096;
    public const int MaximumJournalInterpretationCharacters = 2_048;
    public const int MaximumSpellbookInventorySlotsScanned = 512;
    public const int MaximumRequirementInventorySlotsScanned = 2_048;
    public const int MaximumSpellbookPresentationEntries = 256;
    public const int MaximumResearchJournalPresentationEntries = 512;
    /// <summary>
    /// A 16-block radius spans a 32-block diameter. Cones may reach twice as far, to 32 blocks.
    /// </summary>
    public const double MaximumAreaRadiusBlocks = 16.0;
    public const double MaximumConeRangeBlocks = 32.0;
    public const int MaximumEntitiesPerCast = 128;
    public const int MaximumWorldBlocksPerCast = 4_096;
    public const int MaximumCopyExpansion = 64;
    public const int MaximumLongRangeDescriptorsPerSpell = 2;
    public const int MaximumProjectileLifetimeMilliseconds = 120_000;
    /// <summary>
    /// 86,400,000 ms is 24 hours. Persisted deadlines and effect durations share this one-day
    /// horizon.
    /// </summary>
    public const long MaximumPersistentDeadlineAheadMilliseconds = 86_400_000L;
    public const long MaximumPersistentEffectDurationMilliseconds = 86_400_000L;
}

public static class RunicMagicConstants
{
    /// <summary>
    /// This is the prefix of every runicmagic: attribute and save key.
    /// </summary>
    public const string ModId = "runicmagic";

    /// <summary>
    /// Optional integration marker for Better Ruins. Runic Magic never discovers or
    /// loads repeated ruin copies; Better Ruins decides whether to import its own
    /// matching source or referenced rune text into Runic Magic's normal definitions.
    /// </summary>
    public const string BetterRuinsModId = "betterruins";

    /// <summary>
    /// World save keys carry no version suffix, while per-player data keys end in -v1. Changing any
    /// key string leaves existing data under the old key unread.
    /// </summary>
    public const string WorldLanguageSaveKey = "runicmagic:world-language";
    public const string CharacterKnowledgeSaveKey = "runicmagic:character-knowledge";
    public const string CharacterKnowledgePlayerDataKey = "runicmagic:character-knowledge-v1";
    public const string CastCooldownPlayerDataKey = "runicmagic:cast-cooldowns-v1";
    public const string ActiveEffectPlayerDataKey = "runicmagic:active-effects-v1";
    public const string SpellbookSelectionPlayerDataKey = "runicmagic:spellbook-selection-v1";
    public const string ArtifactBindingSaveKey = "runicmagic:artifact-bindings";
    public const string WrittenSpellBindingSaveKey = "runicmagic:written-spell-bindings";
    public const string RunicBookBindingSaveKey = "runicmagic:spellbook-bindings";

    public const string ActiveEffectSaveKey = "runicmagic:active-effects";
    public const string ThermalFieldSaveKey = "runicmagic:thermal-fields";

    /// <summary>
    /// Existing worlds retain their historical lexicon even though token display text
    /// now resolves from the global lexicon catalog.
    /// </summary>
    public const string MagicLanguageSeedSalt = "runicmagic:language:v1";
}
