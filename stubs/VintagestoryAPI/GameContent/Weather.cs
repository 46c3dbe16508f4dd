// Stand-in for the base game's server weather system: only its lightning impact event, which the host raises.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public delegate void LightningImpactDelegate(ref Vec3d impactPos, ref EnumHandling handling);

    public class WeatherSystemServer : ModSystem
    {
        public event LightningImpactDelegate OnLightningImpactEnd;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        /// <summary>A lightning strike has hit the ground at the position: the listeners run in turn.</summary>
        public void RaiseLightningImpact(Vec3d impactPos)
        {
            var handling = EnumHandling.PassThrough;
            foreach (LightningImpactDelegate handler in OnLightningImpactEnd?.GetInvocationList() ?? new System.Delegate[0])
            {
                handler(ref impactPos, ref handling);
                if (handling == EnumHandling.PreventSubsequent) break;
            }
        }
    }
}
