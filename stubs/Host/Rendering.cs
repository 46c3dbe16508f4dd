// Stand-in for the engine's client rendering: box meshes per shape or block, remade for dirty blocks, and `frame` printing what each renderer drew.
using System.Globalization;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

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

        /// <summary>A full-block box named by the shape's first element (or "shape"), or only the selected elements.</summary>
        public void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null, int generalGlowLevel = 0, byte climateColorMapId = 0, byte seasonColorMapId = 0, int? quantityElements = null, string[] selectiveElements = null)
        {
            foreach (var code in shapeBase?.Textures?.Keys ?? Enumerable.Empty<string>()) _ = texSource?[code];
            modeldata = MeshData.Box(typeForLogging + (selectiveElements != null ? "[" + string.Join(",", selectiveElements) + "]" : ""), 0, 0, 0, 1, 1, 1);
        }

        public void TesselateShape(CollectibleObject textureSourceCollectible, Shape shape, out MeshData modeldata, Vec3f meshRotationDeg = null, int? quantityElements = null, string[] selectiveElements = null)
            => modeldata = MeshData.Box(textureSourceCollectible.Code.ToString(), 0, 0, 0, 1, 1, 1);

        public ITexPositionSource GetTextureSource(Block block, int altTextureNumber = 0, bool returnNullWhenMissing = false) => new BlockTextureSource(capi);
    }

    class BlockTextureSource : ITexPositionSource
    {
        readonly ClientCoreApi capi;
        public BlockTextureSource(ClientCoreApi capi) { this.capi = capi; }
        public TextureAtlasPosition this[string textureCode] => capi.BlockTextureAtlas.UnknownTexturePosition;
    }

    /// <summary>A sound loaded for playing again; starting it is recorded as a sound played.</summary>
    public class LoadedSound : ILoadedSound
    {
        readonly GameHost host;
        readonly string side;
        public LoadedSound(GameHost host, string side, SoundParams param) { this.host = host; this.side = side; Params = param; }
        public bool IsPlaying { get; private set; }
        public SoundParams Params { get; }
        public void Start()
        {
            IsPlaying = true;
            var p = Params.Position ?? new Vec3f();
            host.RecordSound(side, Params.Location, p.X, p.Y, p.Z);
        }
        public void Stop() => IsPlaying = false;
        public void SetPosition(Vec3f position) => Params.Position = position;
        public void Dispose() => IsPlaying = false;
    }

    public class ParticleManager : IAsyncParticleManager
    {
        readonly GameHost host;
        public ParticleManager(GameHost host, GameWorld world) { this.host = host; BlockAccess = world; }
        public IBlockAccessor BlockAccess { get; }
        public int Spawn(IParticlePropertiesProvider particleProperties)
        {
            host.RecordParticles("client", particleProperties);
            return 1;
        }
    }

    public class TerrainMeshPool : ITerrainMeshPool
    {
        public readonly List<MeshData> Meshes = new();
        public void AddMeshData(MeshData data, int lodlevel = 1) { if (data != null) Meshes.Add(data); }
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
        public void DrawFrame(float deltaTime = 1 / 60f)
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
            ParticleTicks(deltaTime);
            foreach (var dialog in Client.Gui.OpenedGuis.ToList())
            {
                var texts = dialog.SingleComposer?.Texts() ?? Enumerable.Empty<string>();
                Print("[frame] dialog " + (dialog.SingleComposer?.DialogName ?? dialog.GetType().Name) + ": " + string.Join(" | ", texts).Replace("\n", " / "));
                foreach (var line in dialog.SingleComposer?.DescribeFrame() ?? Enumerable.Empty<string>()) Print("[frame]   " + line);
            }
        }

        /// <summary>Client blocks that want particle ticks get one, with a manager that records each spawn.</summary>
        void ParticleTicks(float deltaTime)
        {
            var manager = new ParticleManager(this, Client.WorldImpl);
            foreach (var pos in Client.WorldImpl.BlockPositions.ToList())
            {
                var block = Client.WorldImpl.GetBlock(pos);
                if (block.ShouldReceiveClientParticleTicks(Client.World, Client.Player, pos, out _)) block.OnAsyncClientParticleTick(manager, pos, 0, deltaTime);
            }
        }
    }
}
