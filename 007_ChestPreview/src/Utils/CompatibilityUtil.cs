using Vintagestory.API.Common.Entities;

namespace ChestPreview.Utils;

internal static class CompatibilityUtil
{
    /// <summary>
    /// The entity position the inventory access check takes: the side's own copy of the position.
    /// </summary>
    public static EntityPos GetPos(Entity entity)
    {
        return entity.SidedPos;
    }
}
