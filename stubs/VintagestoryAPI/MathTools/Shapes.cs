// Stand-in for the engine's float boxes and its position-seeded random numbers.
using System;

namespace Vintagestory.API.MathTools
{
    public class Cuboidf
    {
        public float X1, Y1, Z1, X2, Y2, Z2;

        public Cuboidf() { }
        public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }

        public float XSize => X2 - X1;
        public float YSize => Y2 - Y1;
        public float ZSize => Z2 - Z1;
        public Cuboidf Clone() => new Cuboidf(X1, Y1, Z1, X2, Y2, Z2);
    }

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
