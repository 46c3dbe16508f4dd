
/*
 * Lists the outcomes of compiling a runic book, from success to rune-level errors.
 */
namespace RunicMagic.WrittenSpells.BookModel;

public enum RunicBookCompileStatus
{
    Success,
    NotRunicBook,
    InvalidBook,
    UnknownControlRune,
    MissingStartOrFinish,
    NestedSpellStart,
    EmptySpell,
    TooManySpells,
    SpellRejected,
    UnknownSpellRune
}
