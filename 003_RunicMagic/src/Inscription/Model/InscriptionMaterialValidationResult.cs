/*
 * Whether materials were allowed, and the ids of requirements left unmet.
 */
namespace RunicMagic.Inscription.Model;

public sealed record InscriptionMaterialValidationResult(
    bool Allowed,
    IReadOnlyList<string> MissingRequirementIds);
