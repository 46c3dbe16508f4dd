// Stand-in for the engine's world manager and tesselation: meshes are built as plain vertex lists and the
// block entities' meshes, effects and sounds playing are printed on `frame` (the renderers are in Render.cs).
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Host
{
    public class WorldManager : IWorldManagerAPI
    {
        readonly GameWorld world;
        public WorldManager(GameWorld world) { this.world = world; }

        public int MapSizeX => 1024;
        public int MapSizeY => 256;
        public int MapSizeZ => 1024;
        public int ChunkSize => GameWorld.ChunkSize;
        public IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ) => world.GetChunk(chunkX, chunkY, chunkZ);
    }

    /// <summary>Builds meshes as plain boxes: a block or item is one cube, a shape one cube per element.</summary>
    public class Tesselator : ITesselatorAPI
    {
        readonly GameHost host;
        readonly TextureAtlas atlas;
        public Tesselator(GameHost host, TextureAtlas atlas) { this.host = host; this.atlas = atlas; }

        public void TesselateBlock(Block block, out MeshData modeldata) => modeldata = MeshData.Cube(0, 0, 0, 1, 1, 1);
        public void TesselateItem(Item item, out MeshData modeldata) => modeldata = MeshData.Cube(0.25f, 0, 0.25f, 0.75f, 0.5f, 0.75f);
        public ITexPositionSource GetTextureSource(Block block, int altTextureNumber = 0, bool returnNullWhenMissing = false) => atlas;

        public void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null, int generalGlowLevel = 0, byte climateColorMapId = 0, byte seasonColorMapId = 0, int? quantityElements = null, string[] selectiveElements = null)
        {
            modeldata = new MeshData(24, 36);
            var names = new List<string>();
            var textures = new SortedSet<string>();
            foreach (var element in Flatten(shapeBase.Elements))
            {
                if (selectiveElements != null && !selectiveElements.Contains(element.Name)) continue;
                var from = element.From ?? new double[3];
                var to = element.To ?? new double[] { 16, 16, 16 };
                modeldata.AddMeshData(MeshData.Cube((float)from[0] / 16, (float)from[1] / 16, (float)from[2] / 16, (float)to[0] / 16, (float)to[1] / 16, (float)to[2] / 16));
                names.Add(element.Name);
                foreach (var code in shapeBase.Textures?.Keys ?? Enumerable.Empty<string>()) if (texSource[code] is { } tex) textures.Add(code + "=" + tex.Code);
            }
            host.RecordEffect("client", "shape", typeForLogging + " elements " + string.Join("+", names) + " textures " + string.Join(",", textures));
        }

        public void TesselateShape(CollectibleObject textureSourceCollectible, Shape shape, out MeshData modeldata, Vec3f meshRotationDeg = null, int? quantityElements = null, string[] selectiveElements = null)
        {
            TesselateShape(textureSourceCollectible.Code.ToString(), shape, out modeldata, atlas, null, 0, 0, 0, quantityElements, selectiveElements);
            if (meshRotationDeg != null)
                modeldata.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), meshRotationDeg.X * MathF.PI / 180, meshRotationDeg.Y * MathF.PI / 180, meshRotationDeg.Z * MathF.PI / 180);
        }

        static IEnumerable<ShapeElement> Flatten(IEnumerable<ShapeElement> elements)
            => (elements ?? Enumerable.Empty<ShapeElement>()).SelectMany(e => new[] { e }.Concat(Flatten(e.Children)));
    }

    /// <summary>The meshes a block entity adds to its chunk.</summary>
    public class MeshPool : ITerrainMeshPool
    {
        public readonly List<MeshData> Meshes = new();
        public void AddMeshData(MeshData data, int lodlevel = 1) { if (data != null) Meshes.Add(data); }
    }

    public partial class GameHost
    {
        public readonly List<LoadedSound> PlayingSounds = new();
        public TextureAtlas BlockAtlas => Client.RenderImpl.BlockAtlas;
        Tesselator tesselator;
        int effectsShown;

        public Tesselator TesselatorImpl => tesselator ??= new Tesselator(this, BlockAtlas);

        /// <summary>
        /// One frame's world: each client block entity's meshes (vertices, with the extents of each
        /// mesh), then the sounds and particles since the last frame, then the sounds still playing.
        /// </summary>
        void RenderWorld()
        {
            foreach (var be in Client.WorldImpl.AllBlockEntities.ToList())
            {
                var pool = new MeshPool();
                bool skipDefault = be.OnTesselation(pool, TesselatorImpl);
                if (pool.Meshes.Count == 0 && !skipDefault) continue;
                Print("Mesh " + be.Block?.Code + " at " + be.Pos + ": " + string.Join(", ", pool.Meshes.Select(Describe)) + (skipDefault ? "" : " + block"));
            }
            foreach (var effect in Effects.Skip(effectsShown)) Print("  " + effect);
            effectsShown = Effects.Count;
            foreach (var sound in PlayingSounds) Print("  playing " + sound.Params.Location + (sound.Params.ShouldLoop ? " (loop)" : ""));
        }

        static string Describe(MeshData mesh)
        {
            if (mesh.VerticesCount == 0) return "0 vertices";
            float minY = float.MaxValue, maxY = float.MinValue;
            for (int i = 0; i < mesh.VerticesCount; i++) { minY = Math.Min(minY, mesh.xyz[i * 3 + 1]); maxY = Math.Max(maxY, mesh.xyz[i * 3 + 1]); }
            return mesh.VerticesCount + " vertices, y " + minY.ToString("0.###") + ".." + maxY.ToString("0.###") + (mesh.Rgba != null && mesh.VerticesCount > 0 ? ", rgba " + string.Join(",", mesh.Rgba.Take(4)) : "");
        }
    }
}
