/*
 * Declares the schema version and the attribute keys stored on runic spellbook items: a binding id
 * plus display summaries and colours.
 */
using RunicMagic.Casting.Model;
using RunicMagic.Core;
using RunicMagic.Language.Model;
using RunicMagic.WrittenSpells.BookModel;

namespace RunicMagic.WrittenSpells;

public static class RunicBookItemAttributes
{
    public const int CurrentSchemaVersion = 1;

    // Written without a synchronized:/instance: prefix.
    public const string SchemaVersion = "runicmagic:spellbookSchemaVersion";
    /// <summary>
    /// Every key shares the runicmagic:spellbook prefix, which keeps these keys apart from the
    /// written-spell keys.
    /// </summary>
    public const string BindingId = "runicmagic:spellbookBindingId";
    public const string DisplaySpellSummaries = "runicmagic:spellbookDisplaySummaries";
    public const string DisplaySpellColors = "runicmagic:spellbookDisplayColors";
}
