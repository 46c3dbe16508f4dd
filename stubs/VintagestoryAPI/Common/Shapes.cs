// Stand-in for the engine's shape, texture, drop, burning and igniting descriptions of collectibles.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class CompositeShape
    {
        public AssetLocation Base;
        public float rotateX, rotateY, rotateZ;
        public Vintagestory.API.MathTools.Vec3f RotateXYZCopy => new Vintagestory.API.MathTools.Vec3f(rotateX, rotateY, rotateZ);
        public CompositeShape Clone() => new CompositeShape { Base = Base?.Clone(), rotateX = rotateX, rotateY = rotateY, rotateZ = rotateZ };
    }

    public enum EnumIgniteState { NotIgnitable, NotIgnitablePreventDefault, Ignitable, IgniteNow }

    public interface ICombustible
    {
        float GetBurnDuration(IWorldAccessor world, BlockPos pos);
    }
}

namespace Vintagestory.API.Common
{

}

namespace Vintagestory.API.Client
{
    using Vintagestory.API.Common;

}
