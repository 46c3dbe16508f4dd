/*
 * Declares the schema version and attribute keys for written-spell items: a binding id, display
 * core runes and a scroll effect tome id. It also declares keys named Forbidden for inscription
 * text, fingerprint, source, medium, authority and the two policies.
 */
using RunicMagic.Casting.Model;
using RunicMagic.Core;
using RunicMagic.Language.Model;
using RunicMagic.WrittenSpells.Model;

namespace RunicMagic.WrittenSpells;

public static class WrittenSpellItemAttributes
{
    public const int CurrentSchemaVersion = 1;

    // Written without a synchronized:/instance: prefix.
    public const string SchemaVersion = "runicmagic:writtenSpellSchemaVersion";
    public const string BindingId = "runicmagic:writtenSpellBindingId";
    public const string DisplayCoreRunes = "runicmagic:writtenSpellDisplayCoreRunes";
    /// <summary>
    /// This key alone uses the runicmagic:scrollEffect prefix rather than runicmagic:writtenSpell.
    /// </summary>
    public const string ScrollEffectTomeId = "runicmagic:scrollEffectTomeId";
    /// <summary>
    /// The seven Forbidden keys line up with the cast model's source, medium, authority, knowledge
    /// and consumption kinds, plus inscription text and fingerprint.
    /// </summary>
    public const string ForbiddenInscriptionText = "runicmagic:writtenSpellText";
    public const string ForbiddenCanonicalFingerprint = "runicmagic:writtenSpellFingerprint";
    public const string ForbiddenSourceKind = "runicmagic:writtenSpellSource";
    public const string ForbiddenMediumKind = "runicmagic:writtenSpellMedium";
    public const string ForbiddenAuthorityKind = "runicmagic:writtenSpellAuthority";
    public const string ForbiddenKnowledgePolicy = "runicmagic:writtenSpellKnowledgePolicy";
    public const string ForbiddenConsumptionPolicy = "runicmagic:writtenSpellConsumptionPolicy";
}
