// Stand-in for the engine's axis-aligned boxes of doubles (Cuboidf is in Cuboid.cs, Vec2d in Vectors.cs).
using System;

namespace Vintagestory.API.MathTools
{
    public class Cuboidd
    {
        public double X1, Y1, Z1, X2, Y2, Z2;
        public Cuboidd() { }
        public Cuboidd(double x1, double y1, double z1, double x2, double y2, double z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
        public Cuboidd Clone() => (Cuboidd)MemberwiseClone();

        /// <summary>Overlap with some volume; with touching, shared faces count too.</summary>
        public bool Intersects(Cuboidd other, bool orTouches = false) => orTouches
            ? X1 <= other.X2 && other.X1 <= X2 && Y1 <= other.Y2 && other.Y1 <= Y2 && Z1 <= other.Z2 && other.Z1 <= Z2
            : X1 < other.X2 && other.X1 < X2 && Y1 < other.Y2 && other.Y1 < Y2 && Z1 < other.Z2 && other.Z1 < Z2;
        public override string ToString() => $"{X1}, {Y1}, {Z1} -> {X2}, {Y2}, {Z2}";
    }
}
