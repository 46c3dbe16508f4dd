// Stand-in for the engine's chunk tesselator and block texture atlas: meshes and atlas places are recorded, not drawn.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Host
{
    /// <summary>The block atlas: each baked texture name gets a numbered place the first time it is inserted.</summary>
    public class TextureAtlas : IBlockTextureAtlasAPI
    {
        public readonly Dictionary<AssetLocation, TextureAtlasPosition> Positions = new();
        public TextureAtlasPosition UnknownTexturePosition { get; } = new() { atlasTextureId = 0 };
        public Size2i Size { get; } = new(4096, 4096);

        public TextureAtlasPosition this[AssetLocation textureLocation] => textureLocation != null ? Positions.GetValueOrDefault(textureLocation) : null;

        public bool GetOrInsertTexture(CompositeTexture ct, out int textureSubId, out TextureAtlasPosition texPos, float alphaTest = 0f)
        {
            if (ct.Baked == null) ct.Bake(null);
            var name = ct.Baked.BakedName;
            if (!Positions.TryGetValue(name, out texPos)) Positions[name] = texPos = new TextureAtlasPosition { atlasTextureId = 1, x1 = Positions.Count };
            textureSubId = (int)texPos.x1;
            return true;
        }

        public string NameOf(TextureAtlasPosition pos) => pos == UnknownTexturePosition ? "unknown" : Positions.FirstOrDefault(p => p.Value == pos).Key?.ToString() ?? "?";
    }

    /// <summary>Makes a mesh of a shape: 4 vertices per selected element path (24 when none is given), textured by each of the shape's codes.</summary>
    public class Tesselator : ITesselatorAPI
    {
        public readonly List<string> Log = new();

        public void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null, int generalGlowLevel = 0, byte climateColorMapId = 0, byte seasonColorMapId = 0, int? quantityElements = null, string[] selectiveElements = null)
        {
            Log.Add("'" + typeForLogging + "': " + (selectiveElements != null ? selectiveElements.Length + " elements" : "all elements"));
            modeldata = new MeshData { VerticesCount = selectiveElements != null ? 4 * selectiveElements.Length : 24 };
            modeldata.xyz = new float[modeldata.VerticesCount * 3];
            modeldata.Rgba = Enumerable.Repeat((byte)255, modeldata.VerticesCount * 4).ToArray();
            foreach (var code in shapeBase?.Textures.Keys ?? Enumerable.Empty<string>()) modeldata.Textures.Add(texSource[code]);
        }
    }

    /// <summary>What one block's tesselation added to the chunk.</summary>
    public class MeshPool : ITerrainMeshPool
    {
        public readonly List<(MeshData mesh, ColorMapData? colormap)> Added = new();
        public void AddMeshData(MeshData data, int lodlevel = 1) { if (data != null) Added.Add((data, null)); }
        public void AddMeshData(MeshData data, ColorMapData colormapdata, int lodlevel = 1) { if (data != null) Added.Add((data, colormapdata)); }
    }
}
