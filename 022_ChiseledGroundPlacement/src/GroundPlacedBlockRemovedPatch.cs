/*
 * Cleans up placement records after a block removal. The postfix finds the world and position
 * among the arguments by type. It stops if the runtime has preserved the placement, or if the
 * block now at the position can keep the existing record. Otherwise it removes the record at that
 * position, and for a bed it also removes the record at the bed's counterpart cell.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ChiseledGroundPlacement;

public static class GroundPlacedBlockRemovedPatch
{
    // A replacement of the same type, domain and entity class keeps the record.
    internal static bool CanPreserveReplacement(Block? removedBlock, Block? replacementBlock, GroundPlacementRecord record)
    {
        // A block without a code, or a removed block without an entity class, can never keep a
        // record.
        if (removedBlock?.Code is null || replacementBlock?.Code is null ||
            string.IsNullOrEmpty(removedBlock.EntityClass))
            return false;
        // For example, replacing one variant with another of the same block class, domain and
        // entity class keeps the record, as long as the new block is still supported on the
        // record's face.
        return removedBlock.GetType() == replacementBlock.GetType() &&
            removedBlock.Code.Domain.Equals(replacementBlock.Code.Domain, StringComparison.OrdinalIgnoreCase) &&
            removedBlock.EntityClass.Equals(replacementBlock.EntityClass, StringComparison.Ordinal) &&
            GroundPlacementSupport.IsSupportedOnFaceIgnoringBlacklist(replacementBlock, record.SupportFace);
    }

    public static void Postfix(Block __instance, object[] __args)
    {
        IWorldAccessor? world = null;
        BlockPos? pos = null;
        foreach (var arg in __args)
        {
            if (arg is IWorldAccessor foundWorld) world = foundWorld;
            else if (arg is BlockPos foundPos) pos = foundPos;
        }
        if (world is null || pos is null || GroundPlacementRuntime.PlacementPreserved(pos)) return;

        // The block read here is whatever now occupies the position, compared against the removed
        // instance.
        if (GroundPlacementStore.TryGet(world.BlockAccessor, pos, out var supportedRecord) &&
                CanPreserveReplacement(__instance, world.BlockAccessor.GetBlock(pos), supportedRecord))
            return;
        if (__instance is BlockBed && GroundMultiblockSupport.TryGetBedCounterpart(__instance, pos, out var counterpart))
            GroundPlacementRuntime.Remove(world, counterpart);
        // A record may belong to either multi-cell footprint member. Remove both so
        // the retained counterpart cannot point at a support that no longer exists.
        GroundPlacementRuntime.Remove(world, pos);
    }
}
