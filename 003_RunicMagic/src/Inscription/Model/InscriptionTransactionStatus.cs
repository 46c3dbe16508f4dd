/*
 * Lists the outcomes of an inscription transaction. Success is first, so it is the default value.
 */
using RunicMagic.Casting.Model;
using RunicMagic.Language.Model;
using RunicMagic.Magic.Model;

namespace RunicMagic.Inscription.Model;

public enum InscriptionTransactionStatus
{
    Success,
    Unavailable,
    InvalidRequest,
    UnsupportedSource,
    InvalidInscription,
    MissingMaterial,
    KnowledgeRejected,
    BindingRejected,
    OutputUnavailable,
    MaterialStateChanged
}
