// Stand-in for the engine's entity physics types: tick watchers, damage, despawn reasons, mounts and activities.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    /// <summary>Called after a physics tick with the time accumulated and the position before the tick.</summary>
    public delegate void PhysicsTickDelegate(float accum, Vec3d prevPos);

    [System.Flags]
    public enum EnumEntityActivity { None = 0, Idle = 1, Move = 2, Swim = 4, Fly = 8, FloorSitting = 16, Mounted = 32 }
}

namespace Vintagestory.API.Common
{

    /// <summary>Something an entity can sit on.</summary>
    public interface IMountableSeat { }

    /// <summary>Tells which block collision boxes a box placed in the world overlaps.</summary>
    public class CollisionTester
    {
        public virtual bool IsColliding(IBlockAccessor blockAccessor, Cuboidf entityBoxRel, Vec3d pos, bool alsoCheckTouch = true)
            => GetCollidingCollisionBox(blockAccessor, entityBoxRel, pos, alsoCheckTouch) != null;

        /// <summary>The first block collision box, in world coordinates, that the box at pos overlaps (or touches); null if none.</summary>
        public virtual Cuboidd GetCollidingCollisionBox(IBlockAccessor blockAccessor, Cuboidf entityBoxRel, Vec3d pos, bool alsoCheckTouch = true)
        {
            var box = new Cuboidd(pos.X + entityBoxRel.X1, pos.Y + entityBoxRel.Y1, pos.Z + entityBoxRel.Z1, pos.X + entityBoxRel.X2, pos.Y + entityBoxRel.Y2, pos.Z + entityBoxRel.Z2);
            for (int y = (int)System.Math.Floor(box.Y1) - 1; y <= (int)System.Math.Floor(box.Y2); y++)
                for (int x = (int)System.Math.Floor(box.X1) - 1; x <= (int)System.Math.Floor(box.X2); x++)
                    for (int z = (int)System.Math.Floor(box.Z1) - 1; z <= (int)System.Math.Floor(box.Z2); z++)
                    {
                        var pos2 = new BlockPos(x, y, z);
                        var boxes = blockAccessor.GetBlockId(pos2) == 0 ? null : blockAccessor.GetBlock(pos2).GetCollisionBoxes(blockAccessor, pos2);
                        foreach (var blockBox in boxes ?? new Cuboidf[0])
                        {
                            var abs = new Cuboidd(x + blockBox.X1, y + blockBox.Y1, z + blockBox.Z1, x + blockBox.X2, y + blockBox.Y2, z + blockBox.Z2);
                            if (abs.Intersects(box, alsoCheckTouch)) return abs;
                        }
                    }
            return null;
        }
    }
}
