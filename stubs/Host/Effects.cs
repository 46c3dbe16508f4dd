// Stand-in for the engine's world effects and land claims: particles are recorded where they were spawned, claims let the player in.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Host
{
    public class OpenClaims : ILandClaimAPI
    {
        public bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag) => true;
    }

    public partial class GameHost
    {
        /// <summary>Where particles were spawned, in order.</summary>
        public readonly List<Vec3d> Particles = new();
    }
}
