// Stand-in for the engine's small value types: 2D integer vectors, sizes and randomised floats.
using System;

namespace Vintagestory.API.MathTools
{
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

    public class Size2i
    {
        public int Width, Height;
        public Size2i() { }
        public Size2i(int width, int height) { Width = width; Height = height; }
    }

    public enum EnumDistribution { UNIFORM, TRIANGLE, GAUSSIAN, NARROWGAUSSIAN, INVERSEGAUSSIAN, NARROWINVERSEGAUSSIAN, INVEXP, STRONGINVEXP, STRONGERINVEXP, DIRAC }

    /// <summary>A float around an average, spread by var; the stand-in's nextFloat gives the average.</summary>
    public class NatFloat
    {
        public float avg, var;
        public EnumDistribution dist;

        public static NatFloat Zero => new NatFloat(0, 0, EnumDistribution.UNIFORM);
        public static NatFloat One => new NatFloat(1, 0, EnumDistribution.UNIFORM);

        public NatFloat(float averagevalue, float variance, EnumDistribution distribution)
        {
            avg = averagevalue; var = variance; dist = distribution;
        }

        public static NatFloat createUniform(float averagevalue, float variance) => new NatFloat(averagevalue, variance, EnumDistribution.UNIFORM);
        public float nextFloat() => avg;
        public NatFloat Clone() => new NatFloat(avg, var, dist);
    }
}
