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

    public class BlockDropItemStack
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public ItemStack ResolvedItemstack;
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

namespace Vintagestory.API.Common
{
    public class ShapeElement
    {
        public string Name;
        public double[] From, To;
        public ShapeElement[] Children;
    }

    /// <summary>A shape file: its texture codes and elements.</summary>
    public class Shape
    {
        public System.Collections.Generic.Dictionary<string, AssetLocation> Textures;
        public ShapeElement[] Elements;

        /// <summary>The shape asset at the location ("shapes/" and ".json" added when missing), or null if there is none.</summary>
        public static Shape TryGet(ICoreAPI api, AssetLocation shapePath)
        {
            var path = shapePath.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
            var asset = api.Assets.TryGet(path);
            if (asset == null) return null;
            try { return asset.ToObject<Shape>(); } catch (Newtonsoft.Json.JsonException) { return null; }
        }
    }
}

namespace Vintagestory.API.Client
{
    using Vintagestory.API.Common;

    public class BakedCompositeTexture
    {
        public int TextureSubId;
        public AssetLocation BakedName;
    }

    public class CompositeTexture
    {
        public AssetLocation Base;
        public BakedCompositeTexture Baked;

        public CompositeTexture() { }
        public CompositeTexture(AssetLocation baseLoc) { Base = baseLoc; }
        public CompositeTexture Clone() => new CompositeTexture(Base?.Clone()) { Baked = Baked };
    }
}
