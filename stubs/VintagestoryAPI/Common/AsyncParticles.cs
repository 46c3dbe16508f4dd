// Stand-in for the engine's advanced particles and the client's async particle manager: spawns are only recorded.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class AdvancedParticleProperties : IParticlePropertiesProvider
    {
        public Vec3d basePos = new Vec3d();
        public NatFloat Quantity_ = NatFloat.One;
        public float WindAffectednesAtPos;
        public float WindAffectednes;
        public EnumParticleModel ParticleModel { get; set; } = EnumParticleModel.Quad;
        public float Quantity => Quantity_.avg;
        public Vec3d Pos => basePos;
    }

    public interface IAsyncParticleManager
    {
        int Spawn(IParticlePropertiesProvider particleProperties);
        int ParticlesAlive(EnumParticleModel model);
        IBlockAccessor BlockAccess { get; }
    }
}
