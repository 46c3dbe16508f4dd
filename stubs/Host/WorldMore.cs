// Stand-in for more of the engine's world: calendar, climate, terrain height, sounds and particles
// (recorded for "frame"), entity types and spawned entities (mirrored to the client).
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
        public IGameCalendar Calendar => Host.Calendar;
        public IClassRegistryAPI ClassRegistry => api.ClassRegistry;

        public void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1)
            => Host.Record(api.SideName, "sound " + location + " at " + atEntity?.Pos.AsBlockPos + " range " + range + " volume " + volume.ToString("0.##"));

        public void PlaySoundFor(AssetLocation location, IPlayer forPlayer, bool randomizePitch = true, float range = 32, float volume = 1)
            => Host.Record(api.SideName, "sound " + location + " for " + forPlayer?.PlayerName + " volume " + volume.ToString("0.##"));

        public int SpawnParticles(IParticlePropertiesProvider particlePropertiesProvider, IPlayer dualCallByPlayer = null)
        {
            Host.Record(api.SideName, "particles x" + particlePropertiesProvider.Quantity + " at " + particlePropertiesProvider.Pos);
            return 1;
        }

        public Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null)
            => Entities.Where(e => e.Alive && Math.Abs(e.Pos.X - position.X) <= horRange && Math.Abs(e.Pos.Z - position.Z) <= horRange
                && Math.Abs(e.Pos.Y - position.Y) <= vertRange && (matches == null || matches(e))).ToArray();

        public EntityProperties GetEntityType(AssetLocation entityCode) => EntityTypes.FirstOrDefault(t => t.Code == entityCode);

        /// <summary>Adds the entity to the world; on the server, a copy of it reaches the client.</summary>
        public void SpawnEntity(Entity entity)
        {
            if (entity.EntityId == 0) entity.EntityId = nextEntityId++;
            entity.Initialize(api);
            entity.ServerPos.SetPos(entity.Pos.XYZ);
            Entities.Add(entity);
            if (!IsServer) return;
            Host.Print("Spawned " + entity.Code + " at " + entity.Pos.XYZ);
            var type = Host.Client.WorldImpl.GetEntityType(entity.Code);
            if (type == null) return;
            var copy = Host.Client.ClassRegistryImpl.CreateEntity(type);
            copy.EntityId = entity.EntityId;
            copy.Pos.SetPos(entity.Pos.XYZ);
            Host.Client.WorldImpl.SpawnEntity(copy);
        }

        public ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0)
            => new ClimateCondition { Temperature = Host.Temperature, WorldGenTemperature = Host.Temperature, Rainfall = 0.5f, WorldgenRainfall = 0.5f, Fertility = 0.5f };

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
