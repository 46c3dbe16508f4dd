// Stand-in for the engine's world: a small world in memory with block and item registries,
// chunks holding mod data, block entities, and the players. A server world mirrors its changes
// to the client world, as the game's network does.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Host
{
    public class WorldChunk : IWorldChunk
    {
        public readonly Dictionary<string, byte[]> ModData = new();
        public bool Dirty;

        public Dictionary<string, object> LiveModData { get; set; } = new();
        public byte[] GetModdata(string key) => ModData.GetValueOrDefault(key);
        public void SetModdata(string key, byte[] data) { ModData[key] = data; MarkModified(); }
        public T GetModdata<T>(string key, T defaultValue = default) => ModData.TryGetValue(key, out var data) ? SerializerUtil.Deserialize<T>(data) : defaultValue;
        public void SetModdata<T>(string key, T data) => SetModdata(key, SerializerUtil.Serialize(data));
        public void RemoveModdata(string key) { if (ModData.Remove(key)) MarkModified(); }
        public void MarkModified() => Dirty = true;
        public Dictionary<BlockPos, BlockEntity> BlockEntities { get; } = new();
    }

    public partial class GameWorld : IServerWorldAccessor, IClientWorldAccessor, IChunkProvider, IBlockAccessor, IPlayerDataManager, IServerAPI
    {
        public const int ChunkSize = 32;
        readonly CoreApi api;
        readonly Dictionary<BlockPos, int> blocks = new();
        readonly Dictionary<BlockPos, BlockEntity> blockEntities = new();
        public readonly Dictionary<Vec3i, WorldChunk> Chunks = new();
        public readonly List<Entity> Entities = new();
        public readonly List<Item> ItemList = new();
        public readonly List<Block> BlockList = new();
        public Player Player;
        long nextEntityId = 1;

        public GameWorld(CoreApi api) { this.api = api; }

        GameHost Host => api.Host;
        bool IsServer => api.Side == EnumAppSide.Server;

        public ICoreAPI Api => api;
        public EnumAppSide Side => api.Side;
        public ILogger Logger => api.Logger;
        public IList<Item> Items => ItemList;
        public IList<Block> Blocks => BlockList;
        public IBlockAccessor BlockAccessor => this;
        public IChunkProvider ChunkProvider => this;
        public IPlayer[] AllOnlinePlayers => new IPlayer[] { Player }.Concat(OtherPlayers).ToArray();
        public IPlayer[] AllPlayers => AllOnlinePlayers;
        IClientPlayer IClientWorldAccessor.Player => Player;
        public long ElapsedMilliseconds => Host.ElapsedMilliseconds;
        /// <summary>
        /// Seeded with 1, so every run draws the same numbers, unlike the game's world random.
        /// </summary>
        public Random Rand { get; } = new Random(1);

        public IPlayer PlayerByUid(string playerUid) => AllOnlinePlayers.FirstOrDefault(p => p?.PlayerUID == playerUid);
        public Block GetBlock(int blockId) => blockId >= 0 && blockId < BlockList.Count ? BlockList[blockId] : null;
        public Block GetBlock(AssetLocation blockCode) => BlockList.FirstOrDefault(b => b.Code == blockCode);
        public Item GetItem(int itemId) => ItemList.FirstOrDefault(i => i.Id == itemId);
        public Item GetItem(AssetLocation itemCode) => ItemList.FirstOrDefault(i => i.Code == itemCode);
        public CollectibleObject GetCollectible(AssetLocation code) => (CollectibleObject)GetItem(code) ?? GetBlock(code);

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0) => api.Event.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
        public void UnregisterGameTickListener(long listenerId) => api.Event.UnregisterGameTickListener(listenerId);
        public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay) => api.Event.RegisterCallback(onDelayedCallback, millisecondDelay);
        public void UnregisterCallback(long listenerId) => api.Event.UnregisterCallback(listenerId);

        public Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null)
        {
            if (!IsServer) return null;
            var entity = new EntityItem { Itemstack = itemstack, Code = new AssetLocation("item") };
            entity.Pos.SetPos(position);
            entity.ServerPos.SetPos(position);
            SpawnEntity(entity);
            Host.Print("Dropped " + itemstack.StackSize + "x " + itemstack.GetName() + " at " + position.AsBlockPos);
            return entity;
        }

        // Chunks

        public IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ) => GetWorldChunk(new Vec3i(chunkX, chunkY, chunkZ));

        public WorldChunk GetWorldChunk(Vec3i chunkPos)
        {
            // Creates and stores an empty chunk for any position not yet stored, so this never
            // returns null, unlike the game, where a chunk that is not loaded gives null.
            if (!Chunks.TryGetValue(chunkPos, out var chunk)) Chunks[chunkPos] = chunk = new WorldChunk();
            return chunk;
        }

        public IWorldChunk GetChunkAtBlockPos(BlockPos pos) => GetChunk(pos.X / ChunkSize, pos.Y / ChunkSize, pos.Z / ChunkSize);

        // Blocks

        public Block GetBlock(BlockPos pos) => BlockList[GetBlockId(pos)];
        public int GetBlockId(BlockPos pos) => blocks.GetValueOrDefault(pos);
        public void SetBlock(int blockId, BlockPos pos) => SetBlock(blockId, pos, null);

        /// <summary>Sets the new block, removes the old one and, on the server, places the new one and mirrors it to the client.</summary>
        public void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack)
        {
            pos = pos.Copy();
            var old = GetBlock(pos);
            if (blockId == 0) blocks.Remove(pos); else blocks[pos] = blockId;
            if (old.BlockId != 0) old.OnBlockRemoved(this, pos);
            if (blockId != 0) GetBlock(blockId).OnBlockPlaced(this, pos, byItemstack);
            if (IsServer) Host.MirrorBlock(pos, blockId);
            if (IsServer) TriggerNeighbourBlockUpdate(pos);
        }

        public void ExchangeBlock(int blockId, BlockPos pos)
        {
            if (blockId == 0) blocks.Remove(pos.Copy()); else blocks[pos.Copy()] = blockId;
            if (blockEntities.TryGetValue(pos, out var be)) be.Block = GetBlock(blockId);
            if (IsServer) Host.Client.WorldImpl.ExchangeBlock(blockId, pos);
        }

        /// <summary>Sets a block that the server placed, creating its block entity without placing it again.</summary>
        public void SetBlockFromServer(int blockId, BlockPos pos)
        {
            if (blockEntities.TryGetValue(pos, out var be)) { be.OnBlockRemoved(); blockEntities.Remove(pos); ((WorldChunk)GetChunkAtBlockPos(pos)).BlockEntities.Remove(pos); }
            if (blockId == 0) { blocks.Remove(pos); return; }
            blocks[pos.Copy()] = blockId;
            DirtyBlocks.Add(pos.Copy());
            var block = GetBlock(blockId);
            if (block.EntityClass != null) SpawnBlockEntity(block.EntityClass, pos);
        }

        public void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
            => GetBlock(pos).OnBlockBroken(this, pos, byPlayer, dropQuantityMultiplier);

        public BlockEntity GetBlockEntity(BlockPos position) => blockEntities.GetValueOrDefault(position);
        public T GetBlockEntity<T>(BlockPos position) where T : BlockEntity => GetBlockEntity(position) as T;

        public void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack = null) => SpawnBlockEntity(classname, position, byItemStack, null);

        /// <summary>A block entity from the save reads its tree before it is initialized, and is not placed.</summary>
        public void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack, ITreeAttribute saved)
        {
            var type = api.ClassRegistryImpl.BlockEntities.GetValueOrDefault(classname);
            if (type == null) { Logger.Error("No block entity class " + classname + " registered"); return; }
            var be = (BlockEntity)Activator.CreateInstance(type);
            be.Pos = position.Copy();
            be.Block = GetBlock(position);
            foreach (var bt in be.Block.BlockEntityBehaviors)
            {
                if (!api.ClassRegistryImpl.BlockEntityBehaviors.TryGetValue(bt.Name, out var behaviorType)) { Logger.Error("No block entity behavior class " + bt.Name + " registered"); continue; }
                var behavior = (BlockEntityBehavior)Activator.CreateInstance(behaviorType, be);
                behavior.properties = bt.properties;
                be.Behaviors.Add(behavior);
            }
            blockEntities[be.Pos] = be;
            ((WorldChunk)GetChunkAtBlockPos(be.Pos)).BlockEntities[be.Pos] = be;
            if (saved != null) be.FromTreeAttributes(saved, this);
            be.Initialize(api);
            if (IsServer)
            {
                if (saved == null) be.OnBlockPlaced(byItemStack);
                MarkBlockEntityDirty(be.Pos);
            }
        }

        public void RemoveBlockEntity(BlockPos position)
        {
            if (!blockEntities.Remove(position, out var be)) return;
            ((WorldChunk)GetChunkAtBlockPos(position)).BlockEntities.Remove(position);
            be.OnBlockRemoved();
        }

        public void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null) => (IsServer ? Host.Client.WorldImpl : this).DirtyBlocks.Add(pos.Copy());

        /// <summary>On the server, sends the block entity's tree to its client copy.</summary>
        public void MarkBlockEntityDirty(BlockPos pos)
        {
            if (!IsServer || !blockEntities.TryGetValue(pos, out var be)) return;
            var tree = new TreeAttribute();
            be.ToTreeAttributes(tree);
            Host.MirrorBlockEntity(pos, tree);
        }

        public IEnumerable<BlockEntity> AllBlockEntities => blockEntities.Values;

        public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1)
        {
            // Records the sound instead of playing it, and ignores the pitch, range, volume and
            // dualCallByPlayer arguments, unlike the game, which plays the sound.
            Host.RecordEffect(api.SideName, "sound", location + " at " + new Vec3d(posx, posy, posz));
            Host.RecordSound(api.SideName, location, posx, posy, posz);
        }

        public void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1)
            => PlaySoundAt(location, pos.X + 0.5, pos.Y + yOffset, pos.Z + 0.5, dualCallByPlayer, randomizePitch, range, volume);

        public void SpawnCubeParticles(Vec3d pos, ItemStack item, float radius, int quantity, float scale = 1f, IPlayer dualCallByPlayer = null, Vec3f velocity = null)
        {
            Host.RecordEffect(api.SideName, "particles", quantity + " cubes of " + item?.Collectible?.Code + " at " + pos);
            // Records the particles and their position but spawns none, unlike the game, which
            // shows them.
            Host.Particles.Add(pos.Clone());
        }

        public void SpawnCubeParticles(BlockPos blockPos, Vec3d pos, float radius, int quantity, float scale = 1f, IPlayer dualCallByPlayer = null, Vec3f velocity = null)
        {
            Host.RecordEffect(api.SideName, "particles", quantity + " cubes of " + GetBlock(blockPos)?.Code + " at " + pos);
            Host.Particles.Add(pos.Clone());
        }

        public ITreeAttribute Config => Host.WorldConfig;
        /// <summary>
        /// Only records the removal, unlike the game, which updates the block light around the
        /// position.
        /// </summary>
        public void RemoveBlockLight(byte[] oldLightHsV, BlockPos pos) => Host.RecordEffect(api.SideName, "light", "removed " + string.Join(",", oldLightHsV) + " at " + pos);

        /// <summary>Tells the six neighbours of the position that it changed.</summary>
        public void TriggerNeighbourBlockUpdate(BlockPos pos)
        {
            foreach (var facing in BlockFacing.ALLFACES)
            {
                var neib = pos.AddCopy(facing);
                GetBlock(neib).OnNeighbourBlockChange(this, neib, pos);
            }
        }

        public CollisionTester CollisionTester { get; } = new CollisionTester();

        public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, int dimension, IPlayer dualCallByPlayer = null, float volume = 1)
            => Host.PlaySound(api, new SoundParams(location) { Position = new Vec3f((float)posx, (float)posy, (float)posz), Volume = volume });

        /// <summary>
        /// Only logs the strength, unlike the game's client, which shakes the camera.
        /// </summary>
        public void AddCameraShake(float strength) => Host.Log(api.SideName, null, EnumLogType.Notification, "Camera shake " + strength);
        /// <summary>No climate or season tint in this world: every block gets the plain map.</summary>
        public ColorMapData GetColorMapData(Block block, int posX, int posY, int posZ) => default;

        /// <summary>Full daylight everywhere.</summary>
        public Vec4f GetLightRGBs(int posX, int posY, int posZ) => new Vec4f(1, 1, 1, 1);

        /// <summary>Client side: blocks marked dirty since the last frame: the frame meshes them again.</summary>
        public readonly HashSet<BlockPos> DirtyBlocks = new();

        /// <summary>Every placed block, by position.</summary>
        public IEnumerable<(BlockPos pos, Block block)> AllBlocks => blocks.Select(b => (b.Key, GetBlock(b.Value))).ToList();
        public List<GridRecipe> GridRecipes { get; } = new();


        public Entity GetNearestEntity(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null)
            => Entities.Where(e => e.Alive && Math.Abs(e.Pos.X - position.X) <= horRange && Math.Abs(e.Pos.Z - position.Z) <= horRange && Math.Abs(e.Pos.Y - position.Y) <= vertRange && (matches == null || matches(e)))
                .OrderBy(e => e.Pos.XYZ.DistanceTo(position)).FirstOrDefault();

        public Dictionary<long, Entity> LoadedEntities => Entities.ToDictionary(e => e.EntityId);

        /// <summary>Adds an entity to the world under a new id (the host's entity loader initializes it).</summary>
        public void AddEntity(Entity entity)
        {
            entity.EntityId = nextEntityId++;
            Entities.Add(entity);
        }

        public Block GetBlockOrNull(int x, int y, int z, int layer = 4) => y < 0 ? null : GetBlock(new BlockPos(x, y, z));


        public IEnumerable<BlockPos> BlockPositions => blocks.Keys;

        Vintagestory.Common.WorldMap worldMap;

        /// <summary>The land claims; on the server, the access test runs the OnTestBlockAccess handlers.</summary>
        public Vintagestory.Common.WorldMap WorldMap => worldMap ??= new Vintagestory.Common.WorldMap { OnTestBlockAccess = IsServer ? api.EventImpl.RaiseTestBlockAccess : null };
        public ILandClaimAPI Claims => WorldMap;
        readonly ServerConfig serverConfig = new();
        IServerConfig IServerAPI.Config => serverConfig;

        /// <summary>Players other than the console's own, who joined the server (the `join` verb).</summary>
        public readonly List<Player> OtherPlayers = new();
        public ServerPlayerData GetPlayerDataByUid(string playerUid) => (PlayerByUid(playerUid) as Player)?.ServerData;
        public IServerPlayer[] Players => AllOnlinePlayers.Cast<IServerPlayer>().ToArray();
    }
}
