/*
 * Lets a sneaking top-face click with a pileable item start a pile above a chiseled block. The
 * prefix checks the target, resolves surface and footprint, builds a placement record and opens
 * runtime contexts that stay active while the original handler runs. The postfix keeps the record
 * only if a supported item pile appeared, then reconciles stacking at the clicked block, and the
 * finalizer closes the contexts even if the original throws.
 */
using HarmonyLib;
using System;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ChiseledGroundPlacement;

/// <summary>
/// Lets a player start a new ordinary loose-item pile on an already-chiseled
/// platform. Chiseled blocks already holding stored items remain on the
/// vanilla storage path.
/// </summary>
[HarmonyPatch(typeof(ItemPileable),
    nameof(ItemPileable.OnHeldInteractStart))]
public static class ChiseledLegacyItemPilePlacementPatch
{
    /// <summary>
    /// Looked up by name through reflection; when absent it is null, the code resolves to null and
    /// the prefix falls back to vanilla.
    /// </summary>
    private static readonly PropertyInfo? PileBlockCode = AccessTools.Property(
        typeof(ItemPileable), "PileBlockCode");

    [HarmonyPrefix]
    public static bool Prefix(
        ItemPileable __instance,
        EntityAgent byEntity,
        BlockSelection blockSel,
        ref EnumHandHandling handling,
        out ConstructedGroundPlacementAttempt __state)
    {
        // Assigned first because an out __state must be set on every return path and the finalizer
        // disposes it unconditionally.
        __state = new ConstructedGroundPlacementAttempt();
        var world = byEntity?.World;
        if (!__instance.IsPileable ||
            world == null ||
            byEntity!.Controls?.ShiftKey != true ||
            blockSel?.Face != BlockFacing.UP ||
            blockSel.HitPosition == null ||
            world.BlockAccessor.GetBlockEntity(blockSel.Position)
                is not BlockEntityMicroBlock blockEntity ||
            ModCompatibility.DenseChiselHasStoredItems(blockEntity))
        {
            return true;
        }

        AssetLocation? code;
        // A getter that throws is treated like a missing code: vanilla handles the click.
        try
        {
            code = PileBlockCode?.GetValue(__instance) as AssetLocation;
        }
        catch
        {
            return true;
        }
        var pile = code == null ? null : world.GetBlock(code);
        if (pile == null || !GroundPlacementSupport.IsSupported(pile))
            return true;

        if (!GroundPlacementSupport.TryResolveSurface(
            blockEntity, blockSel,
            out var surface, out var exteriorBoundary))
        {
            // A hit on the block's outer boundary goes to vanilla; any other unresolved surface
            // consumes the click, since returning false skips the original and PreventDefault
            // stops further handling.
            if (exteriorBoundary) return true;
            handling = EnumHandHandling.PreventDefault;
            return false;
        }

        var pos = blockSel.Position.UpCopy();
        // The cell above must be replaceable, the pile must yield a footprint there, and the
        // chiseled platform must cover that footprint on the resolved plane; otherwise the click
        // is consumed with nothing placed.
        if (world.BlockAccessor.GetBlock(pos).Replaceable < 6000 ||
            !GroundPlacementSupport.TryGetFootprint(
                pile, world.BlockAccessor, pos,
                out var minX, out var minZ,
                out var maxX, out var maxZ) ||
            !GroundPlacementSupport.ValidatePlatform(
                blockEntity, surface.Plane,
                minX, minZ, maxX, maxZ))
        {
            handling = EnumHandHandling.PreventDefault;
            return false;
        }

        var record = new GroundPlacementRecord
        {
            PlacementId = Guid.NewGuid().ToString("N"),
            ObjectX = pos.X, ObjectY = pos.Y, ObjectZ = pos.Z,
            Dimension = pos.dimension, SurfacePlane = surface.Plane,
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
        return true;
    }

    [HarmonyPostfix]
    public static void Postfix(
        EntityAgent byEntity,
        BlockSelection blockSel,
        ConstructedGroundPlacementAttempt __state)
    {
        var world = __state.World ?? byEntity?.World;
        if (__state.Record != null && world != null)
        {
            var pile = world.BlockAccessor.GetBlock(__state.Record.ObjectPos);
            // The original may decline to place, so the record is added only if the block now at
            // ObjectPos is a supported item pile.
            if (pile is IBlockItemPile &&
                GroundPlacementSupport.IsSupported(pile))
            {
                GroundPlacementRuntime.Add(world, __state.Record);
            }
        }
        // Runs even without a record, so clicks that fell through to vanilla still reconcile
        // stacking at the clicked block.
        if (world != null && blockSel != null)
            GroundPlacementRuntime.ReconcileVerticalStackAt(
                world, blockSel.Position);
    }

    [HarmonyFinalizer]
    public static Exception? Finalizer(
        Exception? __exception, ConstructedGroundPlacementAttempt __state)
    {
        __state.Dispose();
        return __exception;
    }
}
