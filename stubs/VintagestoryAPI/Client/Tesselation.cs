// Stand-in for the engine's meshing and texture atlas types: shapes become recorded meshes, textures get atlas places.
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public class TextureAtlasPosition
    {
        public int atlasTextureId;
        public float x1, y1, x2, y2;
    }

    public interface ITexPositionSource
    {
        TextureAtlasPosition this[string textureCode] { get; }
        Size2i AtlasSize { get; }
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

    public interface IBlockTextureAtlasAPI
    {
        TextureAtlasPosition this[AssetLocation textureLocation] { get; }
        TextureAtlasPosition UnknownTexturePosition { get; }
        Size2i Size { get; }
        bool GetOrInsertTexture(CompositeTexture ct, out int textureSubId, out TextureAtlasPosition texPos, float alphaTest = 0f);
    }

    /// <summary>Which climate and season tint a block gets.</summary>
    public struct ColorMapData { }

    /// <summary>Vertex data; Textures records the atlas places the mesh was tesselated with.</summary>
    public class MeshData
    {
        public float[] xyz = new float[0];
        public byte[] Rgba = new byte[0];
        public int VerticesCount;
        public List<TextureAtlasPosition> Textures = new List<TextureAtlasPosition>();
        public float[] Uv;
        public int[] Indices;
        public int IndicesCount;
        public int VerticesMax;
        public int IndicesMax;

        public MeshData() { }
        public MeshData(int capacityVertices) { }

        public MeshData(int capacityVertices, int capacityIndices, bool withNormals = false, bool withUv = true, bool withRgba = true, bool withFlags = true)
        {
            VerticesMax = capacityVertices;
            IndicesMax = capacityIndices;
            xyz = new float[capacityVertices * 3];
            Indices = new int[capacityIndices];
            if (withUv) Uv = new float[capacityVertices * 2];
            if (withRgba) Rgba = new byte[capacityVertices * 4];
        }

        public void AddMeshData(MeshData data)
        {
            if (data == null) return;
            xyz = xyz.Concat(data.xyz).ToArray();
            Rgba = Rgba.Concat(data.Rgba).ToArray();
            VerticesCount += data.VerticesCount;
            Textures.AddRange(data.Textures);
        }

        public MeshData Clone() => new MeshData { xyz = (float[])xyz.Clone(), Rgba = (byte[])Rgba.Clone(), VerticesCount = VerticesCount, Textures = new List<TextureAtlasPosition>(Textures) };
    }

    public interface ITerrainMeshPool
    {
        void AddMeshData(MeshData data, int lodlevel = 1);
        void AddMeshData(MeshData data, ColorMapData colormapdata, int lodlevel = 1);
    }

    public interface ITesselatorAPI
    {
        void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null, int generalGlowLevel = 0, byte climateColorMapId = 0, byte seasonColorMapId = 0, int? quantityElements = null, string[] selectiveElements = null);
    }
}

namespace Vintagestory.API.Common
{
    using Vintagestory.API.Client;

    /// <summary>A shape file; only its texture codes are read here.</summary>
    public class Shape
    {
        public Dictionary<string, AssetLocation> Textures = new Dictionary<string, AssetLocation>();
    }
}
