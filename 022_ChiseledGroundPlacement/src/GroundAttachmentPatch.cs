/*
 * Overrides the microblock attachment check. The override applies when the runtime allows
 * attaching at this position and face, or when an UP or DOWN face borders a multi-cell placement
 * that accepts this position as its support. In either case it forces the result to true and skips
 * the game's check; otherwise the game's check runs unchanged.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ChiseledGroundPlacement;

[HarmonyPatch(typeof(BlockMicroBlock), nameof(BlockMicroBlock.CanAttachBlockAt))]
public static class GroundAttachmentPatch
{
    [HarmonyPrefix]
    public static bool Prefix(
        IBlockAccessor world, Block block, BlockPos pos, BlockFacing blockFace, ref bool __result)
    {
        var attachmentAllowed = GroundPlacementRuntime.AttachmentAllowed(pos, blockFace);
        // For UP or DOWN faces, the cell next to pos in the face's direction must hold a
        // multi-cell placement that has pos as support on this same face, and the attaching block
        // must be accepted on that face.
        var supportPos = blockFace == BlockFacing.DOWN ? pos.DownCopy() : pos.UpCopy();
        var multiCellSupport =
            (blockFace == BlockFacing.UP || blockFace == BlockFacing.DOWN) &&
            GroundMultiblockSupport.TryGetPlacement(world, supportPos, out var placement) &&
            GroundMultiblockSupport.IsSupportFor(world, placement, pos) &&
            placement.SupportFace == blockFace &&
            GroundPlacementSupport.IsSupportedOnFaceIgnoringBlacklist(block, blockFace);
        if (!attachmentAllowed && !multiCellSupport) return true;

        __result = true;
        return false;
    }
}
