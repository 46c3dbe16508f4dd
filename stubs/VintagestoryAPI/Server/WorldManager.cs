// Stand-in for the engine's server world manager: the save game's mod data, the land claims and chunk indices.
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public interface ISaveGame
    {
        byte[] GetData(string name);
        void StoreData(string name, byte[] value);
    }

    public partial interface IWorldManagerAPI
    {
        ISaveGame SaveGame { get; }
        List<LandClaim> LandClaims { get; }
        long ChunkIndex3D(int chunkX, int chunkY, int chunkZ);
        long MapChunkIndex2D(int chunkX, int chunkZ);
    }
}
