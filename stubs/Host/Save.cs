// Stand-in for the engine's save game and world manager: mod data kept in memory for the run.
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Host
{
    public class SaveGame : ISaveGame
    {
        public readonly Dictionary<string, byte[]> Data = new();

        public byte[] GetData(string name) => Data.GetValueOrDefault(name);
        public void StoreData(string name, byte[] value) => Data[name] = value;
    }

    public class WorldManager : IWorldManagerAPI
    {
        readonly ServerCoreApi api;

        public WorldManager(ServerCoreApi api) { this.api = api; }

        public ISaveGame SaveGame { get; } = new SaveGame();
        public List<LandClaim> LandClaims => api.WorldImpl.WorldMap.All;
    }
}
