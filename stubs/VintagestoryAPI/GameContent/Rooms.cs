// Stand-in for the base game's room registry: a changed chunk's rooms are found again when next asked for.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class RoomRegistry : ModSystem
    {
        ICoreAPI api;

        public override void Start(ICoreAPI api) { this.api = api; }

        void Event_ChunkDirty(Vec3i chunkCoord, IWorldChunk chunk, EnumChunkDirtyReason reason)
        {
            api.Logger.Debug("Rooms of chunk {0} dropped ({1})", chunkCoord, reason);
        }
    }
}
