// Stand-in for the engine's shape, drop, burning and igniting descriptions of collectibles.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class CompositeShape
    {
        public AssetLocation Base;
        public float rotateX, rotateY, rotateZ;
        public CompositeShape Clone() => new CompositeShape { Base = Base?.Clone(), rotateX = rotateX, rotateY = rotateY, rotateZ = rotateZ };
    }

    public class BlockDropItemStack
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public ItemStack ResolvedItemstack;
    }

    public class CombustibleProperties
    {
        public float BurnDuration;
        public int BurnTemperature;
        public int MeltingPoint;
        public float MeltingDuration;
        public bool RequiresContainer = true;
        public JsonItemStack SmeltedStack;
        public int SmeltedRatio = 1;
    }

    /// <summary>A stack written in JSON: type, code and size, resolved against the world.</summary>
    public class JsonItemStack
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public int StackSize = 1;
        public ItemStack ResolvedItemstack;

        public bool Resolve(IWorldAccessor world, string sourceForErrorLogging = null)
        {
            CollectibleObject collectible = Type == EnumItemClass.Block ? world.GetBlock(Code) : world.GetItem(Code);
            if (collectible == null) return false;
            ResolvedItemstack = collectible is Block block ? new ItemStack(block, StackSize) : new ItemStack((Item)collectible, StackSize);
            return true;
        }
    }

    public enum EnumIgniteState { NotIgnitable, NotIgnitablePreventDefault, Ignitable, IgniteNow }

    public interface IIgnitable
    {
        EnumIgniteState OnTryIgniteBlock(EntityAgent byEntity, BlockPos pos, float secondsIgniting);
        void OnTryIgniteBlockOver(EntityAgent byEntity, BlockPos pos, float secondsIgniting, ref EnumHandling handling);
    }

    public interface ICombustible
    {
        float GetBurnDuration(IWorldAccessor world, BlockPos pos);
    }
}

namespace Vintagestory.API.Client
{
    using Vintagestory.API.Common;

    public class CompositeTexture
    {
        public AssetLocation Base;

        public CompositeTexture() { }
        public CompositeTexture(AssetLocation baseLocation) { Base = baseLocation; }
    }
}
