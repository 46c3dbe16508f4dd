// Stand-in for the engine's client-side API.
using System;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public interface IClientPlayer : IPlayer { }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
    }

    public partial interface IClientEventAPI : IEventAPI
    {
        event Action<Vintagestory.API.MathTools.Vec3i, IWorldChunk, EnumChunkDirtyReason> ChunkDirty;
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
    }

    public enum EnumChunkDirtyReason { NewlyCreated, NewlyLoaded, MarkedDirty }

    public partial interface ICoreClientAPI : ICoreAPI
    {
        new IClientWorldAccessor World { get; }
        new IClientEventAPI Event { get; }
        new IClientNetworkAPI Network { get; }
        void ShowChatMessage(string message);
        void TriggerIngameError(object sender, string errorCode, string text);
        IGuiAPI Gui { get; }
        IInputAPI Input { get; }
        IRenderAPI Render { get; }
        ITextureAtlasAPI ItemTextureAtlas { get; }
        ITextureAtlasAPI BlockTextureAtlas { get; }
        ITextureAtlasAPI EntityTextureAtlas { get; }
    }
}
