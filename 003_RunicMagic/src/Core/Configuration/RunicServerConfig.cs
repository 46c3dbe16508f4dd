/*
 * Server-wide settings for RunicMagic, read with Newtonsoft.Json under the camelCase names given
 * in JsonProperty, plus a validator for them. RunicServerConfig groups five sections, covering
 * casting, verbal casting, environment, requirements and loot, and each section is created by an
 * initializer. RunicServerConfigValidator.Validate walks the sections in a fixed order and throws
 * InvalidOperationException at the first group holding an invalid value, and the message names
 * only the section, not the field.
 */
using Newtonsoft.Json;

namespace RunicMagic.Core.Configuration;

public sealed class RunicServerConfig
{
    [JsonProperty("schemaVersion")]
    public int SchemaVersion { get; set; } = 1;

    [JsonProperty("casting")]
    public RunicServerCastingConfig Casting { get; set; } = new();

    [JsonProperty("verbalCasting")]
    public RunicServerVerbalCastingConfig VerbalCasting { get; set; } = new();

    [JsonProperty("environment")]
    public RunicServerEnvironmentConfig Environment { get; set; } = new();

    [JsonProperty("requirements")]
    public RunicServerRequirementConfig Requirements { get; set; } = new();

    [JsonProperty("loot")]
    public RunicServerLootConfig Loot { get; set; } = new();
}

public sealed class RunicServerCastingConfig
{
    [JsonProperty("cooldownScale")]
    public double CooldownScale { get; set; } = 1;

    /// <summary>
    /// These seconds pass validation only between 0 and 3600, with the maximum not below the
    /// minimum.
    /// </summary>
    [JsonProperty("minimumCooldownSeconds")]
    public double MinimumCooldownSeconds { get; set; } = 20;

    [JsonProperty("maximumCooldownSeconds")]
    public double MaximumCooldownSeconds { get; set; } = 240;

    /// <summary>
    /// Validate accepts 1 to 64; the default of 3 matches
    /// CastPolicyDefinition.MaximumActiveSpellVariantsPerFamily.
    /// </summary>
    [JsonProperty("maximumActiveVariantsPerFamily")]
    public int MaximumActiveVariantsPerFamily { get; set; } = 3;

    /// <summary>
    /// The default of 50 is the top of the 0 to 50 range that Validate accepts.
    /// </summary>
    [JsonProperty("optionalReagentCooldownReductionCapPercent")]
    public double OptionalReagentCooldownReductionCapPercent { get; set; } = 50;

    /// <summary>
    /// Validate requires at least one millisecond and at most 600 seconds, so 0 is rejected.
    /// </summary>
    [JsonProperty("overwhelmingSharedLockSeconds")]
    public double OverwhelmingSharedLockSeconds { get; set; } = 200;
}

public sealed class RunicServerRequirementConfig
{
    [JsonProperty("reagentRequirementsEnabled")]
    public bool ReagentRequirementsEnabled { get; set; } = true;

    [JsonProperty("inscriptionReagentsEnabled")]
    public bool InscriptionReagentsEnabled { get; set; } = true;

    [JsonProperty("learningReagentsEnabled")]
    public bool LearningReagentsEnabled { get; set; } = true;

    [JsonProperty("presenceCatalystsEnabled")]
    public bool PresenceCatalystsEnabled { get; set; } = true;

    [JsonProperty("optionalCastReagentsEnabled")]
    public bool OptionalCastReagentsEnabled { get; set; } = true;

    /// <summary>
    /// Only all_or_nothing and proportional pass Validate, and the match is exact and
    /// case-sensitive.
    /// </summary>
    [JsonProperty("optionalCastReagentMode")]
    public string OptionalCastReagentMode { get; set; } = "all_or_nothing";
}

public sealed class RunicServerVerbalCastingConfig
{
    [JsonProperty("saturationCostFraction")]
    public double SaturationCostFraction { get; set; } = 0.2;

    [JsonProperty("exhaustionRecoveryOnlineSecondsPerStack")]
    public double ExhaustionRecoveryOnlineSecondsPerStack { get; set; } = 30;

    [JsonProperty("maximumExhaustionStacks")]
    public int MaximumExhaustionStacks { get; set; } = 4;
}

public sealed class RunicServerEnvironmentConfig
{
    [JsonProperty("thermalFieldsEnabled")]
    public bool ThermalFieldsEnabled { get; set; } = true;

