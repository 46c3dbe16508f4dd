using System.Collections.Generic;

namespace RunicMagic.Inscription.Model;

/// <summary>
/// Defines one inventory-sourced catalyst requirement.
/// </summary>
public sealed record InscriptionRequirementSpec(
    string Id,
    string Kind,
    string Role,
    IReadOnlyList<string> RequiredTags,
    int MinimumTier,
    bool ConsumeOnInscription,
    int QuantityPerOccurrence,
    double CooldownReductionPercent,
    int LiteralOccurrences = 0,
    string? SemanticId = null,
    int? SemanticTier = null);
