/*
 * After an interaction with a block that counts as a pile stack member, finds the world and block
 * selection among the call's arguments by type. When both are present, it asks the runtime to
 * reconcile the vertical stack at the selected position; if several arguments match, the last one
 * wins.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace ChiseledGroundPlacement;

public static class GroundPileInteractionPatch
{
    public static void Postfix(Block __instance, object[] __args)
    {
        if (!GroundPlacementSupport.IsPileStackMember(__instance)) return;
        IWorldAccessor? world = null;
        BlockSelection? blockSel = null;
        foreach (var argument in __args)
        {
            if (argument is IWorldAccessor foundWorld) world = foundWorld;
            else if (argument is BlockSelection foundSelection) blockSel = foundSelection;
        }
        if (world is not null && blockSel is not null)
            GroundPlacementRuntime.ReconcileVerticalStackAt(world, blockSel.Position);
    }
}
