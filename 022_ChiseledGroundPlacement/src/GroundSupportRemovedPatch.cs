/*
 * On the server only, passes the position of a chiseled block entity being removed to the runtime
 * so that placements anchored there break first.
 */
using HarmonyLib;
using Vintagestory.GameContent;

namespace ChiseledGroundPlacement;

[HarmonyPatch(typeof(BlockEntityMicroBlock), "OnBlockRemoved")]
public static class GroundSupportRemovedPatch
{
    [HarmonyPrefix]
    public static void Prefix(BlockEntityMicroBlock __instance)
    {
        if (__instance.Api?.Side != Vintagestory.API.Common.EnumAppSide.Server || __instance.Pos is null)
            return;
        // Break placements anchored on this support before it is removed.
        GroundPlacementRuntime.BreakAnchoredPlacements(__instance.Api.World, __instance.Pos);
    }
}
