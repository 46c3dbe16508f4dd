// Stand-in for the engine's client-side head controller of a player: the head controller plus the torso and feet.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace Vintagestory.Client
{
    public class PlayerHeadController : EntityHeadController
    {
        protected ElementPose upperTorsoPose = new ElementPose();
        protected ElementPose lowerTorsoPose = new ElementPose();
        protected ElementPose upperFootRPose = new ElementPose();
        protected ElementPose upperFootLPose = new ElementPose();

        public PlayerHeadController(EntityPlayer entity) : base(entity) { }

        /// <summary>Head and neck as for any entity; the torso and feet stay straight.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnFrame(float dt)
        {
            base.OnFrame(dt);
            upperTorsoPose.degOffY = upperTorsoPose.degOffZ = lowerTorsoPose.degOffZ = 0;
            upperFootRPose.degOffZ = upperFootLPose.degOffZ = 0;
        }

        public override string ToString() => $"head {headPose}, neck {neckPose}, upper torso {upperTorsoPose}, lower torso {lowerTorsoPose}";
    }
}
