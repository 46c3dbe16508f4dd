// Stand-in for the engine's shape and texture references on blocks and items.
namespace Vintagestory.API.Common
{
    public class CompositeShape
    {
        public AssetLocation Base;
        public float rotateX, rotateY, rotateZ;
    }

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
    }
}
