// Stand-in for more of the engine's world: calendar, climate, terrain height, sounds and particles
// (recorded for "frame") and entity types (spawning: Entities.cs).
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Host
{
    public partial class GameWorld
    {
        public readonly List<EntityProperties> EntityTypes = new();
        /// <summary>Ground height by column, as laid by world generation.</summary>
        public readonly Dictionary<(int x, int z), int> TerrainHeight = new();

        public int Seed => 12345;
        public IClassRegistryAPI ClassRegistry => api.ClassRegistry;

        /// <summary>Recorded as a sound at the entity's place, and as a sound at the entity for `frame`.</summary>
        public void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1)
        {
            if (atEntity != null) PlaySoundAt(location, atEntity.Pos.X, atEntity.Pos.Y, atEntity.Pos.Z, dualCallByPlayer, randomizePitch, range, volume);
            Host.Record(api.SideName, "sound " + location + " at " + atEntity?.Pos.AsBlockPos + " range " + range + " volume " + volume.ToString("0.##"));
        }

        public void PlaySoundFor(AssetLocation location, IPlayer forPlayer, bool randomizePitch = true, float range = 32, float volume = 1)
            => Host.Record(api.SideName, "sound " + location + " for " + forPlayer?.PlayerName + " volume " + volume.ToString("0.##"));

        public int SpawnParticles(IParticlePropertiesProvider particlePropertiesProvider, IPlayer dualCallByPlayer = null)
        {
            Host.RecordEffect(api.SideName, "particles", particlePropertiesProvider is SimpleParticleProperties p ? p.ParticleModel + " at " + p.MinPos : particlePropertiesProvider?.GetType().Name);
            Host.RecordParticles(api.SideName, particlePropertiesProvider);
            Host.Record(api.SideName, "particles x" + particlePropertiesProvider.Quantity + " at " + particlePropertiesProvider.Pos);
            Host.Particles.Add(particlePropertiesProvider switch
            {
                SimpleParticleProperties simple => simple.MinPos?.Clone(),
                AdvancedParticleProperties advanced => advanced.basePos.Clone(),
                _ => null
            });
            return 1;
        }

        public EntityProperties GetEntityType(AssetLocation entityCode) => EntityTypes.FirstOrDefault(t => t.Code == entityCode);

        /// <summary>The ground height: as generated, else the highest block that is not part of a tree.</summary>
        public int GetTerrainMapheightAt(BlockPos pos)
        {
            if (TerrainHeight.TryGetValue((pos.X, pos.Z), out int y)) return y;
            for (y = 255; y > 0; y--)
            {
                var block = GetBlock(new BlockPos(pos.X, y, pos.Z));
                if (block.BlockId != 0 && !block.Code.Path.StartsWith("log") && !block.Code.Path.StartsWith("leaves")) return y;
            }
            return 0;
        }
    }

    /// <summary>The world generation thread's view of the server world.</summary>
    public class ChunkProviderThread : IChunkProviderThread
    {
        readonly GameWorld world;
        public ChunkProviderThread(GameWorld world) { this.world = world; }
        public IBlockAccessor GetBlockAccessor(bool updateHeightmap) => world;
    }

    public class ChunkColumnGenerateRequest : IChunkColumnGenerateRequest
    {
        public int ChunkX { get; set; }
        public int ChunkZ { get; set; }
    }
}
