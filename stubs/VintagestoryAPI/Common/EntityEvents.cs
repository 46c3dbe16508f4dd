// Stand-in for the engine's entity and block change events on the client.
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public delegate void EntityDelegate(Entity entity);

    public delegate void EntityDespawnDelegate(Entity entity, EntityDespawnData reason);

    public delegate void BlockChangedDelegate(BlockPos pos, Block oldBlock);
}

namespace Vintagestory.API.Client
{
    public interface IAmbientManager
    {
        float BlendedFlatFogDensity { get; }
        float BlendedFlatFogYPosForShader { get; }
    }
}
