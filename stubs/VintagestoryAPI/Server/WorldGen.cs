// Stand-in for the engine's world generation hooks: chunk column passes and the world generation block accessor.
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public enum EnumWorldGenPass { None, Terrain, TerrainFeatures, Vegetation, NeighbourSunLightFlood, PreDone, Done }

    public interface IChunkProviderThread
    {
        IBlockAccessor GetBlockAccessor(bool updateHeightmap);
    }

    public interface IChunkColumnGenerateRequest
    {
        int ChunkX { get; }
        int ChunkZ { get; }
    }

    public delegate void WorldGenThreadDelegate(IChunkProviderThread chunkProvider);
    public delegate void ChunkColumnGenerationDelegate(IChunkColumnGenerateRequest request);
}
