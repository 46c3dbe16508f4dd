// Stand-in for the base game's room registry: an enclosed air space found by flood fill around a position.
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class Room
    {
        public int ExitCount;
        public int SkylightCount;
        public int NonSkylightCount;
        public int CoolingWallCount;
        public int NonCoolingWallCount;
        public bool IsSmallRoom;
        public int Volume;
    }

    public class RoomRegistry : ModSystem
    {
        /// <summary>Rooms reach at most this many blocks from the position in each direction.</summary>
        public const int MaxReach = 7;
        /// <summary>An enclosed space of at most this many air blocks is a small room (a cellar).</summary>
        public const int SmallRoomVolume = 50;
        ICoreAPI api;

        public override void Start(ICoreAPI api) { this.api = api; }

        static bool IsWall(Block block) => block.BlockId != 0 && System.Array.TrueForAll(block.SideSolid, s => s);

        /// <summary>Fills the air around the position: reaching the edge of the search box is an exit;
        /// a glass block above the air is a skylight, any other wall above is not.</summary>
        public Room GetRoomForPosition(BlockPos pos)
        {
            var room = new Room();
            var ba = api.World.BlockAccessor;
            if (IsWall(ba.GetBlock(pos))) return room;
            var seen = new HashSet<BlockPos> { pos.Copy() };
            var queue = new Queue<BlockPos>(seen);
            while (queue.Count > 0)
            {
                var p = queue.Dequeue();
                room.Volume++;
                foreach (var face in BlockFacing.ALLFACES)
                {
                    var n = p.AddCopy(face);
                    var block = ba.GetBlock(n);
                    if (IsWall(block))
                    {
                        if (face == BlockFacing.UP)
                        {
                            if (block.Code.Path.StartsWith("glass")) room.SkylightCount++;
                            else room.NonSkylightCount++;
                        }
                        continue;
                    }
                    if (System.Math.Abs(n.X - pos.X) > MaxReach || System.Math.Abs(n.Y - pos.Y) > MaxReach || System.Math.Abs(n.Z - pos.Z) > MaxReach)
                    {
                        room.ExitCount++;
                        continue;
                    }
                    if (seen.Add(n)) queue.Enqueue(n);
                }
            }
            room.IsSmallRoom = room.ExitCount == 0 && room.Volume <= SmallRoomVolume;
            return room;
        }
    }
}
