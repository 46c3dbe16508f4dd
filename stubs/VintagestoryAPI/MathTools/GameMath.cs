// Stand-in for the engine's math helpers and the small value vector.
using System;

namespace Vintagestory.API.MathTools
{
    public static class GameMath
    {
        public const float PI = (float)Math.PI;
        public const float RAD = PI / 180f;
        public const float DEG = 180f / PI;
        public const float RAD2DEG = 180f / (float)System.Math.PI;
        public const float DEG2RAD = (float)System.Math.PI / 180f;

        public static int Clamp(int val, int min, int max) => val < min ? min : val > max ? max : val;
        public static float Clamp(float val, float min, float max) => val < min ? min : val > max ? max : val;
        public static double Clamp(double val, double min, double max) => val < min ? min : val > max ? max : val;
        public static float Lerp(float v0, float v1, float t) => v0 + (v1 - v0) * t;
        public static double Lerp(double v0, double v1, double t) => v0 + (v1 - v0) * t;
        public static int Min(params int[] values) { int m = values[0]; foreach (var v in values) m = Math.Min(m, v); return m; }
        public static float Min(params float[] values) { float m = values[0]; foreach (var v in values) m = Math.Min(m, v); return m; }
        public static int Max(params int[] values) { int m = values[0]; foreach (var v in values) m = Math.Max(m, v); return m; }
        public static float Max(params float[] values) { float m = values[0]; foreach (var v in values) m = Math.Max(m, v); return m; }
        public static float Mix(float v0, float v1, float t) => v0 + (v1 - v0) * t;

        /// <summary>A hash of three ints brought into 0..mod-1.</summary>
        public static int MurmurHash3Mod(int x, int y, int z, int mod)
        {
            // This stub mixes the three ints in its own way, without MurmurHash3's rotations. For
            // the same inputs, its values need not match the game's MurmurHash3Mod.
            uint h = (uint)x * 0xcc9e2d51 ^ (uint)y * 0x1b873593 ^ (uint)z * 0xe6546b64;
            h ^= h >> 16; h *= 0x85ebca6b; h ^= h >> 13; h *= 0xc2b2ae35; h ^= h >> 16;
            return (int)(h % (uint)mod);
        }
    }

    public struct FastVec3f
    {
        public float X, Y, Z;
        public FastVec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public override string ToString() => X + ", " + Y + ", " + Z;
    }
}
