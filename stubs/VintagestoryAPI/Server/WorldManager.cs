// Stand-in for the engine's server world manager: the save game's mod data and the land claims.
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public interface ISaveGame
    {
        byte[] GetData(string name);
        void StoreData(string name, byte[] value);
    }

    public interface IWorldManagerAPI
    {
        ISaveGame SaveGame { get; }
        List<LandClaim> LandClaims { get; }
    }
}
