// Stand-in for the engine's frame: main-thread tasks run, chunks are tesselated, renderers draw, and what each drew is printed.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Host
{
    public class FrameRecorder
    {
        readonly GameHost host;

        public FrameRecorder(GameHost host) { this.host = host; }

        /// <summary>One frame; quiet frames (the ones between console lines) print nothing.</summary>
        public void Render(bool print = true)
        {
            var capi = host.Client;
            capi.EventImpl.RunMainThreadTasks();
            // The atlas holds every block and item texture from the start, as the game's does.
            foreach (var texture in capi.WorldImpl.BlockList.SelectMany(b => b.Textures.Values).Concat(capi.WorldImpl.ItemList.SelectMany(i => i.Textures.Values)))
                capi.BlockTextureAtlasImpl.GetOrInsertTexture(texture, out _, out _);
            if (print) TesselateBlockEntities(capi);
            if (print) TesselateDirtyBlocks(capi);
            if (print) TickParticles(capi);
            host.RenderFrame(print);
        }

        /// <summary>Meshes again each plain block marked dirty since the last frame, through the chunk tesselator.</summary>
        void TesselateDirtyBlocks(ClientCoreApi capi)
        {
            var tesselator = new Vintagestory.Client.NoObf.ChunkTesselator();
            foreach (var pos in capi.WorldImpl.DirtyBlocks.OrderBy(p => p.X).ThenBy(p => p.Y).ThenBy(p => p.Z).ToList())
            {
                var block = capi.WorldImpl.GetBlock(pos);
                if (block.BlockId == 0 || capi.WorldImpl.GetBlockEntity(pos) != null) continue;
                var vars = new Vintagestory.Client.NoObf.TCTCache { posX = pos.X, posY = pos.Y, posZ = pos.Z, dimension = pos.dimension, finalY = pos.Y };
                float y = tesselator.TesselateBlock(vars);
                host.Print("Block mesh of " + block.Code + " at " + pos + " placed at height " + y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            }
            capi.WorldImpl.DirtyBlocks.Clear();
        }

        /// <summary>Runs the particle tick of each placed block whose class has one, and prints where its particles were spawned.</summary>
        void TickParticles(ClientCoreApi capi)
        {
            var manager = new ParticleManager(capi.WorldImpl);
            foreach (var (pos, block) in capi.WorldImpl.AllBlocks.OrderBy(b => b.pos.X).ThenBy(b => b.pos.Y).ThenBy(b => b.pos.Z))
            {
                var tick = block.GetType().GetMethod(nameof(Block.OnAsyncClientParticleTick));
                if (tick.DeclaringType == typeof(Block)) continue;
                manager.Spawned.Clear();
                block.OnAsyncClientParticleTick(manager, pos, 0, 1 / 60f);
                foreach (var at in manager.Spawned)
                    host.Print("Particles of " + block.Code + " at " + pos + " spawned at " + string.Join(", ", new[] { at.X, at.Y, at.Z }.Select(v => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))));
            }
        }

        void TesselateBlockEntities(ClientCoreApi capi)
        {
            foreach (var be in capi.WorldImpl.AllBlockEntities.ToList())
            {
                var pool = new MeshPool();
                var tesselator = (Tesselator)capi.Tesselator;
                tesselator.Log.Clear();
                bool skipDefault = be.OnTesselation(pool, tesselator);
                if (pool.Added.Count == 0) continue;
                host.Print("Tesselated " + be.Block.Code + " at " + be.Pos + (skipDefault ? "" : " (with its block mesh)") + ":");
                foreach (var entry in tesselator.Log) host.Print("    shape " + entry);
                foreach (var (mesh, colormap) in pool.Added)
                    host.Print("    mesh " + mesh.VerticesCount + " vertices" + (colormap != null ? ", tinted" : "")
                        + (mesh.Textures.Count > 0 ? ", textures " + string.Join(", ", mesh.Textures.Select(capi.BlockTextureAtlasImpl.NameOf)) : ""));
            }
        }
    }

    /// <summary>The client's particle system: it records where each particle was spawned.</summary>
    public class ParticleManager : IAsyncParticleManager
    {
        public readonly List<Vintagestory.API.MathTools.Vec3d> Spawned = new();

        public ParticleManager(IBlockAccessor blockAccess) { BlockAccess = blockAccess; }

        public IBlockAccessor BlockAccess { get; }
        public int ParticlesAlive(EnumParticleModel model) => Spawned.Count;

        public int Spawn(IParticlePropertiesProvider particleProperties)
        {
            var at = particleProperties switch
            {
                AdvancedParticleProperties advanced => advanced.basePos,
                SimpleParticleProperties simple => simple.MinPos,
                _ => null
            };
            if (at != null) Spawned.Add(at.Clone());
            return 1;
        }
    }
}
