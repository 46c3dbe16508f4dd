// Stand-in for the engine's particle properties: spawning them only records the call.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public interface IParticlePropertiesProvider
    {
        Vec3d Pos { get; }
        float Quantity { get; }
    }

    public partial class SimpleParticleProperties : IParticlePropertiesProvider
    {
        public float MinQuantity, AddQuantity;
        public int Color;
        public Vec3d MinPos, AddPos;
        public Vec3f MinVelocity, AddVelocity;
        public float LifeLength, GravityEffect, MinSize, MaxSize;
        public bool WithTerrainCollision = true;
        public bool RandomVelocityChange;

        public SimpleParticleProperties() { }

        public SimpleParticleProperties(float minQuantity, float maxQuantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity, float lifeLength = 1, float gravityEffect = 1, float minSize = 1, float maxSize = 1)
        {
            MinQuantity = minQuantity; AddQuantity = maxQuantity - minQuantity; Color = color;
            MinPos = minPos; AddPos = maxPos; MinVelocity = minVelocity; AddVelocity = maxVelocity;
            LifeLength = lifeLength; GravityEffect = gravityEffect; MinSize = minSize; MaxSize = maxSize;
        }

        public Vec3d Pos => MinPos;
        public float Quantity => MinQuantity + AddQuantity / 2;
    }
}
