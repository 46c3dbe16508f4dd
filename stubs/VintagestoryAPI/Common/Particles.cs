// Stand-in for the engine's particle types: properties that a spawn hands to the world, which only records them.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumParticleModel { Quad, Cube }

    public enum EnumTransformFunction { IDENTICAL, LINEAR, INVERSELINEAR, QUADRATIC, INVERSEQUADRATIC, ROOT, INVERSEROOT, SINUS, CLAMPEDPOSITIVESINUS, COSINUS, SMOOTHSTEP }

    /// <summary>A value that changes over a particle's life.</summary>
    public class EvolvingNatFloat
    {
        public EnumTransformFunction Transform;
        public float Factor;

        public EvolvingNatFloat() { }
        public EvolvingNatFloat(EnumTransformFunction transform, float factor) { Transform = transform; Factor = factor; }
    }

    /// <summary>What a particle spawn is made of.</summary>
    public interface IParticlePropertiesProvider
    {
        float Quantity { get; }
        Vec3d Pos { get; }
        EnumParticleModel ParticleModel { get; }
    }

    public partial class SimpleParticleProperties : IParticlePropertiesProvider
    {
        public float MinQuantity, AddQuantity;
        public int Color;
        public Vec3d MinPos = new Vec3d(), AddPos = new Vec3d();
        public Vec3f MinVelocity, AddVelocity;
        public float LifeLength, GravityEffect, MinSize, MaxSize;
        public EnumParticleModel ParticleModel { get; set; }
        public EvolvingNatFloat SizeEvolve, OpacityEvolve;
        public bool ShouldDieInLiquid, ShouldSwimOnLiquid, WithTerrainCollision = true;
        public bool RandomVelocityChange;

        public SimpleParticleProperties() { }

        public SimpleParticleProperties(float minQuantity, float maxQuantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity,
            float lifeLength = 1, float gravityEffect = 1, float minSize = 1, float maxSize = 1, EnumParticleModel model = EnumParticleModel.Cube)
        {
            MinQuantity = minQuantity;
            AddQuantity = maxQuantity - minQuantity;
            Color = color;
            MinPos = minPos;
            AddPos = new Vec3d(maxPos.X - minPos.X, maxPos.Y - minPos.Y, maxPos.Z - minPos.Z);
            MinVelocity = minVelocity;
            AddVelocity = new Vec3f(maxVelocity.X - minVelocity.X, maxVelocity.Y - minVelocity.Y, maxVelocity.Z - minVelocity.Z);
            LifeLength = lifeLength;
            GravityEffect = gravityEffect;
            MinSize = minSize;
            MaxSize = maxSize;
            ParticleModel = model;
        }

        /// <summary>
        /// This is always the maximum, MinQuantity plus all of AddQuantity. The engine adds only a
        /// random fraction of AddQuantity, so its spawn count varies between the minimum and
        /// maximum.
        /// </summary>
        public float Quantity => MinQuantity + AddQuantity;
        /// <summary>
        /// This is always the corner MinPos. The engine offsets MinPos by a random fraction of
        /// AddPos, spreading particles over the box.
        /// </summary>
        public Vec3d Pos => MinPos;

        public SimpleParticleProperties Clone(IWorldAccessor worldForResolve)
        {
            var copy = (SimpleParticleProperties)MemberwiseClone();
            copy.MinPos = MinPos?.Clone();
            return copy;
        }
    }
}
