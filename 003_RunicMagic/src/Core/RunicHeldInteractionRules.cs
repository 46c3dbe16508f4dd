using Vintagestory.API.Common;

namespace RunicMagic.Core;

internal static class RunicHeldInteractionRules
{
    // Holding both shift and ctrl is the ground storage gesture. Shift alone
    // is the cast gesture.
    public static bool WantsGroundStorage(EntityAgent entity) =>
        entity.Controls.ShiftKey && entity.Controls.CtrlKey;

    /// <summary>
    /// Ctrl must be up, so the shift-ctrl storage gesture never also counts as a cast.
    /// </summary>
    public static bool WantsCast(EntityAgent entity) =>
        entity.Controls.ShiftKey && !entity.Controls.CtrlKey;
}
