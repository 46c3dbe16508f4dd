// Stand-in for more of the engine's event bus: client renderers and the server's world generation hooks.
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace Host
{
    public partial class EventApi
    {
        public readonly List<(IRenderer renderer, EnumRenderStage stage)> Renderers = new();
        public readonly List<WorldGenThreadDelegate> WorldgenBlockAccessorHandlers = new();
        public readonly List<(ChunkColumnGenerationDelegate handler, EnumWorldGenPass pass, string worldType)> ChunkColumnHandlers = new();

        public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null) => Renderers.Add((renderer, renderStage));
        public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => Renderers.Remove((renderer, renderStage));

        public void GetWorldgenBlockAccessor(WorldGenThreadDelegate handler) => WorldgenBlockAccessorHandlers.Add(handler);
        public void ChunkColumnGeneration(ChunkColumnGenerationDelegate handler, EnumWorldGenPass pass, string forWorldType) => ChunkColumnHandlers.Add((handler, pass, forWorldType));
    }
}
