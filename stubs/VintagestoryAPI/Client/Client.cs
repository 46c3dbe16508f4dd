// Stand-in for the engine's client-side API.
using System;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public interface IClientPlayer : IPlayer
    {
        void ShowChatNotification(string message);
    }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
        ColorMapData GetColorMapData(Block block, int posX, int posY, int posZ);
        ILoadedSound LoadSound(SoundParams param);
    }

    public interface IClientEventAPI : IEventAPI
    {
        event Action<Vintagestory.API.MathTools.Vec3i, IWorldChunk, EnumChunkDirtyReason> ChunkDirty;
        event MouseEventDelegate MouseDown;
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
        event ActionBoolReturn ReloadShader;
        event Action ReloadTextures;
        event EntityDelegate OnEntitySpawn;
        event EntityDelegate OnEntityLoaded;
        event EntityDespawnDelegate OnEntityDespawn;
        event BlockChangedDelegate BlockChanged;
    }

    public enum EnumChunkDirtyReason { NewlyCreated, NewlyLoaded, MarkedDirty }

    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientWorldAccessor World { get; }
        new IClientEventAPI Event { get; }
        new IClientNetworkAPI Network { get; }
        void ShowChatMessage(string message);
        void TriggerIngameError(object sender, string errorCode, string text);
        ITesselatorAPI Tesselator { get; }
        IBlockTextureAtlasAPI BlockTextureAtlas { get; }
        IInputAPI Input { get; }
        IRenderAPI Render { get; }
        long ElapsedMilliseconds { get; }
        IShaderAPI Shader { get; }
        IGuiAPI Gui { get; }
        ISettings Settings { get; }
        void SendChatMessage(string message, string data = null);
        bool IsGamePaused { get; }
        bool IsShuttingDown { get; }
        IAmbientManager Ambient { get; }
    }
}
