// Stand-in for the engine's client rendering: the tesselator makes box meshes named by their shape or block,
// block meshes are made again for blocks marked dirty, and `frame` runs every renderer, printing what each drew.
using System.Globalization;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Host
{
    public class Tesselator : ITesselatorAPI, ITesselatorManager
    {
        readonly ClientCoreApi capi;

        public Tesselator(ClientCoreApi capi) { this.capi = capi; }

        /// <summary>A full-block box named by the shape; when the shape asset exists, each of its texture codes is asked of the texture source.</summary>
        public void TesselateShape(string typeForLogging, AssetLocation shapeLoc, CompositeShape forShape, out MeshData modeldata, ITexPositionSource texSource)
        {
            var asset = capi.Assets.TryGet(new AssetLocation(shapeLoc.Domain, "shapes/" + shapeLoc.Path + ".json"));
            if (asset != null && JObject.Parse(asset.ToText())["textures"] is JObject textures)
                foreach (var texture in textures.Properties()) _ = texSource[texture.Name];
            modeldata = MeshData.Box(shapeLoc.ToString(), 0, 0, 0, 1, 1, 1);
        }

        public MeshData GetDefaultBlockMesh(Block block) => MeshData.Box(block.Code.ToString(), 0, 0, 0, 1, 1, 1);
    }

    public class TextureAtlas : ITextureAtlasAPI
    {
        public TextureAtlasPosition[] Positions { get; } = { new TextureAtlasPosition { x2 = 1, y2 = 1 } };
    }

    public class TerrainMeshPool : ITerrainMeshPool
    {
        public readonly List<MeshData> Meshes = new();
        public void AddMeshData(MeshData data, int lodlevel = 1) { if (data != null) Meshes.Add(data); }
    }

    class ShaderProgram : IStandardShaderProgram
    {
        public BlockPos LightPos;
        public float[] ModelMatrix { get; set; }
        public float[] ViewMatrix { get; set; }
        public float[] ProjectionMatrix { get; set; }
        public int Tex2D { get; set; }
        public void Use() { }
        public void Stop() { }
    }

    /// <summary>Keeps uploaded meshes and prints each mesh a renderer draws, placed by the shader's model matrix.</summary>
    public class RenderApi : IRenderAPI
    {
        readonly ClientCoreApi capi;
        ShaderProgram current;
        public string CurrentRenderer;
        public readonly List<string> Drawn = new();

        public RenderApi(ClientCoreApi capi) { this.capi = capi; }

        public float[] CameraMatrixOriginf => new Matrixf().Values;
        public float[] CurrentProjectionMatrix => new Matrixf().Values;
        public Vec3d CameraPos => capi.Player.Entity.Pos.XYZ.Add(0, 1.5, 0);

        public MeshRef UploadMesh(MeshData data) => new MeshRef(data.Clone());
        public void DeleteMesh(MeshRef meshRef) => meshRef?.Dispose();

        public IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ)
            => current = new ShaderProgram { LightPos = new BlockPos(posX, posY, posZ), ModelMatrix = new Matrixf().Values };

        public void RenderMesh(MeshRef meshRef)
        {
            if (meshRef == null || meshRef.Disposed) return;
            var mesh = meshRef.Data.Clone();
            if (current?.ModelMatrix != null) mesh.MatrixTransform(current.ModelMatrix).Translate((float)CameraPos.X, (float)CameraPos.Y, (float)CameraPos.Z);
            Drawn.Add(CurrentRenderer + ": " + GameHost.Describe(mesh));
        }
    }

    public partial class GameHost
    {
        /// <summary>Client side: the meshes last made for each block.</summary>
        public readonly Dictionary<BlockPos, List<MeshData>> BlockMeshes = new();

        public static string Describe(MeshData mesh)
        {
            var (min, max) = mesh.Bounds();
            string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
            return "mesh " + mesh.Source + " (" + mesh.VerticesCount + " vertices) from " + F(min[0]) + ", " + F(min[1]) + ", " + F(min[2]) + " to " + F(max[0]) + ", " + F(max[1]) + ", " + F(max[2]);
        }

        /// <summary>One client frame: dirty blocks get their meshes made again (printed), then each renderer draws (printed).</summary>
        public void Frame(float deltaTime = 1 / 60f)
        {
            var world = Client.WorldImpl;
            Client.EventImpl.RunMainThreadTasks();
            foreach (var pos in world.DirtyBlocks.OrderBy(p => p.Y).ThenBy(p => p.Z).ThenBy(p => p.X).ToList())
            {
                var block = world.GetBlock(pos);
                if (block.BlockId == 0) { BlockMeshes.Remove(pos); continue; }
                var pool = new TerrainMeshPool();
                var be = world.GetBlockEntity(pos);
                if (be == null || !be.OnTesselation(pool, Client.TesselatorImpl)) pool.AddMeshData(Client.TesselatorImpl.GetDefaultBlockMesh(block));
                BlockMeshes[pos] = pool.Meshes;
                foreach (var mesh in pool.Meshes) Print("[frame] tesselated " + block.Code + " at " + pos + ": " + Describe(mesh));
            }
            world.DirtyBlocks.Clear();
            Client.EventImpl.RunMainThreadTasks();
            var render = Client.RenderImpl;
            render.Drawn.Clear();
            foreach (var stage in Enum.GetValues<EnumRenderStage>())
                foreach (var (renderer, _, name) in Client.EventImpl.Renderers.Where(r => r.stage == stage).OrderBy(r => r.renderer.RenderOrder).ToList())
                {
                    render.CurrentRenderer = name;
                    renderer.OnRenderFrame(deltaTime, stage);
                }
            foreach (var line in render.Drawn) Print("[frame] " + line);
        }
    }
}
