// Stand-in for the engine's server-side API.
using System;
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public enum EnumChatType { CommandSuccess, CommandError, OwnMessage, OthersMessage, Notification, AllGroups, JoinLeave }

    public interface IServerPlayer : IPlayer
    {
        void SendMessage(int groupId, string message, EnumChatType chatType, string data = null);
        void SendIngameError(string code, string message = null, params object[] langparams);
        string LanguageCode { get; }
        EnumClientState ConnectionState { get; }
    }

    public interface IServerWorldAccessor : IWorldAccessor { }

    public interface IServerEventAPI : IEventAPI
    {
        event Action SaveGameLoaded;
        event Action GameWorldSave;
        event PlayerDelegate PlayerJoin;
        event PlayerDelegate PlayerNowPlaying;
        event PlayerDelegate PlayerDisconnect;
        event ChunkDirtyDelegate ChunkDirty;
        event ChunkColumnLoadedDelegate ChunkColumnLoaded;
        event ChunkColumnUnloadDelegate ChunkColumnUnloaded;
    }

    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerWorldAccessor World { get; }
        new IServerEventAPI Event { get; }
        new IServerNetworkAPI Network { get; }
        void SendMessage(IPlayer player, int groupId, string message, EnumChatType chatType, string data = null);
        void BroadcastMessageToAllGroups(string message, EnumChatType type, string data = null);
        IWorldManagerAPI WorldManager { get; }
    }
}
