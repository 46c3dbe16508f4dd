// Stand-in for the engine's positions and vectors: plain values that compute and compare by value.
using System;

namespace Vintagestory.API.MathTools
{
    public partial class BlockPos : IEquatable<BlockPos>
    {
        public int X, Y, Z;
        public int dimension;

        public BlockPos() { }
        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
        public BlockPos(int x, int y, int z, int dim) { X = x; Y = y; Z = z; dimension = dim; }

        public BlockPos Copy() => new BlockPos(X, Y, Z, dimension);
        public BlockPos Set(int x, int y, int z) { X = x; Y = y; Z = z; return this; }
        public BlockPos Add(int dx, int dy, int dz) { X += dx; Y += dy; Z += dz; return this; }
        public BlockPos AddCopy(int dx, int dy, int dz) => new BlockPos(X + dx, Y + dy, Z + dz, dimension);
        public BlockPos AddCopy(BlockFacing facing) => AddCopy(facing.Normali.X, facing.Normali.Y, facing.Normali.Z);
        public BlockPos UpCopy(int dy = 1) => AddCopy(0, dy, 0);
        public BlockPos DownCopy(int dy = 1) => AddCopy(0, -dy, 0);
        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);

        public bool Equals(BlockPos other) => other != null && X == other.X && Y == other.Y && Z == other.Z && dimension == other.dimension;
        public override bool Equals(object obj) => obj is BlockPos p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
        public override string ToString() => X + ", " + Y + ", " + Z;

        public BlockPos(int dim) { dimension = dim; }
        public Vec3f ToVec3f() => new Vec3f(X, Y, Z);

        public BlockPos AddCopy(Vec3i vec) => AddCopy(vec.X, vec.Y, vec.Z);

