// Stand-in for the engine's server-side player delegate and server chunk events.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Server
{
    public delegate void PlayerDelegate(IServerPlayer byPlayer);

    public delegate void ChunkColumnLoadedDelegate(Vec2i chunkCoord, IWorldChunk[] chunks);

    public delegate void ChunkColumnUnloadDelegate(Vec3i chunkCoord);

    public delegate void ChunkDirtyDelegate(Vec3i chunkCoord, IWorldChunk chunk, Vintagestory.API.Client.EnumChunkDirtyReason reason);

    public enum EnumClientState { Offline, Connecting, Connected, Playing, Queued }
}
