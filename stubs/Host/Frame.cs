// Stand-in for more of the engine's frame (the `frame` verb is in Verbs.cs): the block atlas, plain blocks meshed again
// through the chunk tesselator, the blocks' client particles, and the quiet frame run between console lines.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Host
{
    public partial class GameHost
    {
        /// <summary>A frame between console lines: the main-thread tasks and the renderers run, nothing is printed.</summary>
        void QuietFrame()
        {
            Client.EventImpl.RunMainThreadTasks();
            InsertAtlasTextures();
            RenderRenderers(false);
        }

        /// <summary>The atlas holds every block and item texture from the start, as the game's does.</summary>
        void InsertAtlasTextures()
        {
            var capi = Client;
            foreach (var texture in capi.WorldImpl.BlockList.SelectMany(b => b.Textures.Values).Concat(capi.WorldImpl.ItemList.SelectMany(i => i.Textures.Values)))
                capi.BlockTextureAtlasImpl.GetOrInsertTexture(texture, out _, out _);
        }

        /// <summary>Meshes again each block marked dirty since the last frame whose block entity (if any) keeps its mesh, through the chunk tesselator.</summary>
        void TesselateDirtyBlocks()
        {
            var capi = Client;
            var tesselator = new Vintagestory.Client.NoObf.ChunkTesselator();
            foreach (var pos in capi.WorldImpl.DirtyBlocks.OrderBy(p => p.X).ThenBy(p => p.Y).ThenBy(p => p.Z).ToList())
            {
                var block = capi.WorldImpl.GetBlock(pos);
                if (block.BlockId == 0 || ownMeshes.Contains(pos)) continue;
                var vars = new Vintagestory.Client.NoObf.TCTCache { posX = pos.X, posY = pos.Y, posZ = pos.Z, dimension = pos.dimension, finalY = pos.Y };
                float y = tesselator.TesselateBlock(vars);
                Print("Block mesh of " + block.Code + " at " + pos + " placed at height " + y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            }
            capi.WorldImpl.DirtyBlocks.Clear();
        }

        /// <summary>Runs the particle tick of each placed block whose class has one, and prints where its particles were spawned.</summary>
        void TickParticles()
        {
            var capi = Client;
            var manager = new ParticleManager(capi.WorldImpl, this);
            foreach (var (pos, block) in capi.WorldImpl.AllBlocks.OrderBy(b => b.pos.X).ThenBy(b => b.pos.Y).ThenBy(b => b.pos.Z))
            {
                var tick = block.GetType().GetMethod(nameof(Block.OnAsyncClientParticleTick));
                if (tick.DeclaringType == typeof(Block) && !block.ShouldReceiveClientParticleTicks(capi.World, capi.Player, pos, out _)) continue;
                manager.Spawned.Clear();
                block.OnAsyncClientParticleTick(manager, pos, 0, 1 / 60f);
                foreach (var at in manager.Spawned)
                    Print("Particles of " + block.Code + " at " + pos + " spawned at " + string.Join(", ", new[] { at.X, at.Y, at.Z }.Select(v => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))));
            }
        }
    }

    /// <summary>The client's particle system: it records where each particle was spawned.</summary>
    public class ParticleManager : IAsyncParticleManager
    {
        public readonly List<Vintagestory.API.MathTools.Vec3d> Spawned = new();

        readonly GameHost host;

        public ParticleManager(IBlockAccessor blockAccess, GameHost host = null) { BlockAccess = blockAccess; this.host = host; }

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
            host?.RecordParticles("client", particleProperties);
            return 1;
        }
    }
}
