// Stand-in for the engine's small vector types beyond positions: 2D and 4-component vectors.
using System;

namespace Vintagestory.API.MathTools
{
    public class Vec2f
    {
        public float X, Y;
        public Vec2f() { }
        public Vec2f(float x, float y) { X = x; Y = y; }
        public override string ToString() => X + ", " + Y;
    }

    public class Vec2d
    {
        public double X, Y;
        public Vec2d() { }
        public Vec2d(double x, double y) { X = x; Y = y; }
        public static Vec2d operator *(Vec2d v, double f) => new Vec2d(v.X * f, v.Y * f);
        public override string ToString() => X + ", " + Y;
    }

    public class Vec4f
    {
        public float X, Y, Z, W;
        public Vec4f() { }
        public Vec4f(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public override string ToString() => X + ", " + Y + ", " + Z + ", " + W;
    }
}
