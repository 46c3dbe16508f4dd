/*
 * Pairs an inscription's cast source kind and normalized text with its literal semantic ids and
 * requirement specs.
 */
namespace RunicMagic.Inscription.Model;

public sealed record InscriptionRequirementPlan(
    Casting.Model.CastSourceProfileKind SourceKind,
    string NormalizedInscriptionText,
    IReadOnlyList<string> LiteralSemanticIds,
    IReadOnlyList<InscriptionRequirementSpec> Requirements);
