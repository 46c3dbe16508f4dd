// Stand-in for the engine's entity actions and the small delegates handed inventory slots or values.
namespace Vintagestory.API.Common
{

    /// <summary>Called per slot while walking an inventory; false stops the walk.</summary>
    public delegate bool OnInventorySlot(ItemSlot slot);
}

namespace Vintagestory.API.Common
{
    public enum EnumHandHandling { NotHandled, Handled, PreventDefault, PreventDefaultAnimation, PreventDefaultAction }

    public class EntitySelection
    {
        public Vintagestory.API.Common.Entities.Entity Entity;
        public Vintagestory.API.MathTools.Vec3d Position;
        public Vintagestory.API.MathTools.BlockFacing Face;
        public Vintagestory.API.MathTools.Vec3d HitPosition;
    }
}
