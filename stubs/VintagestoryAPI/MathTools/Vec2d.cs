// Stand-in for the engine's 2D vector and colour helpers.
namespace Vintagestory.API.MathTools
{
    public class Vec2d
    {
        public double X, Y;
        public Vec2d() { }
        public Vec2d(double x, double y) { X = x; Y = y; }
        public override string ToString() => X + ", " + Y;
    }

    public static class ColorUtil
    {
        /// <summary>Packs the channels into one int, alpha highest.</summary>
        public static int ToRgba(int a, int r, int g, int b) => (a << 24) | (r << 16) | (g << 8) | b;
    }
}
