// Stand-in for the engine's NatFloat: a number drawn around an average, as written in JSON ({ "avg": 0.5, "var": 0.1 }).
using System;

namespace Vintagestory.API.MathTools
{
    public enum EnumDistribution { UNIFORM, TRIANGLE, GAUSSIAN, NARROWGAUSSIAN, INVERSEGAUSSIAN, NARROWINVERSEGAUSSIAN, INVEXP, STRONGINVEXP, STRONGERINVEXP, DIRAC }

    public class NatFloat
    {
        static readonly Random rand = new Random(1);
        public float avg;
        public float var;

        public NatFloat() { }
        public NatFloat(float averagevalue, float variance) { avg = averagevalue; var = variance; }
        public NatFloat(float averagevalue, float variance, EnumDistribution distribution) { avg = averagevalue; var = variance; dist = distribution; }
        /// <summary>
        /// Ignored by nextFloat in this stub, which always draws uniformly; the engine's NatFloat
        /// shapes its draw by this distribution.
        /// </summary>
        public EnumDistribution dist;
        public static NatFloat Zero => new NatFloat(0, 0, EnumDistribution.UNIFORM);
        public static NatFloat One => new NatFloat(1, 0, EnumDistribution.UNIFORM);
        public NatFloat Clone() => new NatFloat(avg, var, dist);

        public static NatFloat createUniform(float averagevalue, float variance) => new NatFloat(averagevalue, variance);

        /// <summary>Uniform between avg - var and avg + var.</summary>
        public float nextFloat(float multiplier = 1, Random rand = null)
            => (avg + var * (2 * (float)(rand ?? NatFloat.rand).NextDouble() - 1)) * multiplier;
    }
}
