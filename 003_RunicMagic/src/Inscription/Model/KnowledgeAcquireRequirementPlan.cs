/*
 * The semantic ids to acquire as knowledge, plus the requirements they need.
 */
namespace RunicMagic.Inscription.Model;

public sealed record KnowledgeAcquireRequirementPlan(
    IReadOnlyList<string> SemanticIds,
    IReadOnlyList<InscriptionRequirementSpec> Requirements);
