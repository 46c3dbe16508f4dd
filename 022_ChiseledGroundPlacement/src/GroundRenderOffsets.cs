/*
 * Holds Harmony prefix and finalizer bodies that move spawned items, cubes and particles by the
 * vertical offset of any ground placement at their block position. GroundEffectOffset maps a world
 * position to its block, finds a placement directly or through a multiblock controller, and
 * returns the shifted position, which the spawn prefixes write back into their position argument.
 * Simple particles are swapped for an offset clone, while advanced particles are shifted in place
 * and restored by the finalizer from the saved height.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ChiseledGroundPlacement;

/// <summary>
/// Lowers placement-sensitive world graphics to the selected chiseled
/// element's lower mounting face, without changing hit testing or the block
/// coordinate that fire/smelting logic uses.
/// </summary>
internal static class GroundEffectOffset
{
    /// <summary>
    /// Floors each axis so negative coordinates land in the right block, e.g. X -0.3 gives block -1
    /// where a plain cast would give 0.
    /// </summary>
    public static BlockPos BlockPosition(Vec3d position)
    {
        return new BlockPos(
            (int)Math.Floor(position.X),
            (int)Math.Floor(position.Y),
            (int)Math.Floor(position.Z));
    }

    /// <summary>
    /// Cheap position precheck before evaluating generic particle assets.
    /// UP support covers effects above the object; the DOWN plane support
    /// covers wall/cluster particles anchored at its mount.
    /// </summary>
    public static bool MayHavePlacementAt(
        IBlockAccessor accessor, Vec3d position)
    {
        var pos = BlockPosition(position);
        var block = accessor.GetBlock(pos);
        // A multiblock part defers to its controller, so the controller's block decides support.
        if (block is BlockMultiblock &&
            GroundMultiblockSupport.TryResolveController(
                accessor, pos, out var controller))
        {
            block = accessor.GetBlock(controller);
        }

        return GroundPlacementSupport.IsSupportedOnFaceIgnoringBlacklist(
                   block, BlockFacing.UP) ||
               GroundPlacementSupport.IsSupportedOnFaceIgnoringBlacklist(
                   block, BlockFacing.DOWN);
    }

    public static bool TryGet(
        IBlockAccessor? accessor, Vec3d position, out float offsetY)
    {
        var pos = BlockPosition(position);
        // The runtime's own lookup comes first; the multiblock lookup is tried only when an
        // accessor is given.
        if (GroundPlacementRuntime.TryGet(pos, out var record) ||
            (accessor != null &&
             GroundMultiblockSupport.TryGetPlacement(
                 accessor, pos, out record)))
        {
            offsetY = record.OffsetY;
            // A placement with zero offset reports false, so callers leave the position unchanged.
            return offsetY != 0f;
        }

        offsetY = 0f;
        return false;
    }

    public static Vec3d Shifted(
        IBlockAccessor accessor, Vec3d position)
    {
        return TryGet(accessor, position, out float offsetY)
            ? position.AddCopy(0f, offsetY, 0f)
            : position;
    }
}

public static class GroundSpawnItemPositionPatch
{
    public static void Prefix(
        IWorldAccessor __instance, ref Vec3d __1)
    {
        // Rewrites the patched method's second argument in place before the original runs.
        __1 = GroundEffectOffset.Shifted(
            __instance.BlockAccessor, __1);
    }
}

public static class GroundSpawnCubePositionPatch
{
    /// <summary>
    /// Each prefix shifts one positional argument, __0 here and __1 below, of the method it
    /// patches.
    /// </summary>
    public static void FirstPositionPrefix(
        IWorldAccessor __instance, ref Vec3d __0)
    {
        __0 = GroundEffectOffset.Shifted(
            __instance.BlockAccessor, __0);
    }

    public static void SecondPositionPrefix(
        IWorldAccessor __instance, ref Vec3d __1)
    {
        __1 = GroundEffectOffset.Shifted(
            __instance.BlockAccessor, __1);
    }
}

/// <summary>
/// The finalizer restores any asset-provided AdvancedParticleProperties
/// shifted in Prefix.
/// </summary>
public readonly struct GroundSpawnParticleState
{
    public GroundSpawnParticleState(
        AdvancedParticleProperties properties, double originalY)
    {
        Properties = properties;
        OriginalY = originalY;
    }

    public AdvancedParticleProperties Properties { get; }
    public double OriginalY { get; }

    public void Restore()
    {
        // A default state has null Properties, so restoring it does nothing.
        if (Properties != null) Properties.basePos.Y = OriginalY;
    }
}

public static class GroundSpawnParticlePatch
{
    public static void Prefix(
        IWorldAccessor __instance,
        ref IParticlePropertiesProvider __0,
        out GroundSpawnParticleState __state)
    {
        __state = default;
        // Exact type checks leave subclasses of either particle type unshifted.
        if (__0.GetType() ==
            typeof(SimpleParticleProperties) &&
            __0 is SimpleParticleProperties simple &&
            GroundEffectOffset.MayHavePlacementAt(
                __instance.BlockAccessor, simple.MinPos) &&
            GroundEffectOffset.TryGet(
                __instance.BlockAccessor, simple.MinPos,
                out float offsetY) &&
            // ClientParticleManager.SpawnParticles stores the provider until
            // every overload has returned, because its queued/async path uses
            // the original object later. Never mutate that shared provider.
            simple.Clone(__instance) is SimpleParticleProperties clone)
        {
            // Only the clone is shifted and passed on, and no state is returned, so the finalizer
            // has nothing to undo.
            clone.MinPos.Y += offsetY;
            __0 = clone;
            return;
        }

        if (__0.GetType() ==
            typeof(AdvancedParticleProperties) &&
            __0 is AdvancedParticleProperties advanced &&
            GroundEffectOffset.MayHavePlacementAt(
                __instance.BlockAccessor, advanced.basePos) &&
            GroundEffectOffset.TryGet(
                __instance.BlockAccessor, advanced.basePos,
                out float advancedOffsetY))
        {
            // Advanced particles are edited in place, so the saved state lets the finalizer reset
            // them even if spawning throws.
            __state = OffsetAdvanced(advanced, advancedOffsetY);
        }
    }

    public static Exception? Finalizer(
        Exception? __exception,
        GroundSpawnParticleState __state)
    {
        __state.Restore();
        return __exception;
    }

    internal static GroundSpawnParticleState OffsetAdvanced(
        AdvancedParticleProperties properties, float offsetY)
    {
        // The original height is kept so the finalizer can undo the shift.
        var state = new GroundSpawnParticleState(
            properties, properties.basePos.Y);
        properties.basePos.Y += offsetY;
        return state;
    }
}
