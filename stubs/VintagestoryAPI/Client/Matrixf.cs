// Stand-in for the engine's 4x4 float matrix (column-major), with the operations the mods chain.
using System;

namespace Vintagestory.API.Client
{
    public class Matrixf
    {
        public float[] Values = new float[16];

        public Matrixf() { Identity(); }

        public Matrixf Identity()
        {
            Values = new float[16];
            Values[0] = Values[5] = Values[10] = Values[15] = 1;
            return this;
        }

        public Matrixf Set(float[] values) { Values = (float[])values.Clone(); return this; }

        /// <summary>this = this * other.</summary>
        public Matrixf Mul(float[] other)
        {
            var r = new float[16];
            for (int col = 0; col < 4; col++)
                for (int row = 0; row < 4; row++)
                {
                    float sum = 0;
                    for (int k = 0; k < 4; k++) sum += Values[k * 4 + row] * other[col * 4 + k];
                    r[col * 4 + row] = sum;
                }
            // Values is replaced by a new array on each call, so an array read from Values before
            // the call keeps the old numbers, whereas the engine's Matrixf writes the product into
            // the array it already holds.
            Values = r;
            return this;
        }

        public Matrixf Translate(float x, float y, float z)
            => Mul(new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, y, z, 1 });

        public Matrixf Translate(double x, double y, double z) => Translate((float)x, (float)y, (float)z);

        public Matrixf Scale(float x, float y, float z)
            => Mul(new float[] { x, 0, 0, 0, 0, y, 0, 0, 0, 0, z, 0, 0, 0, 0, 1 });

        public Matrixf RotateY(float rad)
        {
            float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad);
            return Mul(new float[] { c, 0, -s, 0, 0, 1, 0, 0, s, 0, c, 0, 0, 0, 0, 1 });
        }
    }
}
