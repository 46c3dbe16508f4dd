// Stand-in for the engine's client particles: a linked list of live particles.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public abstract class ParticleBase
    {
        public ParticleBase Next;
        public ParticleBase Prev;
        public Vec3d Position = new Vec3d();
    }

    public abstract class EntityParticle : ParticleBase
    {
        public bool Alive = true;
    }
}