    [JsonProperty("baseElementTemperatureDeltaC")]
    public double BaseElementTemperatureDeltaC { get; set; } = 4;

    /// <summary>
    /// Validate accepts 0.25 to 60 seconds here, and 0.01 to 100 for the recovery amount below.
    /// </summary>
    [JsonProperty("thermalRecoveryIntervalSeconds")]
    public double ThermalRecoveryIntervalSeconds { get; set; } = 5;

    [JsonProperty("baseThermalRecoveryCPerInterval")]
    public double BaseThermalRecoveryCPerInterval { get; set; } = 1;

    [JsonProperty("climatePressureStepC")]
    public double ClimatePressureStepC { get; set; } = 10;

    [JsonProperty("highPowerObjectIgnitionThreshold")]
    public double HighPowerObjectIgnitionThreshold { get; set; } = 8;

    [JsonProperty("wildfirePowerThresholdExclusive")]
    public double WildfirePowerThresholdExclusive { get; set; } = 10;

    [JsonProperty("wildfireMaximumSeeds")]
    public int WildfireMaximumSeeds { get; set; } = 6;
}

public sealed class RunicServerLootConfig
{
    /// <summary>
    /// This flag has no initializer and so defaults to false, while the chance and multipliers
    /// below take their defaults from RunicConfigDefaults.
    /// </summary>
    [JsonProperty("vanillaLootVesselArtifactsEnabled")]
    public bool VanillaLootVesselArtifactsEnabled { get; set; }

    [JsonProperty("vanillaLootVesselArtifactChance")]
    public double VanillaLootVesselArtifactChance { get; set; } =
        RunicConfigDefaults.VanillaLootVesselArtifactChance;

    [JsonProperty("tomeWeightMultiplier")]
    public double TomeWeightMultiplier { get; set; } =
        RunicConfigDefaults.ArtifactTomeWeightMultiplier;

    [JsonProperty("fragmentWeightMultiplier")]
    public double FragmentWeightMultiplier { get; set; } =
        RunicConfigDefaults.ArtifactFragmentWeightMultiplier;

    [JsonProperty("scrollWeightMultiplier")]
    public double ScrollWeightMultiplier { get; set; } =
        RunicConfigDefaults.ArtifactScrollWeightMultiplier;

