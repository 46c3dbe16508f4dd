using HarmonyLib;
using System;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace ChiseledGroundPlacement;

/// <summary>
/// Carries an existing firepit placement forward through same-position
/// construction handoffs, while removing it if the finished block is not a
/// supported object.
/// </summary>
[HarmonyPatch(typeof(BlockFirepit), nameof(BlockFirepit.TryConstruct))]
public static class ChiseledFirepitStagePatch
{
    [HarmonyPrefix]
    public static void Prefix(
        IWorldAccessor world,
        Vintagestory.API.MathTools.BlockPos pos,
        out IDisposable? __state)
    {
        // Only positions that already hold a placement get preserved while the block is swapped
        // for the next stage.
        __state = GroundPlacementStore.TryGet(
            world.BlockAccessor, pos, out _)
            ? GroundPlacementRuntime.PreservePlacement(pos) : null;
    }

    [HarmonyPostfix]
    public static void Postfix(
        IWorldAccessor world,
        Vintagestory.API.MathTools.BlockPos pos)
    {
        // Checked again because the construction step may already have dropped the record.
        if (!GroundPlacementStore.TryGet(world.BlockAccessor, pos, out _))
            return;
        // A transient construction stage is still the same object; only an
        // unrelated/aborted handoff permanently removes its placement.
        if (!GroundPlacementSupport.IsSupported(
            world.BlockAccessor.GetBlock(pos)))
        {
            GroundPlacementRuntime.Remove(world, pos);
        }
    }

    [HarmonyFinalizer]
    public static Exception? Finalizer(
        Exception? __exception, IDisposable? __state)
    {
        // Runs on exceptions too, so a preservation scope never outlives TryConstruct.
        if (__state != null) __state.Dispose();
        return __exception;
    }
}