        /// <summary>Moves this position down, in place.</summary>
        public BlockPos Down(int dy = 1) { Y -= dy; return this; }
        public BlockPos Up(int dy = 1) { Y += dy; return this; }
        public BlockPos(Vec3i vec, int dim) : this(vec.X, vec.Y, vec.Z, dim) { }
        public BlockPos NorthCopy(int length = 1) => AddCopy(0, 0, -length);
        public BlockPos EastCopy(int length = 1) => AddCopy(length, 0, 0);
        public BlockPos SouthCopy(int length = 1) => AddCopy(0, 0, length);
        public BlockPos WestCopy(int length = 1) => AddCopy(-length, 0, 0);
        /// <summary>Y with the dimension folded in: each dimension is 32768 blocks above the last.</summary>
        public int InternalY => Y + dimension * 32768;
    }

    public class Vec3i : IEquatable<Vec3i>
    {
        public int X, Y, Z;
        public Vec3i() { }
        public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }
        public bool Equals(Vec3i other) => other != null && X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Vec3i v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => X + ", " + Y + ", " + Z;

        public static Vec3i operator -(Vec3i a) => new Vec3i(-a.X, -a.Y, -a.Z);
    }

    public partial class Vec3d : IEquatable<Vec3d>
    {
        public double X, Y, Z;
        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vec3d Clone() => new Vec3d(X, Y, Z);
        public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
        public Vec3d Add(double dx, double dy, double dz) { X += dx; Y += dy; Z += dz; return this; }
        public Vec3d AddCopy(double dx, double dy, double dz) => new Vec3d(X + dx, Y + dy, Z + dz);
        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));
        public float DistanceTo(Vec3d o) => (float)Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y) + (Z - o.Z) * (Z - o.Z));
        public bool Equals(Vec3d other) => other != null && X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Vec3d v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => X + ", " + Y + ", " + Z;

        /// <summary>A new zero vector each time: callers change what they get.</summary>
        public static Vec3d Zero => new Vec3d();
        public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>Scales this vector to length 1 (a zero vector stays zero) and returns it.</summary>
        public Vec3d Normalize()
        {
            double length = Length();
            if (length > 0) { X /= length; Y /= length; Z /= length; }
            return this;
        }

        /// <summary>A copy turned about the Y axis: a negative angle turns it from +Z toward +X.</summary>
        public Vec3d RotatedCopy(float yaw)
        {
            double cos = Math.Cos(yaw), sin = Math.Sin(yaw);
            return new Vec3d(X * cos - Z * sin, Y, X * sin + Z * cos);
        }

        public static Vec3d operator +(Vec3d a, Vec3d b) => new Vec3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3d operator -(Vec3d a, Vec3d b) => new Vec3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3d operator *(Vec3d a, double f) => new Vec3d(a.X * f, a.Y * f, a.Z * f);
        public Vec3d Sub(Vec3d o) { X -= o.X; Y -= o.Y; Z -= o.Z; return this; }
        public double LengthSq() => X * X + Y * Y + Z * Z;
        public Vec3d Add(Vec3d other) => Add(other.X, other.Y, other.Z);
        public double SquareDistanceTo(Vec3d o) => (X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y) + (Z - o.Z) * (Z - o.Z);
        public Vec3d Set(Vec3d o) { X = o.X; Y = o.Y; Z = o.Z; return this; }
        public double SquareDistanceTo(double x, double y, double z) => (X - x) * (X - x) + (Y - y) * (Y - y) + (Z - z) * (Z - z);
        public Vec3f ToVec3f() => new Vec3f((float)X, (float)Y, (float)Z);
    }

    public class Vec3f : IEquatable<Vec3f>
    {
        public float X, Y, Z;
        public Vec3f() { }
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public bool Equals(Vec3f other) => other != null && X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Vec3f v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => X + ", " + Y + ", " + Z;

        public Vec3f Add(float dx, float dy, float dz) { X += dx; Y += dy; Z += dz; return this; }
        public Vec3f Set(float x, float y, float z) { X = x; Y = y; Z = z; return this; }
        public static Vec3f operator /(Vec3f v, float f) => new Vec3f(v.X / f, v.Y / f, v.Z / f);
        public Vec3f Clone() => new Vec3f(X, Y, Z);
        public double DistanceSq(double x, double y, double z) => (X - x) * (X - x) + (Y - y) * (Y - y) + (Z - z) * (Z - z);
    }

    /// <summary>The six faces of a block.</summary>
    public class BlockFacing
    {
        public static readonly BlockFacing NORTH = new BlockFacing("north", 0, new Vec3i(0, 0, -1));
        public static readonly BlockFacing EAST = new BlockFacing("east", 1, new Vec3i(1, 0, 0));
        public static readonly BlockFacing SOUTH = new BlockFacing("south", 2, new Vec3i(0, 0, 1));
        public static readonly BlockFacing WEST = new BlockFacing("west", 3, new Vec3i(-1, 0, 0));
        public static readonly BlockFacing UP = new BlockFacing("up", 4, new Vec3i(0, 1, 0));
        public static readonly BlockFacing DOWN = new BlockFacing("down", 5, new Vec3i(0, -1, 0));
        public static readonly BlockFacing[] ALLFACES = { NORTH, EAST, SOUTH, WEST, UP, DOWN };
        public static readonly BlockFacing[] HORIZONTALS = { NORTH, EAST, SOUTH, WEST };

        public string Code { get; }
        public int Index { get; }
        public Vec3i Normali { get; }
        public bool IsHorizontal => Index < 4;
        public BlockFacing Opposite => ALLFACES[Index < 4 ? (Index + 2) % 4 : 9 - Index];

        BlockFacing(string code, int index, Vec3i normal) { Code = code; Index = index; Normali = normal; }

        public static BlockFacing FromCode(string code) => Array.Find(ALLFACES, f => f.Code == code?.ToLowerInvariant());
        public override string ToString() => Code;

        public static BlockFacing FromFirstLetter(char firstLetter) => Array.Find(ALLFACES, f => f.Code[0] == char.ToLowerInvariant(firstLetter));

        /// <summary>The horizontal facing turned a quarter clockwise (north to east) or counter-clockwise (north to west), seen from above.</summary>
        public BlockFacing GetCW() => IsHorizontal ? HORIZONTALS[(Index + 1) % 4] : this;
        public BlockFacing GetCCW() => IsHorizontal ? HORIZONTALS[(Index + 3) % 4] : this;
        /// <summary>The horizontal face nearest to a yaw angle in radians.</summary>
        public static BlockFacing HorizontalFromAngle(float angle)
        {
            int index = (int)Math.Round(angle / (Math.PI / 2)) % 4;
            if (index < 0) index += 4;
            return new[] { EAST, NORTH, WEST, SOUTH }[index];
        }
    }
}
