// Stand-in for the engine's math helpers: integer sizes (GameMath is in GameMath.cs, ColorUtil in Matrix.cs).
namespace Vintagestory.API.MathTools
{
    public class Size2i
    {
        public int Width, Height;
        public Size2i() { }
        public Size2i(int width, int height) { Width = width; Height = height; }
    }
}
