// Stand-in for the engine's math helpers and the small value vector.
namespace Vintagestory.API.MathTools
{
    public static class GameMath
    {
        public const float RAD2DEG = 180f / (float)System.Math.PI;
        public const float DEG2RAD = (float)System.Math.PI / 180f;

        public static int Clamp(int val, int min, int max) => val < min ? min : val > max ? max : val;
        public static float Clamp(float val, float min, float max) => val < min ? min : val > max ? max : val;
        public static double Clamp(double val, double min, double max) => val < min ? min : val > max ? max : val;
    }

    public struct FastVec3f
    {
        public float X, Y, Z;
        public FastVec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public override string ToString() => X + ", " + Y + ", " + Z;
    }
}
