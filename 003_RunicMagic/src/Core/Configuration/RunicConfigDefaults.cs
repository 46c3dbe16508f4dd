namespace RunicMagic.Core.Configuration;

/// <summary>
/// Default values of the server loot config, inside the ranges the config validator accepts.
/// </summary>
public static class RunicConfigDefaults
{
    public const double VanillaLootVesselArtifactChance = 0.05;
    public const double ArtifactTomeWeightMultiplier = 1.0;
    public const double ArtifactFragmentWeightMultiplier = 1.0;
    public const double ArtifactScrollWeightMultiplier = 1.0;
    public const double ArtifactContentTierOneWeightMultiplier = 1.0;
    public const double ArtifactContentTierTwoWeightMultiplier = 1.0;
    public const double ArtifactContentTierThreeWeightMultiplier = 1.0;
    public const double ArtifactContentTierFourWeightMultiplier = 1.0;
    public const double ArtifactSupplementalLootChanceMultiplier = 1.0;
    public const bool InitialDistributionAntiRepeatEnabled = true;
}
