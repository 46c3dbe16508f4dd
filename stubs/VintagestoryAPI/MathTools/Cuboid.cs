// Stand-in for the engine's boxes and small math helpers: cuboids that rotate and clamp, sizes.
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