    /// <summary>
    /// Replace makes a JSON array take the place of the four-item default list; under Newtonsoft's
    /// default handling the array would be appended to the defaults, giving eight items and failing
    /// Validate's check for exactly four.
    /// </summary>
    [JsonProperty("contentTierWeightMultipliers", ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<double> ContentTierWeightMultipliers { get; set; } = new()
    {
        RunicConfigDefaults.ArtifactContentTierOneWeightMultiplier,
        RunicConfigDefaults.ArtifactContentTierTwoWeightMultiplier,
        RunicConfigDefaults.ArtifactContentTierThreeWeightMultiplier,
        RunicConfigDefaults.ArtifactContentTierFourWeightMultiplier
    };

    [JsonProperty("supplementalLootChanceMultiplier")]
    public double SupplementalLootChanceMultiplier { get; set; } =
        RunicConfigDefaults.ArtifactSupplementalLootChanceMultiplier;

    [JsonProperty("immediateExactRepeatGuard")]
    public bool ImmediateExactRepeatGuard { get; set; } =
        RunicConfigDefaults.InitialDistributionAntiRepeatEnabled;
}

public static class RunicServerConfigValidator
{
    /// <summary>
    /// Checks run in this order: schema and null sections, reagent mode, casting, verbal casting,
    /// environment, then loot. On success the method returns without changing the config.
    /// </summary>
    public static void Validate(RunicServerConfig config)
    {
        // A null config throws ArgumentNullException rather than the InvalidOperationException
        // used for bad values.
        ArgumentNullException.ThrowIfNull(config);
        // A section set to null in JSON, or any schemaVersion other than 1, fails here before any
        // field is read, which keeps the later section checks from dereferencing null.
        if (config.SchemaVersion != 1 ||
            config.Casting is null ||
            config.VerbalCasting is null ||
            config.Environment is null ||
            config.Requirements is null ||
            config.Loot is null)
        {
            throw new InvalidOperationException(
                "RunicMagic server config is invalid or uses an unsupported schemaVersion.");
        }

        var mode = config.Requirements.OptionalCastReagentMode;
        if (mode is not "all_or_nothing" and
            not "proportional")
        {
            throw new InvalidOperationException(
                "RunicMagic server requirement config contains an invalid optionalCastReagentMode.");
        }

        var casting = config.Casting;
        // For example, minimumCooldownSeconds 30 with maximumCooldownSeconds 20 is rejected even
        // though both lie within 0 to 3600.
        if (!IsFiniteInRange(casting.CooldownScale, 0, 20) ||
            !IsFiniteInRange(casting.MinimumCooldownSeconds, 0, 3600) ||
            !IsFiniteInRange(casting.MaximumCooldownSeconds, 0, 3600) ||
            casting.MaximumCooldownSeconds < casting.MinimumCooldownSeconds ||
            casting.MaximumActiveVariantsPerFamily is < 1 or > 64 ||
            !IsFiniteInRange(casting.OptionalReagentCooldownReductionCapPercent, 0, 50) ||
            !IsFiniteInRange(casting.OverwhelmingSharedLockSeconds, 1.0 / 1000.0, 600))
        {
            throw new InvalidOperationException("RunicMagic server casting config contains an invalid value.");
        }

        var verbal = config.VerbalCasting;
        // SaturationCostFraction must lie in 0 to 1, recovery per stack in 1 to 3600 seconds, and
        // the stack count in 0 to 32.
        if (!IsFiniteInRange(verbal.SaturationCostFraction, 0, 1) ||
            !IsFiniteInRange(
                verbal.ExhaustionRecoveryOnlineSecondsPerStack,
                1,
                3600) ||
            verbal.MaximumExhaustionStacks is < 0 or > 32)
        {
            throw new InvalidOperationException("RunicMagic server verbal-casting config contains an invalid value.");
        }

        var environment = config.Environment;
        // The wildfire threshold must be strictly above the ignition threshold: the defaults 10
        // and 8 pass, but 8 and 8 fail even though each value is in range.
        if (!IsFiniteInRange(environment.BaseElementTemperatureDeltaC, 1.0 / 1000.0, 100) ||
            !IsFiniteInRange(environment.ThermalRecoveryIntervalSeconds, 0.25, 60) ||
            !IsFiniteInRange(environment.BaseThermalRecoveryCPerInterval, 0.01, 100) ||
            !IsFiniteInRange(environment.ClimatePressureStepC, 0.1, 100) ||
            !IsFiniteInRange(environment.HighPowerObjectIgnitionThreshold, 0, 100) ||
            !IsFiniteInRange(environment.WildfirePowerThresholdExclusive, 0, 100) ||
            environment.WildfirePowerThresholdExclusive <= environment.HighPowerObjectIgnitionThreshold ||
            environment.WildfireMaximumSeeds is < 0 or > 64)
        {
            throw new InvalidOperationException("RunicMagic server environment config contains an invalid value.");
        }

        var loot = config.Loot;
        // Each of the three weight multipliers may be 0 on its own, but their sum must be
        // positive, so 0, 0, 0 is rejected; each content tier multiplier must be at least 0.01, so
        // 0 for any tier is rejected.
        if (!IsFiniteInRange(loot.VanillaLootVesselArtifactChance, 0, 1) ||
            !IsFiniteInRange(loot.TomeWeightMultiplier, 0, 100) ||
            !IsFiniteInRange(loot.FragmentWeightMultiplier, 0, 100) ||
            !IsFiniteInRange(loot.ScrollWeightMultiplier, 0, 100) ||
            loot.TomeWeightMultiplier + loot.FragmentWeightMultiplier + loot.ScrollWeightMultiplier <= 0 ||
            !IsFiniteInRange(loot.SupplementalLootChanceMultiplier, 0, 100) ||
            loot.ContentTierWeightMultipliers is null ||
            loot.ContentTierWeightMultipliers.Count != 4 ||
            loot.ContentTierWeightMultipliers.Any(value => !IsFiniteInRange(value, 0.01, 100)))
        {
            throw new InvalidOperationException("RunicMagic server loot config contains an invalid value.");
        }
    }

    /// <summary>
    /// Bounds are inclusive, and double.IsFinite turns away NaN and both infinities.
    /// </summary>
    private static bool IsFiniteInRange(double value, double minimum, double maximum) =>
        double.IsFinite(value) && value >= minimum && value <= maximum;
}
