/*
 * Keeps a bed on a ground placement from leaving the player at an unadjusted height. On the
 * server, the prefix saves the placement's vertical offset and the entity's position before
 * DidUnmount runs; the postfix then shifts the entity by that offset if the original moved it and
 * the target spot is free.
 */
using HarmonyLib;
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ChiseledGroundPlacement;

public readonly struct GroundBedUnmountState
{
    public GroundBedUnmountState(float offsetY, Vec3d before)
    {
        OffsetY = offsetY;
        Before = before;
    }

    public float OffsetY { get; }
    // Vanilla BedDamage selections can rewrite the position passed to the
    // later DidUnmount invocation. Compare the live entity so a legitimate
    // damage relocation cannot be shifted a second time.
    public Vec3d Before { get; }
}

[HarmonyPatch(typeof(BlockEntityBed), nameof(BlockEntityBed.DidUnmount))]
public static class GroundBedUnmountPatch
{
    [HarmonyPrefix]
    public static void Prefix(
        BlockEntityBed __instance,
        EntityAgent entityAgent,
        out GroundBedUnmountState __state)
    {
        var api = __instance.Api;
        if (api?.Side == EnumAppSide.Server &&
            GroundPlacementStore.TryGet(
                __instance.Api.World.BlockAccessor,
                __instance.Pos,
                out var placement))
        {
            __state = new GroundBedUnmountState(
                placement.OffsetY,
                entityAgent.Pos.XYZ.Clone());
            return;
        }

        // A default state has zero OffsetY and null Before, which the postfix treats as nothing to
        // do.
        __state = default;
    }

    [HarmonyPostfix]
    public static void Postfix(
        BlockEntityBed __instance,
        EntityAgent entityAgent,
        GroundBedUnmountState __state)
    {
        if (__state.OffsetY == 0f ||
            __state.Before == null ||
            __instance.Api?.Side != EnumAppSide.Server ||
            !MovedFrom(__state.Before, entityAgent.Pos.XYZ))
        {
            return;
        }

        var target = entityAgent.Pos.XYZ.AddCopy(0f, __state.OffsetY, 0f);
        var world = __instance.Api.World;
        // If the shifted position would collide, the entity stays where DidUnmount put it.
        if (!world.CollisionTester.IsColliding(
            world.BlockAccessor, entityAgent.SelectionBox, target, false))
        {
            entityAgent.TeleportTo(target);
        }
    }

    internal static bool MovedFrom(Vec3d before, Vec3d after)
    {
        // A per-axis tolerance of 0.001 absorbs rounding noise, e.g. X 10.0000 before and 10.0004
        // after counts as unmoved.
        return Math.Abs(before.X - after.X) > 0.001 ||
               Math.Abs(before.Y - after.Y) > 0.001 ||
               Math.Abs(before.Z - after.Z) > 0.001;
    }
}
