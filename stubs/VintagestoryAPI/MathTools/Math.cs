// Stand-in for the engine's math helpers: clamping, packed colours and integer sizes.
namespace Vintagestory.API.MathTools
{
    public static class GameMath
    {
        public static int Clamp(int val, int min, int max) => val < min ? min : val > max ? max : val;
        public static float Clamp(float val, float min, float max) => val < min ? min : val > max ? max : val;
        public static double Clamp(double val, double min, double max) => val < min ? min : val > max ? max : val;
    }

    public static class ColorUtil
    {
        /// <summary>Packs the four channels into one int, alpha in the top byte.</summary>
        public static int ToRgba(int a, int r, int g, int b) => (a << 24) | (r << 16) | (g << 8) | b;
    }

    public class Size2i
    {
        public int Width, Height;
        public Size2i() { }
        public Size2i(int width, int height) { Width = width; Height = height; }
    }
}
