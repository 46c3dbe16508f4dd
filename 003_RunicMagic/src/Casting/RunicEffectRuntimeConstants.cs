using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace RunicMagic.Casting;

/// <summary>
/// Runtime entity effect constants, including hard ceilings for effect durations.
/// </summary>
internal static class RunicEffectRuntimeConstants
{
    public const int PoisonEffectType = 1380994889;
    /// <summary>
    /// The ceiling is 12,000 ms, so entity fire lasts at most twelve seconds.
    /// </summary>
    public const int MaximumEntityFireDurationMilliseconds = 12000;
}
