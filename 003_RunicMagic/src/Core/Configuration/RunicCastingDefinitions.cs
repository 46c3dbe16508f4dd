/*
 * Plain data classes for casting rules, with no logic of their own: a CastingDefinitionSet holds
 * one CastPolicyDefinition and a list of per-semantic CastSemanticDefinition entries, and the
 * policy in turn holds a list of per-source CastSourcePolicyDefinition entries. Every default
 * comes from an initializer, so a member never assigned after construction keeps the value shown.
 */
namespace RunicMagic.Core.Configuration;

/// <summary>
/// Per-source casting-pressure policy.
/// </summary>
public sealed class CastSourcePolicyDefinition
{
    public string Source { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public double CooldownMultiplier { get; set; } = 1;

    /// <summary>
    /// This descriptor limit and every later numeric member of this class have no initializer, so
    /// they start at 0, the type default.
    /// </summary>
    public int MaximumStrongDescriptorsPerEffect { get; set; }

    public int MaximumStrongDescriptorsPerSpell { get; set; }

    public int MaximumBloodDescriptorsPerEffect { get; set; }

    public int MaximumBloodDescriptorsPerSpell { get; set; }

    public double MaximumSpellCost { get; set; }

    public List<double> ExhaustionHungerDamageMultipliers { get; set; } = new();

    public double SaturationFractionPerCast { get; set; }

    public int ExhaustionMaximumStacks { get; set; }

    public double ExhaustionRecoverySecondsPerStack { get; set; }
}

public sealed class CastPolicyDefinition
{
    public int MinimumRequestIntervalMilliseconds { get; set; } = 200;

    public int BaseCooldownMilliseconds { get; set; } = 15000;

    public double CooldownMillisecondsPerCost { get; set; } = 1000;

    public double CooldownMillisecondsPerStrength { get; set; } = 1000;

    /// <summary>
    /// In seconds these two defaults are 20 and 240, the same as the MinimumCooldownSeconds and
    /// MaximumCooldownSeconds defaults in RunicServerCastingConfig.
    /// </summary>
    public int MinimumCooldownMilliseconds { get; set; } = 20000;

    public int MaximumCooldownMilliseconds { get; set; } = 240000;

    public int MaximumActiveSpellVariantsPerFamily { get; set; } = 3;

    public bool BypassSurvivalCostsInCreativeAndSpectator { get; set; } = true;

    public List<CastSourcePolicyDefinition> Sources { get; set; } = new();
}

public sealed class CastSemanticDefinition
{
    public string SemanticId { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public double Cost { get; set; }

    public string Handler { get; set; } = string.Empty;

    /// <summary>
    /// CostType is a free string that defaults to additive; no set of accepted values is declared
    /// here.
    /// </summary>
    public string CostType { get; set; } = "additive";

    public List<string> AllowedActionIds { get; set; } = new();

    public List<string> AllowedSubjectIds { get; set; } = new();

    public Dictionary<string, double> Parameters { get; set; } = new();

    public List<int> ColorFrames { get; set; } = new();
}

public sealed class CastingDefinitionSet
{
    public int SchemaVersion { get; set; } = 1;

    public CastPolicyDefinition Policy { get; set; } = new();

    public List<CastSemanticDefinition> Components { get; set; } = new();
}
