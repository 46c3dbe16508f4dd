// Stand-in for the engine's position-seeded random numbers.
using System;

namespace Vintagestory.API.MathTools
{
    /// <summary>A linear congruential generator: the same seed and position give the same numbers.</summary>
    public class LCGRandom
    {
        public long worldSeed;
        public long mapGenSeed;
        public long currentSeed;

        public LCGRandom() { }
        public LCGRandom(long worldSeed) { SetWorldSeed(worldSeed); }

        public void SetWorldSeed(long worldSeed)
        {
            this.worldSeed = worldSeed;
            mapGenSeed = worldSeed * 6364136223846793005L + 1442695040888963407L;
            currentSeed = mapGenSeed;
        }

        public void InitPositionSeed(int xPos, int zPos)
        {
            long seed = mapGenSeed;
            seed = seed * 6364136223846793005L + 1442695040888963407L + xPos;
            seed = seed * 6364136223846793005L + 1442695040888963407L + zPos;
            currentSeed = seed;
        }

        public void InitPositionSeed(int xPos, int yPos, int zPos)
        {
            InitPositionSeed(xPos, zPos);
            currentSeed = currentSeed * 6364136223846793005L + 1442695040888963407L + yPos;
        }

        public int NextInt(int max)
        {
            currentSeed = currentSeed * 6364136223846793005L + 1442695040888963407L;
            int r = (int)((ulong)currentSeed >> 33) % Math.Max(1, max);
            return r < 0 ? r + max : r;
        }

        public int NextInt() => NextInt(int.MaxValue);

        public double NextDouble()
        {
            currentSeed = currentSeed * 6364136223846793005L + 1442695040888963407L;
            return ((ulong)currentSeed >> 11) * (1.0 / (1UL << 53));
        }

        public float NextFloat() => (float)NextDouble();
    }
}
