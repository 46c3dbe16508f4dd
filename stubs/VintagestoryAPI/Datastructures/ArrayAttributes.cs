// Stand-in for the engine's array attributes stored in attribute trees.
namespace Vintagestory.API.Datastructures
{
    public class StringArrayAttribute : ScalarAttribute<string[]>
    {
        public StringArrayAttribute() { }
        public StringArrayAttribute(string[] value) : base(value) { }
        public override IAttribute Clone() => new StringArrayAttribute((string[])value?.Clone());
        public override string ToString() => value == null ? "" : "[" + string.Join(", ", value) + "]";
    }

    public class FloatArrayAttribute : ScalarAttribute<float[]>
    {
        public FloatArrayAttribute() { }
        public FloatArrayAttribute(float[] value) : base(value) { }
        public override IAttribute Clone() => new FloatArrayAttribute((float[])value?.Clone());
        public override string ToString() => value == null ? "" : "[" + string.Join(", ", value) + "]";
    }
}
