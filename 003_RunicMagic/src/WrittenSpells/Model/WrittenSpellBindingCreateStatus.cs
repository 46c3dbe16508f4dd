/*
 * Lists the results of creating a written-spell binding; Success is the default value.
 */
using RunicMagic.Casting.Model;
using RunicMagic.Core;
using RunicMagic.Magic.Model;

namespace RunicMagic.WrittenSpells.Model;

public enum WrittenSpellBindingCreateStatus
{
    Success,
    InvalidRequest,
    UnsupportedSource,
    ParseRejected,
    KnowledgeRejected
}
