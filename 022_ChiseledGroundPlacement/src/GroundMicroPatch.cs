/*
 * These postfixes revalidate a chiseled block's ground placements whenever its voxel shape
 * changes: after a single-voxel edit on a microblock or chisel entity, after its data is set, and
 * after it is rotated or flipped. Each postfix passes the block entity to the runtime, which
 * re-checks the placements resting on it.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ChiseledGroundPlacement;

/// <summary>
/// The explicit parameter type list picks one SetVoxel overload; the chisel patch below pins a
/// different signature in the same way.
/// </summary>
[HarmonyPatch(typeof(BlockEntityMicroBlock), nameof(BlockEntityMicroBlock.SetVoxel), [typeof(Vec3i), typeof(bool), typeof(byte), typeof(int)])]
public static class GroundMicroSetVoxelPatch
{
    /// <summary>
    /// Revalidation runs only when SetVoxel returned true, so a rejected edit causes no rechecking.
    /// </summary>
    [HarmonyPostfix] public static void Postfix(BlockEntityMicroBlock __instance, bool __result) { if (__result) GroundPlacementRuntime.Revalidate(__instance); }
}

[HarmonyPatch(typeof(BlockEntityChisel), nameof(BlockEntityChisel.SetVoxel), [typeof(Vec3i), typeof(bool), typeof(IPlayer), typeof(byte)])]
public static class GroundChiselSetVoxelPatch
{
    [HarmonyPostfix] public static void Postfix(BlockEntityChisel __instance, bool __result) { if (__result) GroundPlacementRuntime.Revalidate(__instance); }
}

[HarmonyPatch(typeof(BlockEntityMicroBlock), nameof(BlockEntityMicroBlock.SetData))]
public static class GroundMicroSetDataPatch
{
    /// <summary>
    /// SetData, RotateModel and FlipVoxels report no success flag, so their postfixes always
    /// revalidate.
    /// </summary>
    [HarmonyPostfix] public static void Postfix(BlockEntityMicroBlock __instance) => GroundPlacementRuntime.Revalidate(__instance);
}

[HarmonyPatch(typeof(BlockEntityMicroBlock), nameof(BlockEntityMicroBlock.RotateModel))]
public static class GroundMicroRotatePatch
{
    [HarmonyPostfix] public static void Postfix(BlockEntityMicroBlock __instance) => GroundPlacementRuntime.Revalidate(__instance);
}

[HarmonyPatch(typeof(BlockEntityMicroBlock), nameof(BlockEntityMicroBlock.FlipVoxels))]
public static class GroundMicroFlipPatch
{
    [HarmonyPostfix] public static void Postfix(BlockEntityMicroBlock __instance) => GroundPlacementRuntime.Revalidate(__instance);
}
