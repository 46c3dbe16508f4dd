// Stand-in for the engine's server-side API.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public enum EnumChatType { CommandSuccess, CommandError, OwnMessage, OthersMessage, Notification, AllGroups, JoinLeave }

    public partial interface IServerPlayer : IPlayer
    {
        void SendMessage(int groupId, string message, EnumChatType chatType, string data = null);
        void SendIngameError(string code, string message = null, params object[] langparams);
        void SendLocalisedMessage(int groupId, string message, params object[] args);
        string LanguageCode { get; }
        EnumClientState ConnectionState { get; }

        IPlayerRole Role { get; }
        ServerPlayerData ServerData { get; }
    }

    public interface IServerWorldAccessor : IWorldAccessor
    {
        Dictionary<long, Entity> LoadedEntities { get; }
    }

    public partial interface IServerEventAPI : IEventAPI
    {
        event Action SaveGameLoaded;
        event Action GameWorldSave;
        event PlayerDelegate PlayerJoin;
        event PlayerDelegate PlayerNowPlaying;
        event PlayerDelegate PlayerDisconnect;
        event ChunkDirtyDelegate ChunkDirty;
        event ChunkColumnLoadedDelegate ChunkColumnLoaded;
        event ChunkColumnUnloadDelegate ChunkColumnUnloaded;

        event TestBlockAccessDelegate OnTestBlockAccess;
        event EntityDeathDelegate OnEntityDeath;
        event EntityDelegate OnEntitySpawn;
        event EntityDelegate OnEntityLoaded;

        void GetWorldgenBlockAccessor(WorldGenThreadDelegate handler);
        void ChunkColumnGeneration(ChunkColumnGenerationDelegate handler, EnumWorldGenPass pass, string forWorldType);
    }

    public partial interface ICoreServerAPI : ICoreAPI
    {
        new IServerWorldAccessor World { get; }
        new IServerEventAPI Event { get; }
        new IServerNetworkAPI Network { get; }
        void SendMessage(IPlayer player, int groupId, string message, EnumChatType chatType, string data = null);
        void BroadcastMessageToAllGroups(string message, EnumChatType type, string data = null);
        IWorldManagerAPI WorldManager { get; }
        IPlayerDataManager PlayerData { get; }
        IServerAPI Server { get; }
        IGroupManager Groups { get; }
    }

    public partial interface IWorldManagerAPI
    {
        int MapSizeX { get; }
        int MapSizeY { get; }
        int MapSizeZ { get; }
        int ChunkSize { get; }
        /// <summary>The loaded chunk at chunk coordinates, or null.</summary>
        IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ);
    }
}
