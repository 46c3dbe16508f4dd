/*
 * Immutable fire power and ignition flags; None means zero power, no ignition.
 */
namespace RunicMagic.Casting.Services;

internal readonly record struct EnvironmentalFireIgnitionProfile(
    double FirePower, bool IgniteObjects, bool SeedWildfire)
{
    public static readonly EnvironmentalFireIgnitionProfile None = new(0, false, false);
}
