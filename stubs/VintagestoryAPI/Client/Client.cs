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
        ILoadedSound LoadSound(SoundParams param);
    }

    public partial interface IClientEventAPI : IEventAPI
    {
        event Action<Vintagestory.API.MathTools.Vec3i, IWorldChunk, EnumChunkDirtyReason> ChunkDirty;
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
        event System.Action LeaveWorld;
        event System.Action BlockTexturesLoaded;
    }

    public enum EnumChunkDirtyReason { NewlyCreated, NewlyLoaded, MarkedDirty }

    public partial interface ICoreClientAPI : ICoreAPI
    {
        new IClientWorldAccessor World { get; }
        new IClientEventAPI Event { get; }
        new IClientNetworkAPI Network { get; }
        void ShowChatMessage(string message);
        void TriggerIngameError(object sender, string errorCode, string text);
        IInputAPI Input { get; }
        ITesselatorAPI Tesselator { get; }
        ITesselatorManager TesselatorManager { get; }
        ITextureAtlasAPI BlockTextureAtlas { get; }
        IRenderAPI Render { get; }
        IGuiAPI Gui { get; }
        /// <summary>The managed thread id of the tesselation thread (the main thread in the stand-in).</summary>
        int TesselationThreadId { get; }

        Dictionary<string, Action<LinkTextComponent>> LinkProtocols { get; }
        ITextureAtlasAPI ItemTextureAtlas { get; }
        ITextureAtlasAPI EntityTextureAtlas { get; }
    }
}
