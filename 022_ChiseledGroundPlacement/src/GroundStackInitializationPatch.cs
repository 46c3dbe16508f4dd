using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace ChiseledGroundPlacement;

// Recheck the inherited stack placement once a block entity initializes.
public static class GroundStackInitializationPatch
{
    /// <summary>
    /// Both position and world must be available; otherwise nothing is inherited.
    /// </summary>
    public static void Postfix(BlockEntity __instance, ICoreAPI __0)
    {
        var pos = __instance?.Pos;
        var world = __0?.World;
        if (pos is not null && world is not null)
            GroundPlacementRuntime.InheritStackPlacement(world, pos);
    }
}
