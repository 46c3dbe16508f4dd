// Stand-in for the engine's NatFloat: a number drawn around an average, as written in JSON ({ "avg": 0.5, "var": 0.1 }).
using System;

namespace Vintagestory.API.MathTools
{
    public class NatFloat
    {
        static readonly Random rand = new Random(1);
        public float avg;
        public float var;

        public NatFloat() { }
        public NatFloat(float averagevalue, float variance) { avg = averagevalue; var = variance; }

        public static NatFloat createUniform(float averagevalue, float variance) => new NatFloat(averagevalue, variance);

        /// <summary>Uniform between avg - var and avg + var.</summary>
        public float nextFloat(float multiplier = 1, Random rand = null)
            => (avg + var * (2 * (float)(rand ?? NatFloat.rand).NextDouble() - 1)) * multiplier;
    }
}
