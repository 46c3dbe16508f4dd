// Stand-in for the engine's boxes: float and int cuboids given by their two corners.
namespace Vintagestory.API.MathTools
{
    public class Cuboidf
    {
        public float X1, Y1, Z1, X2, Y2, Z2;

        public Cuboidf() { }
        public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }

        public float Width => X2 - X1;
        public float Height => Y2 - Y1;
        public float Length => Z2 - Z1;
        public Cuboidf Clone() => new Cuboidf(X1, Y1, Z1, X2, Y2, Z2);
        public override string ToString() => $"({X1}, {Y1}, {Z1}) - ({X2}, {Y2}, {Z2})";
    }
}
