// Stand-in for the engine's tesselation: texture sources, the block atlas, the chunk mesh pool and the
// tesselator, and composite textures (the meshes are in Render.cs); nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public interface ITexPositionSource
    {
        /// <summary>The atlas size; a source that does not say gets the block atlas's.</summary>
        Size2i AtlasSize => new Size2i(1024, 1024);
        TextureAtlasPosition this[string textureCode] { get; }
    }

    public class BlendedOverlayTexture
    {
        public AssetLocation Base;
    }

    public class BakedCompositeTexture
    {
        public int TextureSubId;
        public AssetLocation BakedName;
        public BakedCompositeTexture[] BakedVariants;
    }

    /// <summary>A texture reference: a base, overlays, alternates and tiles; baking gives it one name per variant.</summary>
    public class CompositeTexture
    {
        public AssetLocation Base;
        public BlendedOverlayTexture[] BlendedOverlays;
        public CompositeTexture[] Alternates;
        public CompositeTexture[] Tiles;
        public BakedCompositeTexture Baked;

        public CompositeTexture() { }
        public CompositeTexture(AssetLocation baseLocation) { Base = baseLocation; }

        public CompositeTexture Clone() => new CompositeTexture(Base?.Clone())
        {
            BlendedOverlays = BlendedOverlays?.Select(o => new BlendedOverlayTexture { Base = o.Base?.Clone() }).ToArray(),
            Alternates = Alternates?.Select(a => a.Clone()).ToArray(),
            Tiles = Tiles?.Select(t => t.Clone()).ToArray()
        };

        public void FillPlaceholder(string search, string replace)
        {
            Base.Path = Base.Path.Replace(search, replace);
            foreach (var overlay in BlendedOverlays ?? new BlendedOverlayTexture[0]) overlay.Base.Path = overlay.Base.Path.Replace(search, replace);
            foreach (var alternate in Alternates ?? new CompositeTexture[0]) alternate.FillPlaceholder(search, replace);
            foreach (var tile in Tiles ?? new CompositeTexture[0]) tile.FillPlaceholder(search, replace);
        }

        /// <summary>The baked name is the base joined with its overlays; alternates give the variants.</summary>
        public void Bake(IAssetManager assetManager)
        {
            Baked = BakeOne(this);
            if (Alternates != null) Baked.BakedVariants = new[] { BakeOne(this) }.Concat(Alternates.Select(BakeOne)).ToArray();
        }

        static BakedCompositeTexture BakeOne(CompositeTexture texture)
        {
            var name = texture.Base.ToString() + string.Concat((texture.BlendedOverlays ?? new BlendedOverlayTexture[0]).Select(o => "++" + o.Base));
            return new BakedCompositeTexture { BakedName = new AssetLocation(name) };
        }

        public override string ToString() => Base?.ToString();
    }

    public interface IBlockTextureAtlasAPI : ITextureAtlasAPI
    {
        bool GetOrInsertTexture(CompositeTexture ct, out int textureSubId, out TextureAtlasPosition texPos, float alphaTest = 0f);
    }

    /// <summary>Which climate and season tint a block gets.</summary>
    public struct ColorMapData { }

    public interface ITerrainMeshPool
    {
        void AddMeshData(MeshData data, int lodlevel = 1);
        void AddMeshData(MeshData data, ColorMapData colormapdata, int lodlevel = 1);
    }

    public interface ITesselatorManager
    {
        MeshData GetDefaultBlockMesh(Block block);
    }

    public interface ITesselatorAPI
    {
        void TesselateShape(string typeForLogging, AssetLocation shapeLoc, CompositeShape forShape, out MeshData modeldata, ITexPositionSource texSource);
        void TesselateBlock(Block block, out MeshData modeldata);
        void TesselateItem(Item item, out MeshData modeldata);
        ITexPositionSource GetTextureSource(Block block, int altTextureNumber = 0, bool returnNullWhenMissing = false);
        void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null, int generalGlowLevel = 0, byte climateColorMapId = 0, byte seasonColorMapId = 0, int? quantityElements = null, string[] selectiveElements = null);

        /// <summary>The shape with the collectible's own textures, rotated by the angles in degrees.</summary>
        void TesselateShape(CollectibleObject textureSourceCollectible, Shape shape, out MeshData modeldata, Vec3f meshRotationDeg = null, int? quantityElements = null, string[] selectiveElements = null);
    }
}
