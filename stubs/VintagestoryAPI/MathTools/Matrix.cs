// Stand-in for the engine's colour and matrix helpers and the 2D integer vector (Vec4f is in Vectors.cs).
using System;

namespace Vintagestory.API.MathTools
{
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
