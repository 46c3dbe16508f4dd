// Stand-in for the engine's world manager and tesselation: meshes are built as plain vertex lists and the
// block entities' meshes, effects and sounds playing are printed on `frame` (the renderers are in Render.cs).
// A shape is read from the assets and gives a cube per element (or per selected element, with its children
// when the selection ends in "/*"); a shape that is not in the assets gives no mesh, with the error logged.
// Each mesh keeps the atlas places of the shape's textures that its texture source finds in the assets.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Host
{
    /// <summary>Builds meshes as plain boxes: a block or item is one cube, a shape one cube per element.</summary>
    public class Tesselator : ITesselatorAPI, ITesselatorManager
    {
        readonly GameHost host;
        readonly TextureAtlas atlas;
        /// <summary>What was tesselated since it was last cleared: "'type': n elements" (or "all elements").</summary>
        public readonly List<string> Log = new();

        public Tesselator(GameHost host, TextureAtlas atlas) { this.host = host; this.atlas = atlas; }

        public void TesselateBlock(Block block, out MeshData modeldata) => modeldata = MeshData.Cube(0, 0, 0, 1, 1, 1);
        public void TesselateItem(Item item, out MeshData modeldata) => modeldata = MeshData.Cube(0.25f, 0, 0.25f, 0.75f, 0.5f, 0.75f);
        public ITexPositionSource GetTextureSource(Block block, int altTextureNumber = 0, bool returnNullWhenMissing = false) => new CollectibleTextureSource(host, atlas, block);

        /// <summary>The shape asset at the location, tesselated with the texture source; none when it is not in the assets.</summary>
        public void TesselateShape(string typeForLogging, AssetLocation shapeLoc, CompositeShape forShape, out MeshData modeldata, ITexPositionSource texSource)
        {
            var shape = Shape.TryGet(host.Client, shapeLoc);
            if (shape == null) { host.ErrorOnce("Shape " + shapeLoc + " of " + typeForLogging + " not found"); modeldata = null; return; }
            TesselateShape(typeForLogging, shape, out modeldata, texSource);
            modeldata.Source = shapeLoc.ToString();
        }

        public MeshData GetDefaultBlockMesh(Block block) => MeshData.Box(block.Code.ToString(), 0, 0, 0, 1, 1, 1);

        public void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null, int generalGlowLevel = 0, byte climateColorMapId = 0, byte seasonColorMapId = 0, int? quantityElements = null, string[] selectiveElements = null)
        {
            if (shapeBase == null) { host.ErrorOnce("No shape to tesselate for " + typeForLogging); modeldata = null; return; }
            Log.Add("'" + typeForLogging + "': " + (selectiveElements != null ? selectiveElements.Length + " elements" : "all elements"));
            modeldata = new MeshData(24, 36);
            var names = new List<string>();
            foreach (var (element, path) in Flatten(shapeBase.Elements, ""))
            {
                if (selectiveElements != null && !selectiveElements.Any(s => s == path || s.EndsWith("/*") && (path + "/").StartsWith(s[..^1]))) continue;
                var from = element.From ?? new double[3];
                var to = element.To ?? new double[] { 16, 16, 16 };
                modeldata.AddMeshData(MeshData.Cube((float)from[0] / 16, (float)from[1] / 16, (float)from[2] / 16, (float)to[0] / 16, (float)to[1] / 16, (float)to[2] / 16));
                names.Add(element.Name);
            }
            var textures = new SortedSet<string>();
            foreach (var code in names.Count > 0 ? shapeBase.Textures?.Keys ?? Enumerable.Empty<string>() : Enumerable.Empty<string>())
            {
                var tex = texSource?[code];
                if (tex == null) continue;
                modeldata.Textures.Add(tex);
                textures.Add(code + "=" + tex.Code);
            }
            if (meshRotationDeg != null)
                modeldata.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), meshRotationDeg.X * MathF.PI / 180, meshRotationDeg.Y * MathF.PI / 180, meshRotationDeg.Z * MathF.PI / 180);
            modeldata.Source = typeForLogging + (selectiveElements != null ? "[" + string.Join(",", selectiveElements) + "]" : "");
            host.RecordEffect("client", "shape", typeForLogging + " elements " + string.Join("+", names) + " textures " + string.Join(",", textures));
        }

        public void TesselateShape(CollectibleObject textureSourceCollectible, Shape shape, out MeshData modeldata, Vec3f meshRotationDeg = null, int? quantityElements = null, string[] selectiveElements = null)
            => TesselateShape(textureSourceCollectible.Code.ToString(), shape, out modeldata, new CollectibleTextureSource(host, atlas, textureSourceCollectible), meshRotationDeg, 0, 0, 0, quantityElements, selectiveElements);

        /// <summary>Each element with its path: the names of its parents and its own, joined by '/'.</summary>
        static IEnumerable<(ShapeElement, string)> Flatten(IEnumerable<ShapeElement> elements, string parent)
            => (elements ?? Enumerable.Empty<ShapeElement>()).SelectMany(e => new[] { (e, parent + e.Name) }.Concat(Flatten(e.Children, parent + e.Name + "/")));
    }

    /// <summary>A block's or item's own textures by code, each placed in the atlas when its image is in the assets.</summary>
    public class CollectibleTextureSource : ITexPositionSource
    {
        readonly GameHost host;
        readonly TextureAtlas atlas;
        readonly CollectibleObject collectible;

        public CollectibleTextureSource(GameHost host, TextureAtlas atlas, CollectibleObject collectible) { this.host = host; this.atlas = atlas; this.collectible = collectible; }

        public TextureAtlasPosition this[string textureCode]
        {
            get
            {
                var textures = collectible is Block block ? block.Textures : (collectible as Item)?.Textures;
                if (textures == null || !textures.TryGetValue(textureCode, out var texture)) { host.ErrorOnce(collectible?.Code + " has no texture '" + textureCode + "'"); return null; }
                return atlas.GetOrInsertTexture(texture, out _, out var pos) ? pos : null;
            }
        }
    }

    /// <summary>The meshes a block entity adds to its chunk, with the tint each was given.</summary>
    public class MeshPool : ITerrainMeshPool
    {
        public readonly List<(MeshData mesh, ColorMapData? colormap)> Added = new();
        public IEnumerable<MeshData> Meshes => Added.Select(a => a.mesh);
        public void AddMeshData(MeshData data, int lodlevel = 1) { if (data != null) Added.Add((data, null)); }
        public void AddMeshData(MeshData data, ColorMapData colormapdata, int lodlevel = 1) { if (data != null) Added.Add((data, colormapdata)); }
    }

    public partial class GameHost
    {
        public readonly List<LoadedSound> PlayingSounds = new();
        public TextureAtlas BlockAtlas => Client.RenderImpl.BlockAtlas;
        Tesselator tesselator;
        int effectsShown;
        /// <summary>Where a block entity's meshes replaced the block's own this frame.</summary>
        readonly HashSet<BlockPos> ownMeshes = new();

        public Tesselator TesselatorImpl => tesselator ??= new Tesselator(this, BlockAtlas);

        /// <summary>
        /// One frame's world: each client block entity's meshes (vertices, with the extents of each
        /// mesh; then as "Tesselated ...": the shapes tesselated and each mesh's vertices, tint and textures),
        /// then the sounds and particles since the last frame, then the sounds still playing.
        /// </summary>
        void RenderWorld()
        {
            ownMeshes.Clear();
            foreach (var be in Client.WorldImpl.AllBlockEntities.ToList())
            {
                var pool = new MeshPool();
                TesselatorImpl.Log.Clear();
                bool skipDefault = be.OnTesselation(pool, TesselatorImpl);
                if (skipDefault) ownMeshes.Add(be.Pos.Copy());
                if (pool.Added.Count == 0 && !skipDefault) continue;
                Print("Mesh " + be.Block?.Code + " at " + be.Pos + ": " + string.Join(", ", pool.Meshes.Select(Describe)) + (skipDefault ? "" : " + block"));
                if (pool.Added.Count == 0) continue;
                Print("Tesselated " + be.Block.Code + " at " + be.Pos + (skipDefault ? "" : " (with its block mesh)") + ":");
                foreach (var entry in (earlierShapes.GetValueOrDefault(be.Pos) ?? new List<string>()).Concat(TesselatorImpl.Log).Distinct()) Print("    shape " + entry);
                foreach (var (mesh, colormap) in pool.Added)
                    Print("    mesh " + mesh.VerticesCount + " vertices" + (colormap != null ? ", tinted" : "")
                        + (mesh.Textures.Count > 0 ? ", textures " + string.Join(", ", mesh.Textures.Select(BlockAtlas.NameOf)) : ""));
            }
            earlierShapes.Clear();
            foreach (var effect in Effects.Skip(effectsShown)) Print("  " + effect);
            effectsShown = Effects.Count;
            foreach (var sound in PlayingSounds) Print("  playing " + sound.Params.Location + (sound.Params.ShouldLoop ? " (loop)" : ""));
        }

        /// <summary>Draws the held stack in the hand as the game does: its block's or item's mesh, which its collectible's render hook may replace.</summary>
        void RenderHeldStack()
        {
            var stack = Client.Player.InventoryManager.ActiveHotbarSlot?.Itemstack;
            if (stack?.Collectible == null) return;
            MeshData mesh;
            if (stack.Block != null) TesselatorImpl.TesselateBlock(stack.Block, out mesh); else TesselatorImpl.TesselateItem(stack.Item, out mesh);
            var info = new ItemRenderInfo { ModelRef = Client.Render.UploadMultiTextureMesh(mesh) };
            stack.Collectible.OnBeforeRender(Client, stack, EnumItemRenderTarget.HandFp, ref info);
            var drawn = info.ModelRef?.Mesh;
            if (drawn == null) return;
            Print("Held " + stack.Collectible.Code + " drawn as " + (drawn == mesh ? "its default mesh" : "mesh " + drawn.Source) + ": " + Describe(drawn)
                + (drawn.Textures.Count > 0 ? ", textures " + string.Join(", ", drawn.Textures.Select(BlockAtlas.NameOf)) : ""));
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
