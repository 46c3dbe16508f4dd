// Stand-in for the engine's math helpers.
using System;

namespace Vintagestory.API.MathTools
{
    public static class GameMath
    {
        public const float PI = (float)Math.PI;
        public const float RAD = PI / 180f;
        public const float DEG = 180f / PI;

        public static int Clamp(int val, int min, int max) => val < min ? min : val > max ? max : val;
        public static float Clamp(float val, float min, float max) => val < min ? min : val > max ? max : val;
        public static double Clamp(double val, double min, double max) => val < min ? min : val > max ? max : val;
        public static int Min(params int[] values) { int m = values[0]; foreach (var v in values) m = Math.Min(m, v); return m; }
        public static float Min(params float[] values) { float m = values[0]; foreach (var v in values) m = Math.Min(m, v); return m; }
        public static int Max(params int[] values) { int m = values[0]; foreach (var v in values) m = Math.Max(m, v); return m; }
        public static float Max(params float[] values) { float m = values[0]; foreach (var v in values) m = Math.Max(m, v); return m; }
        public static float Lerp(float v0, float v1, float t) => v0 + (v1 - v0) * t;
        public static double Lerp(double v0, double v1, double t) => v0 + (v1 - v0) * t;
        public static float Mix(float v0, float v1, float t) => v0 + (v1 - v0) * t;
        public const float DEG2RAD = PI / 180f;
    }
}
