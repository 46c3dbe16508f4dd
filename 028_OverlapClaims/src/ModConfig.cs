/*
 * Holds the mod's settings. The mod system loads them from OverlapClaimsConfig.json and stores
 * them back, so any property missing from the file gets its default written.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Common.CommandAbbr;
namespace OverlapClaims;
public sealed class ModConfig
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Off by default; gates Log output and non-forced debug-file writes.
    /// </summary>
    public bool VerboseLogging { get; set; }
    public bool DeepDebugLogging { get; set; }
    public bool RequireSameOwner { get; set; } = true;
    public bool AllowOnlyContainedOverlap { get; set; } = true;
    public bool IgnoreNestedClaimCountLimit { get; set; } = true;
    public bool IgnoreNestedClaimVolumeLimit { get; set; } = true;
}
