/*
 * Lets a block be placed on a recessed surface of a chiseled block below or above it. The prefix
 * resolves the surface and then either validates a single-cell footprint or builds a multi-cell
 * plan for beds and grounded multiblocks. It stores the records and open placement and attachment
 * contexts in the state, and the game's placement runs inside those contexts. The postfix commits
 * the records only on success. The finalizer closes the contexts and undoes the depth count even
 * when an exception escapes.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ChiseledGroundPlacement;

public static class GroundPlacementPatch
{
    /// <summary>
    /// Per-thread nesting count; while it is above zero, a placement started inside a handled
    /// placement passes straight to the game.
    /// </summary>
    [ThreadStatic] private static int activeDepth;

    public static bool Prefix(
        Block __instance,
        IWorldAccessor __0, IPlayer __1, ItemStack __2, BlockSelection __3, ref string __4,
        ref bool __result, out GroundPlacementAttempt __state)
    {
        var world = __0;
        var byPlayer = __1;
        var itemStack = __2;
        var blockSel = __3;
        ref var failureCode = ref __4;
        // An empty attempt is assigned first, so every early return leaves a state with no record
        // and OwnsContext false, which the postfix and finalizer ignore.
        __state = new();
        if (activeDepth > 0 || blockSel is null ||
            !GroundPlacementSupport.IsSupportedOnFace(__instance, blockSel.Face)) return true;
        var pos = blockSel.Position;
        if (GroundPlacementRuntime.TryGet(pos, out _)) return true;
        // A DOWN face hangs the block from a ceiling, with the support in the cell above; any
        // other accepted face stands it on the cell below.
        var direction = blockSel.Face == BlockFacing.DOWN ? GroundPlacementDirection.Ceiling : GroundPlacementDirection.Floor;
        var supportPos = direction == GroundPlacementDirection.Ceiling ? pos.UpCopy() : pos.DownCopy();
        if (world.BlockAccessor.GetBlockEntity(supportPos) is not BlockEntityMicroBlock support) return true;

        if (!GroundPlacementSupport.TryResolveSurface(support, blockSel, out var resolvedSurface, out var exteriorBoundary))
        {
            // On the outer boundary vanilla decides; otherwise the failure is reported here.
            if (exteriorBoundary) return true;
            failureCode = "chiseledgroundplacement-recessedsurfaceinvalid";
            __result = false;
            return false;
        }

        // Beds and grounded standard controllers on a floor take the multi-cell path, which covers
        // all member cells and all support cells.
        if (direction == GroundPlacementDirection.Floor && blockSel.Face == BlockFacing.UP &&
            (__instance is BlockBed || GroundMultiblockSupport.IsGroundedStandardController(__instance)))
        {
            if (!GroundMultiblockSupport.TryCreateFloorPlan(__instance, world, byPlayer, itemStack, blockSel, resolvedSurface, out var plan))
            {
                failureCode = "chiseledgroundplacement-recessedobjectobstructed";
                __result = false;
                return false;
            }
            // Claims must allow building on every member and every support cell; a placement
            // without a player skips this check.
            if (byPlayer is not null && (!HasBuildAccess(world, byPlayer, plan.Members) || !HasBuildAccess(world, byPlayer, plan.Supports)))
            {
                // Resync the held slot before reporting the claim failure.
                byPlayer.InventoryManager.ActiveHotbarSlot.MarkDirty();
                failureCode = "claimed";
                __result = false;
                return false;
            }
            // The depth is raised only together with OwnsContext = true, which keeps the
            // finalizer's decrement paired with this increment.
            activeDepth++;
            __state = new()
            {
                Record = plan.Records[0],
                Records = plan.Records,
                MulticellPlan = plan,
                World = world,
                PlacementContext = GroundPlacementRuntime.UsePlacements(plan.Records),
                AttachmentContext = GroundPlacementRuntime.AllowAttachments(plan.Supports, blockSel.Face),
                OwnsContext = true
            };
            return true;
        }

        // Single-cell path: the footprint bounds must be found, and the support surface must be
        // valid across them at the resolved plane.
        if (!GroundPlacementSupport.TryGetFootprint(__instance, world.BlockAccessor, pos, out var minX, out var minZ, out var maxX, out var maxZ) ||
            !GroundPlacementSupport.ValidateSurface(support, direction, resolvedSurface.Plane, minX, minZ, maxX, maxZ))
        {
            failureCode = "chiseledgroundplacement-recessedobjectobstructed";
            __result = false;
            return false;
        }
        var record = new GroundPlacementRecord
        {
            PlacementId = Guid.NewGuid().ToString("N"),
            ObjectX = pos.X,
            ObjectY = pos.Y,
            ObjectZ = pos.Z,
            Dimension = pos.dimension,
            SurfacePlane = resolvedSurface.Plane,
            AnchorX = resolvedSurface.AnchorX,
            AnchorZ = resolvedSurface.AnchorZ,
            FootprintMinX = minX,
            FootprintMinZ = minZ,
            FootprintMaxX = maxX,
            FootprintMaxZ = maxZ,
            Direction = direction
        };
        record.SetSupport(supportPos);

        activeDepth++;
        __state = new()
        {
            Record = record,
            Records = [record],
            World = world,
            PlacementContext = GroundPlacementRuntime.UsePlacement(record),
            AttachmentContext = GroundPlacementRuntime.AllowAttachment(supportPos, blockSel.Face),
            OwnsContext = true
        };
        // Ceiling oil lamps bypass the game's placement and are placed here while the contexts are
        // still open; the postfix then sees this __result.
        if (RequiresDirectCeilingPlacement(__instance, blockSel.Face))
        {
            __result = TryPlaceCeilingVariant(__instance, world, byPlayer, itemStack, blockSel, ref failureCode);
            return false;
        }
        return true;
    }

    // Oil lamps placed on a ceiling are placed directly as their down-facing variant.
    internal static bool RequiresDirectCeilingPlacement(Block block, BlockFacing face) =>
        face == BlockFacing.DOWN && block is BlockOilLamp;

    /// <summary>
    /// Runs the block's own placement check, then places its variant with orientation "down"; a
    /// missing or non-lamp variant fails with "requireattachable".
    /// </summary>
    private static bool TryPlaceCeilingVariant(
        Block block, IWorldAccessor world, IPlayer? byPlayer, ItemStack? itemStack, BlockSelection blockSelection, ref string failureCode)
    {
        if (!block.CanPlaceBlock(world, byPlayer, blockSelection, ref failureCode)) return false;
        var ceilingBlock = world.GetBlock(block.CodeWithVariant("orientation", "down"));
        if (ceilingBlock?.Code is null || ceilingBlock is not BlockOilLamp)
        {
            failureCode = "requireattachable";
            return false;
        }
        return ceilingBlock.DoPlaceBlock(world, byPlayer, blockSelection, itemStack!);
    }

    public static void Postfix(bool __result, GroundPlacementAttempt __state)
    {
        // Records are stored only if placement succeeded, the state holds records and a world, any
        // multi-cell plan still matches the placed topology, and the block now at each record's
        // position is supported on that record's face.
        if (!__result || __state?.Record is null || __state.Records is null ||
            __state.World is null ||
            (__state.MulticellPlan is not null && !GroundMultiblockSupport.MatchesPlacedTopology(__state.World, __state.MulticellPlan)) ||
            __state.Records.Any(record => !GroundPlacementSupport.IsSupportedOnFace(__state.World.BlockAccessor.GetBlock(record.ObjectPos), record.SupportFace))) return;
        GroundPlacementRuntime.Add(__state.World, __state.Records);
    }

    /// <summary>
    /// Runs whether or not the method threw, and returns the exception unchanged; only states that
    /// own contexts dispose them and decrement the depth.
    /// </summary>
    public static System.Exception? Finalizer(System.Exception? __exception, GroundPlacementAttempt __state)
    {
        if (__state?.OwnsContext == true)
        {
            __state.Dispose();
            activeDepth--;
        }
        return __exception;
    }

    private static bool HasBuildAccess(IWorldAccessor world, IPlayer player, IEnumerable<BlockPos> positions) =>
        positions.All(pos => world.Claims.TryAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak));
}
