// Stand-in for the engine's 2D vector.
namespace Vintagestory.API.MathTools
{
    public class Vec2d
    {
        public double X, Y;
        public Vec2d() { }
        public Vec2d(double x, double y) { X = x; Y = y; }
        public override string ToString() => X + ", " + Y;
    }
}
