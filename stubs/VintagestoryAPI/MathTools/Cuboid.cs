// Stand-in for the engine's boxes and small math helpers: cuboids that rotate and clamp, whole-block cuboids, sizes.
using System;

namespace Vintagestory.API.MathTools
{
    public class Cuboidf
    {
        public float X1, Y1, Z1, X2, Y2, Z2;

        public Cuboidf() { }
        public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }

        public static Cuboidf Default() => new Cuboidf(0, 0, 0, 1, 1, 1);
        public Cuboidf Clone() => (Cuboidf)MemberwiseClone();

        /// <summary>The box around the eight corners rotated by the given degrees (X, then Y, then Z) about the origin.</summary>
        public Cuboidf RotatedCopy(float degX, float degY, float degZ, Vec3d origin)
        {
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            for (int i = 0; i < 8; i++)
            {
                double x = ((i & 1) == 0 ? X1 : X2) - origin.X, y = ((i & 2) == 0 ? Y1 : Y2) - origin.Y, z = ((i & 4) == 0 ? Z1 : Z2) - origin.Z;
                Rotate(ref y, ref z, degX);
                Rotate(ref z, ref x, degY);
                Rotate(ref x, ref y, degZ);
                float fx = (float)(x + origin.X), fy = (float)(y + origin.Y), fz = (float)(z + origin.Z);
                minX = Math.Min(minX, fx); minY = Math.Min(minY, fy); minZ = Math.Min(minZ, fz);
                maxX = Math.Max(maxX, fx); maxY = Math.Max(maxY, fy); maxZ = Math.Max(maxZ, fz);
            }
            return new Cuboidf(minX, minY, minZ, maxX, maxY, maxZ);
        }

        static void Rotate(ref double a, ref double b, float deg)
        {
            if (deg == 0) return;
            double rad = deg * Math.PI / 180, cos = Math.Cos(rad), sin = Math.Sin(rad);
            double na = a * cos - b * sin, nb = a * sin + b * cos;
            a = na; b = nb;
        }

        public Cuboidf ClampTo(Vec3f min, Vec3f max)
        {
            X1 = Math.Clamp(X1, min.X, max.X); Y1 = Math.Clamp(Y1, min.Y, max.Y); Z1 = Math.Clamp(Z1, min.Z, max.Z);
            X2 = Math.Clamp(X2, min.X, max.X); Y2 = Math.Clamp(Y2, min.Y, max.Y); Z2 = Math.Clamp(Z2, min.Z, max.Z);
            return this;
        }

        public override string ToString() => $"{X1:0.###},{Y1:0.###},{Z1:0.###} -> {X2:0.###},{Y2:0.###},{Z2:0.###}";

        public Cuboidf Offset(float dx, float dy, float dz)
        {
            X1 += dx; Y1 += dy; Z1 += dz; X2 += dx; Y2 += dy; Z2 += dz;
            return this;
        }

        public float Width => X2 - X1;
        public float Height => Y2 - Y1;
        public float Length => Z2 - Z1;
        public float XSize => X2 - X1;
        public float YSize => Y2 - Y1;
        public float ZSize => Z2 - Z1;

        public float MaxY => System.Math.Max(Y1, Y2);
    }

    public class Size2i
    {
        public int Width, Height;
        public Size2i() { }
        public Size2i(int width, int height) { Width = width; Height = height; }
    }
}

namespace Vintagestory.API.MathTools
{
    /// <summary>A box of whole blocks; both corners are inside it.</summary>
    public class Cuboidi
    {
        public int X1, Y1, Z1, X2, Y2, Z2;

        public Cuboidi() { }
        public Cuboidi(int x1, int y1, int z1, int x2, int y2, int z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
        public Cuboidi(BlockPos start, BlockPos end) : this(start.X, start.Y, start.Z, end.X, end.Y, end.Z) { }

        public int MinX => System.Math.Min(X1, X2);
        public int MinY => System.Math.Min(Y1, Y2);
        public int MinZ => System.Math.Min(Z1, Z2);
        public int MaxX => System.Math.Max(X1, X2);
        public int MaxY => System.Math.Max(Y1, Y2);
        public int MaxZ => System.Math.Max(Z1, Z2);
        public int SizeX => MaxX - MinX + 1;
        public int SizeY => MaxY - MinY + 1;
        public int SizeZ => MaxZ - MinZ + 1;
        public BlockPos Start => new BlockPos(MinX, MinY, MinZ);
        public BlockPos End => new BlockPos(MaxX, MaxY, MaxZ);

        public bool Contains(BlockPos pos) => pos.X >= MinX && pos.X <= MaxX && pos.Y >= MinY && pos.Y <= MaxY && pos.Z >= MinZ && pos.Z <= MaxZ;
        public bool Contains(Cuboidi other) => other.MinX >= MinX && other.MaxX <= MaxX && other.MinY >= MinY && other.MaxY <= MaxY && other.MinZ >= MinZ && other.MaxZ <= MaxZ;
        public bool Intersects(Cuboidi o) => o.MinX <= MaxX && o.MaxX >= MinX && o.MinY <= MaxY && o.MaxY >= MinY && o.MinZ <= MaxZ && o.MaxZ >= MinZ;

        public Cuboidi GrowBy(int dx, int dy, int dz)
        {
            int minX = MinX, minY = MinY, minZ = MinZ, maxX = MaxX, maxY = MaxY, maxZ = MaxZ;
            X1 = minX - dx; Y1 = minY - dy; Z1 = minZ - dz;
            X2 = maxX + dx; Y2 = maxY + dy; Z2 = maxZ + dz;
            return this;
        }

        public Cuboidi Clone() => new Cuboidi(X1, Y1, Z1, X2, Y2, Z2);
        public override bool Equals(object obj) => obj is Cuboidi c && c.MinX == MinX && c.MinY == MinY && c.MinZ == MinZ && c.MaxX == MaxX && c.MaxY == MaxY && c.MaxZ == MaxZ;
        public override int GetHashCode() => System.HashCode.Combine(MinX, MinY, MinZ, MaxX, MaxY, MaxZ);
        public override string ToString() => $"{MinX}, {MinY}, {MinZ} -> {MaxX}, {MaxY}, {MaxZ}";
    }
}
