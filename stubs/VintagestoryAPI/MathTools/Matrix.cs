// Stand-in for the engine's colour and matrix helpers and the 2D integer vector (Vec4f is in Vectors.cs).
using System;

namespace Vintagestory.API.MathTools
{
    public static class ColorUtil
    {
        public static readonly Vec4f WhiteArgbVec = new Vec4f(1, 1, 1, 1);
        public const int WhiteArgb = unchecked((int)0xFFFFFFFF);

        public static int ToRgba(int a, int r, int g, int b) => (a << 24) | (b << 16) | (g << 8) | r;

        /// <summary>The four channels packed into one int, red in the lowest byte.</summary>
        public static int ColorFromRgba(int r, int g, int b, int a) => r | g << 8 | b << 16 | a << 24;
    }

    public class Vec2i : IEquatable<Vec2i>
    {
        public int X, Y;
        public Vec2i() { }
        public Vec2i(int x, int y) { X = x; Y = y; }
        public bool Equals(Vec2i other) => other != null && X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is Vec2i v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => X + ", " + Y;
    }

    /// <summary>4x4 matrices as 16 doubles in column-major order.</summary>
    public static class MatrixToolsd
    {
        public static double[] Multiply(double[] a, double[] b)
        {
            var r = new double[16];
            for (int col = 0; col < 4; col++)
                for (int row = 0; row < 4; row++)
                    for (int k = 0; k < 4; k++) r[col * 4 + row] += a[k * 4 + row] * b[col * 4 + k];
            return r;
        }

        /// <summary>Screen position of a point: X and Y in pixels from the bottom left; Z below 0 when the point is behind the camera.</summary>
        public static Vec3d Project(Vec3d pos, double[] projection, double[] view, int width, int height)
        {
            var m = Multiply(projection, view);
            double x = m[0] * pos.X + m[4] * pos.Y + m[8] * pos.Z + m[12];
            double y = m[1] * pos.X + m[5] * pos.Y + m[9] * pos.Z + m[13];
            double z = m[2] * pos.X + m[6] * pos.Y + m[10] * pos.Z + m[14];
            double w = m[3] * pos.X + m[7] * pos.Y + m[11] * pos.Z + m[15];
            if (w <= 0) return new Vec3d(0, 0, -1);
            return new Vec3d((x / w + 1) / 2 * width, (y / w + 1) / 2 * height, (z / w + 1) / 2);
        }
    }
}
