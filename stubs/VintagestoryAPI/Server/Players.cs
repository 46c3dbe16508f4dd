// Stand-in for the engine's server-side player data: roles with their land claim limits, per-player extras,
// the player data manager, the server and the group manager.
namespace Vintagestory.API.Server
{
    public interface IPlayerRole
    {
        string Code { get; }
        int LandClaimMaxAreas { get; set; }
        int LandClaimAllowance { get; set; }
    }

    public class ServerPlayerData
    {
        public string PlayerUID;
        public string LastKnownPlayername;
        public int ExtraLandClaimAreas;
        public int ExtraLandClaimAllowance;
    }

    public interface IPlayerDataManager
    {
        ServerPlayerData GetPlayerDataByUid(string playerUid);
    }

    public interface IServerAPI
    {
        IServerPlayer[] Players { get; }
        IServerConfig Config { get; }
    }

    public interface IGroupManager { }
}
