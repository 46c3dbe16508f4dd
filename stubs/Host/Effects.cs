// Stand-in for the engine's sound and particle output and land claims: nothing is played or drawn, each call is
// recorded (particles also where they were spawned); claims let the player in.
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
        /// <summary>Every sound and particle call so far, as "side kind what at where".</summary>
        public readonly List<string> Effects = new();

        public void RecordEffect(string side, string kind, string what) => Effects.Add(side + " " + kind + " " + what);

        /// <summary>The world's settings tree, shared by both sides as the game syncs it to the client.</summary>
        public readonly Vintagestory.API.Datastructures.TreeAttribute WorldConfig = new();

        /// <summary>Where particles were spawned, in order.</summary>
        public readonly List<Vec3d> Particles = new();
    }
}
