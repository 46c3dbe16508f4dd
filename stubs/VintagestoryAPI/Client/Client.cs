// Stand-in for the engine's client-side API.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public interface IClientPlayer : IPlayer
    {
        void TriggerFpAnimation(EnumHandInteract anim);
        void ShowChatNotification(string message);
    }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
        ILoadedSound LoadSound(SoundParams param);
        void AddCameraShake(float strength);
        ColorMapData GetColorMapData(Block block, int posX, int posY, int posZ);
    }

    public partial interface IClientEventAPI : IEventAPI
    {
        event Action<Vintagestory.API.MathTools.Vec3i, IWorldChunk, EnumChunkDirtyReason> ChunkDirty;
        event Action BlockTexturesLoaded;
        event IsPlayerReadyDelegate IsPlayerReady;
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
        event MouseEventDelegate MouseDown;
        event ActionBoolReturn ReloadShader;
        event Action ReloadTextures;
        event EntityDelegate OnEntitySpawn;
        event EntityDelegate OnEntityLoaded;
        event EntityDespawnDelegate OnEntityDespawn;
        event BlockChangedDelegate BlockChanged;
        event System.Action LeaveWorld;
    }

    public enum EnumChunkDirtyReason { NewlyCreated, NewlyLoaded, MarkedDirty }

    public partial interface ICoreClientAPI : ICoreAPI
    {
        new IClientWorldAccessor World { get; }
        new IClientEventAPI Event { get; }
        new IClientNetworkAPI Network { get; }
        void ShowChatMessage(string message);
        void TriggerIngameError(object sender, string errorCode, string text);
        IBlockTextureAtlasAPI BlockTextureAtlas { get; }
        ITesselatorAPI Tesselator { get; }
        IInputAPI Input { get; }
        ISettings Settings { get; }
        IGuiAPI Gui { get; }
        ITesselatorManager TesselatorManager { get; }
        IRenderAPI Render { get; }
        /// <summary>The managed thread id of the tesselation thread (the main thread in the stand-in).</summary>
        int TesselationThreadId { get; }

        Dictionary<string, Action<LinkTextComponent>> LinkProtocols { get; }
        ITextureAtlasAPI ItemTextureAtlas { get; }
        ITextureAtlasAPI EntityTextureAtlas { get; }
        long ElapsedMilliseconds { get; }
        IShaderAPI Shader { get; }
        void SendChatMessage(string message, string data = null);
        bool IsGamePaused { get; }
        bool IsShuttingDown { get; }
        IAmbientManager Ambient { get; }
    }
}
