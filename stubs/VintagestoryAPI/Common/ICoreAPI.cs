// Stand-in for the engine's API entry points: what a mod system is handed on each side.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public partial interface ICoreAPI
    {
        EnumAppSide Side { get; }
        IWorldAccessor World { get; }
        IModLoader ModLoader { get; }
        ILogger Logger { get; }
        IEventAPI Event { get; }
        INetworkAPI Network { get; }
        IChatCommandApi ChatCommands { get; }
        IAssetManager Assets { get; }
        IClassRegistryAPI ClassRegistry { get; }
        Dictionary<string, object> ObjectCache { get; }
        string DataBasePath { get; }

        void RegisterBlockClass(string blockClassName, Type blockType);
        void RegisterItemClass(string itemClassName, Type itemType);
        void RegisterBlockBehaviorClass(string className, Type blockBehaviorType);
        void RegisterCollectibleBehaviorClass(string className, Type collectibleBehaviorType);
        void RegisterBlockEntityClass(string className, Type blockentityType);
        void RegisterEntity(string className, Type entity);

        T LoadModConfig<T>(string jsonfilename);
        JsonObject LoadModConfig(string filename);
        void StoreModConfig<T>(T jsonSerializeableData, string filename);
        string GetOrCreateDataPath(string foldername);
        void RegisterBlockEntityBehaviorClass(string className, Type blockEntityBehaviorType);
        void RegisterEntityBehaviorClass(string className, Type entityBehavior);
        IEntityTagRegistry EntityTagRegistry { get; }
    }

    public interface IClassRegistryAPI
    {
        Type GetBlockClass(string blockClass);
        Type GetItemClass(string itemClass);
        Type GetBlockEntity(string blockEntityClass);
        string GetBlockEntityClass(Type type);

        Entity CreateEntity(EntityProperties entityType);
    }

    public interface IAsset
    {
        string Name { get; }
        AssetLocation Location { get; }
        byte[] Data { get; }
        string ToText();
        T ToObject<T>(JsonSerializerSettings settings = null);
    }

    public interface IAssetManager
    {
        IAsset Get(AssetLocation location);
        IAsset TryGet(AssetLocation location, bool loadAsset = true);
        bool Exists(AssetLocation location);
        List<IAsset> GetMany(string pathBegins, string domain = null, bool loadAsset = true);
        T Get<T>(AssetLocation location);
        /// <summary>Assets under category/pathBegins (e.g. "textures", "block/liquid/").</summary>
        List<IAsset> GetManyInCategory(string categoryCode, string pathBegins, string domain = null, bool loadAsset = true);
    }

    public partial interface IEventAPI
    {
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
        long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
        void UnregisterCallback(long listenerId);
        void EnqueueMainThreadTask(Action action, string code);
    }

    public partial interface IWorldAccessor
    {
        ICoreAPI Api { get; }
        EnumAppSide Side { get; }
        ILogger Logger { get; }
        IList<Item> Items { get; }
        IList<Block> Blocks { get; }
        IBlockAccessor BlockAccessor { get; }
        IChunkProvider ChunkProvider { get; }
        IPlayer[] AllOnlinePlayers { get; }
        IPlayer[] AllPlayers { get; }
        long ElapsedMilliseconds { get; }
        Random Rand { get; }
        IPlayer PlayerByUid(string playerUid);
        Block GetBlock(int blockId);
        Block GetBlock(AssetLocation blockCode);
        Item GetItem(int itemId);
        Item GetItem(AssetLocation itemCode);
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
        long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
        void UnregisterCallback(long listenerId);
        Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null);
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        /// <summary>The world's settings, written by the server and read on both sides.</summary>
        ITreeAttribute Config { get; }
        CollisionTester CollisionTester { get; }

        /// <summary>Plays a sound at a place in the given dimension (on the server: for everyone but dualCallByPlayer).</summary>
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, int dimension, IPlayer dualCallByPlayer = null, float volume = 1);

        /// <summary>The living entities within the horizontal and vertical ranges of the position that match.</summary>
        Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null);

        void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        List<GridRecipe> GridRecipes { get; }
        /// <summary>Spawns particles; the host only records them.</summary>
        int SpawnParticles(IParticlePropertiesProvider particlePropertiesProvider, IPlayer dualCallByPlayer = null);
        IGameCalendar Calendar { get; }
        Entity GetNearestEntity(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null);
        void SpawnEntity(Entity entity);

        Entity GetEntityById(long entityId);
        void DespawnEntity(Entity entity, EntityDespawnData despawnData);
        int Seed { get; }
        IClassRegistryAPI ClassRegistry { get; }
        void PlaySoundFor(AssetLocation location, IPlayer forPlayer, bool randomizePitch = true, float range = 32, float volume = 1);
        EntityProperties GetEntityType(AssetLocation entityCode);
        ILandClaimAPI Claims { get; }
        void SpawnCubeParticles(Vec3d pos, ItemStack item, float radius, int quantity, float scale = 1f, IPlayer dualCallByPlayer = null, Vec3f velocity = null);
        void SpawnCubeParticles(BlockPos blockPos, Vec3d pos, float radius, int quantity, float scale = 1f, IPlayer dualCallByPlayer = null, Vec3f velocity = null);
        int SeaLevel { get; }
    }

    public partial interface IBlockAccessor
    {
        Block GetBlock(BlockPos pos);
        int GetBlockId(BlockPos pos);
        void SetBlock(int blockId, BlockPos pos);
        void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack);
        void ExchangeBlock(int blockId, BlockPos pos);
        void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1);
        BlockEntity GetBlockEntity(BlockPos position);
        T GetBlockEntity<T>(BlockPos position) where T : BlockEntity;
        void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack = null);
        void RemoveBlockEntity(BlockPos position);
        void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null);
        void MarkBlockEntityDirty(BlockPos pos);
        IWorldChunk GetChunkAtBlockPos(BlockPos pos);
        IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ);
        void RemoveBlockLight(byte[] oldLightHsV, BlockPos pos);

        /// <summary>The block at a position, or null outside the world.</summary>
        Block GetBlockOrNull(int x, int y, int z, int layer = 4);
        void TriggerNeighbourBlockUpdate(BlockPos pos);
        ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0);
        int GetTerrainMapheightAt(BlockPos pos);
        Block GetBlock(AssetLocation code);
        Vec4f GetLightRGBs(int posX, int posY, int posZ);
        Block GetBlock(BlockPos pos, int layer);
        int GetLightLevel(BlockPos pos, EnumLightLevelType type);
        Vec3d GetWindSpeedAt(BlockPos pos);
        int RegionSize { get; }
        IMapRegion GetMapRegion(int regionX, int regionZ);
    }

    public interface IChunkProvider
    {
        IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ);
        ILogger Logger { get; }
    }

    public interface IWorldChunk
    {
        byte[] GetModdata(string key);
        void SetModdata(string key, byte[] data);
        T GetModdata<T>(string key, T defaultValue = default);
        void SetModdata<T>(string key, T data);
        void RemoveModdata(string key);
        void MarkModified();
        Dictionary<string, object> LiveModData { get; set; }
        /// <summary>The block entities in the chunk, by position.</summary>
        Dictionary<BlockPos, BlockEntity> BlockEntities { get; }
    }
}
