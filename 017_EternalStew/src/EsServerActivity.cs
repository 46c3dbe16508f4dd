/*
 * Reports whether a server has any player fully in the Playing state. A null api or a non-server
 * side counts as active.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace EternalStew;

internal static class EsServerActivity
{
    internal static bool HasActivePlayers(ICoreAPI api)
    {
        if (api == null || api.Side != EnumAppSide.Server) return true;
        // A server-side api that is not an ICoreServerAPI counts as having no players.
        if (api is not ICoreServerAPI server) return false;
        foreach (var player in server.World.AllOnlinePlayers)
        {
            if (player is IServerPlayer { ConnectionState: EnumClientState.Playing }) return true;
        }
        return false;
    }
}
