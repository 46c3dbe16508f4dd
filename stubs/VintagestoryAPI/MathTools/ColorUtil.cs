// Stand-in for the engine's colour helpers.
namespace Vintagestory.API.MathTools
{
    public static class ColorUtil
    {
        public const int WhiteArgb = unchecked((int)0xFFFFFFFF);
        public static readonly Vec4f WhiteArgbVec = new Vec4f(1, 1, 1, 1);

        /// <summary>Packs red, green, blue and alpha (each 0..255) into one int, red in the lowest byte.</summary>
        public static int ToRgba(int a, int r, int g, int b) => (a << 24) | (b << 16) | (g << 8) | r;

        /// <summary>The four channels packed into one int, red in the lowest byte.</summary>
        public static int ColorFromRgba(int r, int g, int b, int a) => r | g << 8 | b << 16 | a << 24;
    }
}
