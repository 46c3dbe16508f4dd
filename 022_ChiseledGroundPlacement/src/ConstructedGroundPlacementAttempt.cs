/*
 * Carries what a placement prefix prepares to its postfix and finalizer, and uses it so a sneaking
 * dry-grass click on a chiseled block's top face can start a firepit construction stage in the
 * cell above. The prefix validates surface and footprint for the first construct stage, builds a
 * record and opens runtime contexts. The postfix records the placement only if a supported firepit
 * appeared, and the finalizer closes the contexts whether or not the original threw.
 */
using HarmonyLib;
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ChiseledGroundPlacement;

/// <summary>
/// A default instance has only null members, so disposing it does nothing.
/// </summary>
public sealed class ConstructedGroundPlacementAttempt : IDisposable
{
    public GroundPlacementRecord? Record { get; init; }
    public IWorldAccessor? World { get; init; }
    public IDisposable? PlacementContext { get; init; }
    public IDisposable? AttachmentContext { get; init; }

    public void Dispose()
    {
        // Contexts close in reverse of their opening order, attachment before placement.
        AttachmentContext?.Dispose();
        PlacementContext?.Dispose();
    }
}

/// <summary>
/// Supports placing a complete, unchiseled vanilla firepit over chiseled
/// ground by starting its first construction stage directly.
/// </summary>
[HarmonyPatch(typeof(ItemDryGrass), nameof(ItemDryGrass.OnHeldInteractStart))]
public static class ChiseledFirepitConstructionPatch
{
    [HarmonyPrefix]
    public static bool Prefix(
        ItemSlot itemslot,
        EntityAgent byEntity,
        BlockSelection blockSel,
        ref EnumHandHandling handHandling,
        out ConstructedGroundPlacementAttempt __state)
    {
        // Set before any return because __state is an out parameter and the finalizer disposes it
        // on every path.
        __state = new ConstructedGroundPlacementAttempt();
        var world = byEntity?.World;
        BlockEntityMicroBlock? blockEntity;

        // Mirror ItemDryGrass.OnHeldInteractStart's own target guard.
        if (world == null ||
            byEntity!.Controls?.ShiftKey != true ||
            blockSel?.Face != BlockFacing.UP ||
            blockSel.HitPosition == null ||
            blockSel.DidOffset ||
            world.BlockAccessor.GetBlockEntity(blockSel.Position)
                is not BlockEntityMicroBlock) return true;
        // Fetched again because the pattern test above binds no variable; that test already
        // confirmed the type, so the cast holds.
        blockEntity = (BlockEntityMicroBlock)
            world.BlockAccessor.GetBlockEntity(
                blockSel.Position);
        // Dense-chisel block storage makes same-face construction ambiguous.
        // A block already holding items cannot be the firepit target, while a
        // new/empty chiseled platform still remains eligible below.
        if (ModCompatibility.DenseChiselHasStoredItems(blockEntity!))
        {
            return true;
        }

        if (!GroundPlacementSupport.TryResolveSurface(
            blockEntity!, blockSel!,
            out var surface, out var exteriorBoundary))
        {
            if (exteriorBoundary) return true;
            handHandling = EnumHandHandling.PreventDefault;
            return false;
        }

        // The first construction stage is fetched by code; if it is missing or unsupported, the
        // click is consumed instead of going to vanilla.
        var firepit = world.GetBlock(
            new AssetLocation("game", "firepit-construct1"));
        var firepitPos = blockSel.Position.UpCopy();
        if (firepit == null ||
            !GroundPlacementSupport.IsSupported(firepit) ||
            world.BlockAccessor.GetBlock(firepitPos).Replaceable < 6000 ||
            !GroundPlacementSupport.TryGetFootprint(
                firepit, world.BlockAccessor, firepitPos,
                out var minX, out var minZ,
                out var maxX, out var maxZ) ||
            !GroundPlacementSupport.ValidatePlatform(
                blockEntity!, surface.Plane,
                minX, minZ, maxX, maxZ))
        {
            handHandling = EnumHandHandling.PreventDefault;
            return false;
        }

        var record = new GroundPlacementRecord
        {
            PlacementId = Guid.NewGuid().ToString("N"),
            ObjectX = firepitPos.X, ObjectY = firepitPos.Y,
            ObjectZ = firepitPos.Z, Dimension = firepitPos.dimension,
            SurfacePlane = surface.Plane,
            AnchorX = surface.AnchorX, AnchorZ = surface.AnchorZ,
            FootprintMinX = minX, FootprintMinZ = minZ,
            FootprintMaxX = maxX, FootprintMaxZ = maxZ
        };
        record.SetSupport(blockSel.Position);
        __state = new ConstructedGroundPlacementAttempt
        {
            Record = record,
            World = world,
            PlacementContext = GroundPlacementRuntime.UsePlacement(record),
            AttachmentContext = GroundPlacementRuntime.AllowAttachment(
                blockSel.Position)
        };
        // Returning true runs the original dry-grass handler while the placement and attachment
        // contexts stay open.
        return true;
    }

    [HarmonyPostfix]
    public static void Postfix(
        ItemSlot itemslot,
        EntityAgent byEntity,
        BlockSelection blockSel,
        ConstructedGroundPlacementAttempt __state)
    {
        if (__state.Record == null || __state.World == null) return;
        var construct = __state.World.BlockAccessor.GetBlock(
            __state.Record.ObjectPos);
        // Only a supported firepit at ObjectPos counts as success; otherwise the record is dropped
        // and the finalizer just closes the contexts.
        if (construct is BlockFirepit &&
            GroundPlacementSupport.IsSupported(construct))
        {
            GroundPlacementRuntime.Add(
                __state.World, __state.Record);
        }
    }

    [HarmonyFinalizer]
    public static Exception? Finalizer(
        Exception? __exception,
        ConstructedGroundPlacementAttempt __state)
    {
        __state.Dispose();
        return __exception;
    }
}
