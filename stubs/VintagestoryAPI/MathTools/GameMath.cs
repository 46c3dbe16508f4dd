// Stand-in for the engine's math helpers.
using System;

namespace Vintagestory.API.MathTools
{
    public static class GameMath
    {
        public const float RAD2DEG = (float)(180 / Math.PI);
        public const float DEG2RAD = (float)(Math.PI / 180);

        public static float Clamp(float val, float min, float max) => val < min ? min : val > max ? max : val;
        public static double Clamp(double val, double min, double max) => val < min ? min : val > max ? max : val;
        public static int Clamp(int val, int min, int max) => val < min ? min : val > max ? max : val;
        public static float Lerp(float v0, float v1, float t) => v0 + (v1 - v0) * t;
        public static double Lerp(double v0, double v1, double t) => v0 + (v1 - v0) * t;
    }
}
