// Stand-in for more of the engine's event bus: the server's world generation hooks (client renderers: Render.cs).
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace Host
{
    public partial class EventApi
    {
        public readonly List<WorldGenThreadDelegate> WorldgenBlockAccessorHandlers = new();
        public readonly List<(ChunkColumnGenerationDelegate handler, EnumWorldGenPass pass, string worldType)> ChunkColumnHandlers = new();

        public void GetWorldgenBlockAccessor(WorldGenThreadDelegate handler) => WorldgenBlockAccessorHandlers.Add(handler);
        public void ChunkColumnGeneration(ChunkColumnGenerationDelegate handler, EnumWorldGenPass pass, string forWorldType) => ChunkColumnHandlers.Add((handler, pass, forWorldType));
    }
}
