// Stand-in for the engine's world manager: the save game (SaveGame.cs), the land claims and chunk indices.
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Host
{
    public class WorldManager : IWorldManagerAPI
    {
        readonly ServerCoreApi api;

        public WorldManager(ServerCoreApi api) { this.api = api; }

        public int MapSizeX => 1024;
        public int MapSizeY => 256;
        public int MapSizeZ => 1024;
        public int ChunkSize => GameWorld.ChunkSize;
        public IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ) => api.WorldImpl.GetChunk(chunkX, chunkY, chunkZ);

        public ISaveGame SaveGame => api.Host.Save;
        public List<LandClaim> LandClaims => api.WorldImpl.WorldMap.All;
        public long ChunkIndex3D(int chunkX, int chunkY, int chunkZ) => ((long)chunkY * 1024 + chunkZ) * 1024 + chunkX;
        public long MapChunkIndex2D(int chunkX, int chunkZ) => (long)chunkZ * 1024 + chunkX;
    }
}

namespace Host
{
    /// <summary>Player groups: none in a single-player world.</summary>
    public class GroupManager : Vintagestory.API.Server.IGroupManager { }
}

namespace Host
{
    public partial class GameHost
    {
        /// <summary>The claims the server sends replace what the console player's client shows.</summary>
        void SendClaimsToClient(Vintagestory.API.Server.IServerPlayer player, List<LandClaim> claims)
        {
            if (player != Server.Player) return;
            var shown = claims.ToList();
            Client.WorldImpl.WorldMap.All.Clear();
            Client.WorldImpl.WorldMap.All.AddRange(shown);
        }
    }
}
