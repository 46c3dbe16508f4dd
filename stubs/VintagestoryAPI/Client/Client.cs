// Stand-in for the engine's client-side API.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public interface IClientPlayer : IPlayer { }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
    }

    public interface IClientEventAPI : IEventAPI
    {
        event Action<Vintagestory.API.MathTools.Vec3i, IWorldChunk, EnumChunkDirtyReason> ChunkDirty;
    }

    public enum EnumChunkDirtyReason { NewlyCreated, NewlyLoaded, MarkedDirty }

    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientWorldAccessor World { get; }
        new IClientEventAPI Event { get; }
        new IClientNetworkAPI Network { get; }
        void ShowChatMessage(string message);
        void TriggerIngameError(object sender, string errorCode, string text);

        IGuiAPI Gui { get; }
        IRenderAPI Render { get; }
        IInputAPI Input { get; }
        Dictionary<string, Action<LinkTextComponent>> LinkProtocols { get; }
    }
}
