// Stand-in for the engine's server player events: their handlers get the server player.
namespace Vintagestory.API.Server
{
    public delegate void PlayerDelegate(IServerPlayer byPlayer);
}
