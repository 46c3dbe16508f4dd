using RunicMagic.Casting.Model;

namespace RunicMagic.Inscription.Model;

/// <summary>
/// Immutable result of resolving a bound token's exact requirement snapshot at cast time.
/// </summary>
public sealed record CastRequirementPlan(
    CastSourceProfileKind SourceKind,
    IReadOnlyList<string> LiteralSemanticIds,
    IReadOnlyList<InscriptionRequirementSpec> PresenceCatalysts,
    IReadOnlyList<InscriptionRequirementSpec> OptionalCastReagents,
    double MaximumCooldownReductionPercent);

/// <summary>
/// Deterministic optional-reagent evaluation. Multiple reagents compose only as one exact set;
/// otherwise the best highest-priority matching reagent may grant its finite cooldown experiment.
/// </summary>
public sealed record CastRequirementEvaluation(
    CastRequirementPlan Plan,
    RunicMaterialConsumptionPlan OptionalConsumptionPlan,
    bool FullOptionalReagentSet,
    double CooldownReductionPercent);
