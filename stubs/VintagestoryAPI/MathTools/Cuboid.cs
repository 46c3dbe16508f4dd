// Stand-in for the engine's boxes: float and int cuboids given by their two corners.
namespace Vintagestory.API.MathTools
{
    public class Cuboidf
    {
        public float X1, Y1, Z1, X2, Y2, Z2;

        public Cuboidf() { }
        public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }

        public float Width => X2 - X1;
        public float Height => Y2 - Y1;
        public float Length => Z2 - Z1;
        public float XSize => X2 - X1;
        public float YSize => Y2 - Y1;
        public float ZSize => Z2 - Z1;
        public Cuboidf Clone() => new Cuboidf(X1, Y1, Z1, X2, Y2, Z2);
        public override string ToString() => $"({X1}, {Y1}, {Z1}) - ({X2}, {Y2}, {Z2})";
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
