/*
 * Plans, validates and looks up placements of multi-cell blocks on chiseled floors: beds as
 * head/feet pairs, and standard multiblocks whose controller sits on their bottom layer. Planning
 * derives the member cells and the cells directly under the lowest layer as supports. It then
 * checks each support's chiseled surface over the full 0-15 square on the hit plane and builds
 * records. Validation re-walks the same topology in the world. It returns Unavailable when a
 * needed chunk is not loaded and Invalid when members, counterparts or supports no longer match.
 * Lookups resolve a filler cell to its controller before searching runtime and stored records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ChiseledGroundPlacement;

/// <summary>
/// Beds carry one record per member cell, while other multiblocks carry a single record at the
/// controller; Supports are the cells beneath the lowest members.
/// </summary>
internal sealed class GroundMulticellPlan
{
    public required List<GroundPlacementRecord> Records { get; init; }
    public required List<BlockPos> Supports { get; init; }
    public required List<BlockPos> Members { get; init; }
    public bool IsBed { get; init; }
}

internal static class GroundMultiblockSupport
{
    /// <summary>
    /// Mechanical-power multiblocks are matched by full type name and kept out of
    /// grounded-controller handling.
    /// </summary>
    private static readonly HashSet<string> MechanicalTypeNames = new(StringComparer.Ordinal)
    {
        "Vintagestory.GameContent.Mechanics.BlockLargeGear3m",
        "Vintagestory.GameContent.Mechanics.BlockPulverizer",
        "Vintagestory.GameContent.Mechanics.BlockMPMultiblockGear",
        "Vintagestory.GameContent.Mechanics.BlockMPMultiblockPulverizer"
    };

    public static bool IsMechanicalException(Block block) =>
        MechanicalTypeNames.Contains(block.GetType().FullName ?? "");

    /// <summary>
    /// Returns the first BlockBehaviorMultiblock found; a null block or null behavior list yields
    /// false.
    /// </summary>
    public static bool TryGetStandardBehavior(Block block, out BlockBehaviorMultiblock behavior)
    {
        foreach (BlockBehavior candidate in block?.BlockBehaviors ?? [])
        {
            if (candidate is BlockBehaviorMultiblock multiblock)
            {
                behavior = multiblock;
                return true;
            }
        }
        behavior = null;
        return false;
    }

    /// <summary>
    /// Qualifies only a non-null block that is not itself a BlockMultiblock filler and not one of
    /// the mechanical types, carrying a multiblock behavior whose relative controller position has
    /// Y 0.
    /// </summary>
    public static bool IsGroundedStandardController(Block block) =>
        block is not BlockMultiblock
        && block is not null
        && !IsMechanicalException(block)
        && TryGetStandardBehavior(block, out BlockBehaviorMultiblock behavior)
        && behavior.ControllerPositionRel is not null
        && behavior.ControllerPositionRel.Y == 0;

    /// <summary>
    /// Collects a copy of every position the behavior iterates from controllerPos; an exception
    /// clears the list and fails. Success needs a non-empty list containing the controller itself.
    /// members is the same list instance, so it is empty rather than null on failure.
    /// </summary>
    public static bool TryGetStandardMembers(Block block, BlockPos controllerPos, out List<BlockPos> members)
    {
        var collected = new List<BlockPos>();
        members = collected;
        if (!IsGroundedStandardController(block) || !TryGetStandardBehavior(block, out BlockBehaviorMultiblock behavior))
            return false;

        try
        {
            behavior.IterateOverEach(controllerPos, pos =>
            {
                collected.Add(pos.Copy());
                return true;
            });
        }
        catch
        {
            collected.Clear();
            return false;
        }

        return members.Count > 0 && members.Exists(pos => pos.Equals(controllerPos));
    }

    public static bool TryGetGroundSupports(Block block, BlockPos controllerPos, out List<BlockPos> supports)
    {
        supports = new List<BlockPos>();
        if (!TryGetStandardMembers(block, controllerPos, out List<BlockPos> members))
            return false;

        // Fails unless the controller is on the lowest member layer. Example: members at Y 64 and
        // 65 with the controller at 64 give one support at Y 63 under each Y-64 member.
        int lowest = int.MaxValue;
        foreach (BlockPos member in members)
            lowest = Math.Min(lowest, member.Y);
        if (lowest != controllerPos.Y)
            return false;

        foreach (BlockPos member in members)
        {
            if (member.Y == lowest)
                supports.Add(member.DownCopy(1));
        }
        return supports.Count > 0;
    }

    /// <summary>
    /// Succeeds only for a filler cell whose control position is non-null and differs from pos; on
    /// failure controllerPos stays pos.
    /// </summary>
    public static bool TryResolveController(IBlockAccessor accessor, BlockPos pos, out BlockPos controllerPos)
    {
        controllerPos = pos;
        if (accessor.GetBlock(pos) is not BlockMultiblock multiblock)
            return false;

        BlockPos resolved = multiblock.GetControlBlockPos(pos);
        if (resolved is null || resolved.Equals(pos))
            return false;

        controllerPos = resolved;
        return true;
    }

    public static bool TryGetPlacement(IBlockAccessor accessor, BlockPos pos, out GroundPlacementRecord record)
    {
        // Runtime records are checked before stored ones, first at pos and then at the resolved
        // controller, so a filler cell finds the controller's record.
        if (GroundPlacementRuntime.TryGet(pos, out record) || GroundPlacementStore.TryGet(accessor, pos, out record))
            return true;

        return TryResolveController(accessor, pos, out BlockPos controllerPos)
            && (GroundPlacementRuntime.TryGet(controllerPos, out record)
                || GroundPlacementStore.TryGet(accessor, controllerPos, out record));
    }

    /// <summary>
    /// Non-floor records, and floor records whose block no longer yields supports, compare against
    /// the single stored support; otherwise any cell under the multiblock's bottom layer counts.
    /// </summary>
    public static bool IsSupportFor(IBlockAccessor accessor, GroundPlacementRecord record, BlockPos supportPos)
    {
        if (record.Direction != GroundPlacementDirection.Floor)
            return record.SupportPos.Equals(supportPos);

        if (!TryGetGroundSupports(accessor.GetBlock(record.ObjectPos), record.ObjectPos, out List<BlockPos> supports))
            return record.SupportPos.Equals(supportPos);

        return supports.Exists(candidate => candidate.Equals(supportPos));
    }

    /// <summary>
    /// Part and facing come from the last two code parts. Feet look opposite their facing and the
    /// head looks along it; any other part or an unknown facing fails, leaving counterpart as pos.
    /// </summary>
    public static bool TryGetBedCounterpart(Block block, BlockPos pos, out BlockPos counterpart)
    {
        counterpart = pos;
        if (block is not BlockBed)
            return false;

        string part = block.LastCodePart(1);
        BlockFacing facing = BlockFacing.FromCode(block.LastCodePart(0));
        if (facing is null || (part != "head" && part != "feet"))
            return false;

        counterpart = pos.AddCopy(part == "feet" ? facing.Opposite : facing);
        return true;
    }

    public static bool IsMatchingBedCounterpart(Block source, BlockPos sourcePos, Block other, BlockPos otherPos)
    {
        if (source is not BlockBed
            || other is not BlockBed
            || !TryGetBedCounterpart(source, sourcePos, out BlockPos counterpart)
            || !counterpart.Equals(otherPos))
            return false;

        string sourcePart = source.LastCodePart(1);
        string otherPart = other.LastCodePart(1);
        bool pairedParts = (sourcePart == "head" && otherPart == "feet") || (sourcePart == "feet" && otherPart == "head");
        if (!pairedParts || !source.Code.Domain.Equals(other.Code.Domain, StringComparison.OrdinalIgnoreCase))
            return false;

        // The other half's path must equal this path with the -head- segment swapped for -feet-,
        // or the reverse, matched ordinally within the same domain.
        string expectedPath = sourcePart == "head"
            ? source.Code.Path.Replace("-head-", "-feet-", StringComparison.Ordinal)
            : source.Code.Path.Replace("-feet-", "-head-", StringComparison.Ordinal);
        return expectedPath.Equals(other.Code.Path, StringComparison.Ordinal);
    }

    public static bool TryCreateFloorPlan(Block block, IWorldAccessor world, IPlayer byPlayer, ItemStack itemStack,
        BlockSelection selection, GroundSurfaceHit hit, out GroundMulticellPlan plan)
    {
        plan = null;
        var members = new List<BlockPos>();
        var supports = new List<BlockPos>();
        bool isBed = block is BlockBed;

        if (isBed)
        {
            // The bed faces opposite the player's suggested horizontal orientation. The second
            // cell is one step along that orientation from the clicked cell, and both head and
            // feet variants must accept support on an UP face.
            BlockFacing[] orientation = Block.SuggestedHVOrientation(byPlayer, selection);
            if (orientation.Length == 0 || orientation[0] is null)
                return false;

            string facingCode = orientation[0].Opposite.Code;
            Block head = world.GetBlock(block.CodeWithParts("head", facingCode));
            Block feet = world.GetBlock(block.CodeWithParts("feet", facingCode));
            if (!GroundPlacementSupport.IsSupportedOnFace(head, BlockFacing.UP)
                || !GroundPlacementSupport.IsSupportedOnFace(feet, BlockFacing.UP))
                return false;

            BlockPos first = selection.Position.Copy();
            BlockPos second = first.AddCopy(orientation[0]);
            members.Add(first);
            members.Add(second);
            supports.Add(first.DownCopy(1));
            supports.Add(second.DownCopy(1));
        }
        else if (!TryGetStandardPlacementTopology(block, byPlayer, itemStack, selection, out _, out members, out supports))
        {
            return false;
        }

        // Every support must be a chiseled block whose surface validates on the hit plane across
        // the whole 0-15 square.
        foreach (BlockPos supportPos in supports)
        {
            if (world.BlockAccessor.GetBlockEntity(supportPos) is not BlockEntityMicroBlock support
                || !GroundPlacementSupport.ValidateSurface(support, GroundPlacementDirection.Floor, hit.Plane, 0, 0, 15, 15))
                return false;
        }

        var records = new List<GroundPlacementRecord>();
        // Bed halves each get a record. Other multiblocks record only the controller at the
        // clicked cell, supported by the block below it.
        if (isBed)
        {
            foreach (BlockPos member in members)
                records.Add(CreateRecord(member, member.DownCopy(1), hit));
        }
        else
        {
            records.Add(CreateRecord(selection.Position, selection.Position.DownCopy(1), hit));
        }

        plan = new GroundMulticellPlan { Records = records, Supports = supports, Members = members, IsBed = isBed };
        return true;
    }

    /// <summary>
    /// A look-aware block, or one with a look-aware behavior, is replaced by the variant it picks
    /// for this player and selection before topology is read. A throwing call or a null variant
    /// fails.
    /// </summary>
    internal static bool TryGetStandardPlacementTopology(Block heldBlock, IPlayer byPlayer, ItemStack itemStack,
        BlockSelection selection, out Block placementBlock, out List<BlockPos> members, out List<BlockPos> supports)
    {
        placementBlock = heldBlock;
        members = new List<BlockPos>();
        supports = new List<BlockPos>();

        ILookAwarePlacement lookAware = heldBlock as ILookAwarePlacement
            ?? (heldBlock.BlockBehaviors ?? []).OfType<ILookAwarePlacement>().FirstOrDefault();
        if (lookAware is not null)
        {
            try
            {
                placementBlock = lookAware.GetLookAwareBlockVariant(byPlayer, itemStack, selection);
            }
            catch
            {
                return false;
            }
            if (placementBlock is null)
                return false;
        }

        return TryGetStandardMembers(placementBlock, selection.Position, out members)
            && TryGetGroundSupports(placementBlock, selection.Position, out supports);
    }

    /// <summary>
    /// Confirms after placement that the world holds what was planned: a matching bed pair, or a
    /// grounded controller whose other members are fillers pointing back at it.
    /// </summary>
    public static bool MatchesPlacedTopology(IWorldAccessor world, GroundMulticellPlan plan)
    {
        if (plan.IsBed)
        {
            if (plan.Members.Count != 2)
                return false;
            Block first = world.BlockAccessor.GetBlock(plan.Members[0]);
            Block second = world.BlockAccessor.GetBlock(plan.Members[1]);
            return IsMatchingBedCounterpart(first, plan.Members[0], second, plan.Members[1]);
        }

        GroundPlacementRecord record = plan.Records[0];
        if (!IsGroundedStandardController(world.BlockAccessor.GetBlock(record.ObjectPos)))
            return false;

        foreach (BlockPos member in plan.Members)
        {
            if (member.Equals(record.ObjectPos))
                continue;
            if (world.BlockAccessor.GetBlock(member) is not BlockMultiblock multiblock
                || !multiblock.GetControlBlockPos(member).Equals(record.ObjectPos))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Requires the stored support to be directly under the controller. Cells are checked in order,
    /// so Unavailable is returned only when no earlier cell already proved Invalid.
    /// </summary>
    public static GroundPlacementValidation ValidateStandard(IWorldAccessor world, GroundPlacementRecord record, Block block)
    {
        if (!TryGetStandardMembers(block, record.ObjectPos, out List<BlockPos> members)
            || !TryGetGroundSupports(block, record.ObjectPos, out List<BlockPos> supports)
            || !record.SupportPos.Equals(record.ObjectPos.DownCopy(1)))
            return GroundPlacementValidation.Invalid;

        foreach (BlockPos member in members)
        {
            if (world.BlockAccessor.GetChunkAtBlockPos(member) is null)
                return GroundPlacementValidation.Unavailable;
            if (member.Equals(record.ObjectPos))
                continue;
            if (world.BlockAccessor.GetBlock(member) is not BlockMultiblock multiblock
                || !multiblock.GetControlBlockPos(member).Equals(record.ObjectPos))
                return GroundPlacementValidation.Invalid;
        }

        foreach (BlockPos supportPos in supports)
        {
            if (world.BlockAccessor.GetChunkAtBlockPos(supportPos) is null)
                return GroundPlacementValidation.Unavailable;
            if (world.BlockAccessor.GetBlockEntity(supportPos) is not BlockEntityMicroBlock support
                || !GroundPlacementSupport.ValidateSurface(support, GroundPlacementDirection.Floor, record.SurfacePlane, 0, 0, 15, 15))
                return GroundPlacementValidation.Invalid;
        }
        return GroundPlacementValidation.Valid;
    }

    /// <summary>
    /// A bed half is valid only if its counterpart is the matching half and has its own stored
    /// Floor record. That record must be supported directly below on the same plane, and both
    /// supports must still validate.
    /// </summary>
    public static GroundPlacementValidation ValidateBed(IWorldAccessor world, GroundPlacementRecord record, Block block)
    {
        if (!record.SupportPos.Equals(record.ObjectPos.DownCopy(1))
            || !TryGetBedCounterpart(block, record.ObjectPos, out BlockPos counterpart))
            return GroundPlacementValidation.Invalid;

        if (world.BlockAccessor.GetChunkAtBlockPos(counterpart) is null)
            return GroundPlacementValidation.Unavailable;

        Block other = world.BlockAccessor.GetBlock(counterpart);
        if (!IsMatchingBedCounterpart(block, record.ObjectPos, other, counterpart)
            || !GroundPlacementStore.TryGet(world.BlockAccessor, counterpart, out GroundPlacementRecord otherRecord)
            || otherRecord.Direction != GroundPlacementDirection.Floor
            || !otherRecord.SupportPos.Equals(counterpart.DownCopy(1))
            || otherRecord.SurfacePlane != record.SurfacePlane)
            return GroundPlacementValidation.Invalid;

        foreach (BlockPos member in new[] { record.ObjectPos, counterpart })
        {
            BlockPos supportPos = member.DownCopy(1);
            if (world.BlockAccessor.GetChunkAtBlockPos(supportPos) is null)
                return GroundPlacementValidation.Unavailable;
            if (world.BlockAccessor.GetBlockEntity(supportPos) is not BlockEntityMicroBlock support
                || !GroundPlacementSupport.ValidateSurface(support, GroundPlacementDirection.Floor, record.SurfacePlane, 0, 0, 15, 15))
                return GroundPlacementValidation.Invalid;
        }
        return GroundPlacementValidation.Valid;
    }

    /// <summary>
    /// Records built here always cover the full 0-15 footprint and use the Floor direction.
    /// </summary>
    private static GroundPlacementRecord CreateRecord(BlockPos objectPos, BlockPos supportPos, GroundSurfaceHit hit)
    {
        var record = new GroundPlacementRecord
        {
            PlacementId = Guid.NewGuid().ToString("N"),
            ObjectX = objectPos.X,
            ObjectY = objectPos.Y,
            ObjectZ = objectPos.Z,
            Dimension = objectPos.dimension,
            SurfacePlane = hit.Plane,
            AnchorX = hit.AnchorX,
            AnchorZ = hit.AnchorZ,
            FootprintMinX = 0,
            FootprintMinZ = 0,
            FootprintMaxX = 15,
            FootprintMaxZ = 15,
            Direction = GroundPlacementDirection.Floor
        };
        record.SetSupport(supportPos);
        return record;
    }
}
