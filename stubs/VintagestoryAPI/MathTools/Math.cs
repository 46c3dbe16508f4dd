// Stand-in for the engine's math helpers: packed colours and integer sizes (GameMath is in GameMath.cs).
namespace Vintagestory.API.MathTools
{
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
