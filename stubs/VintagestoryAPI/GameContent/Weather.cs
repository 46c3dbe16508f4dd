// Stand-in for the base game's weather systems (the server's lightning impact event, which the host raises; the client's climate,
// which the host fills), temporal stability (the host's `weather storm` verb sets the storm) and entity particle systems that
// the mods look up.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;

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

    public class WeatherSystemClient : ModSystem
    {
        public ClimateCondition clientClimateCond;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;
    }

    public class TemporalStormRunTimeData
    {
        public bool nowStormActive;
        public double stormDayNotify;
        public float stormGlitchStrength;
    }

    public class SystemTemporalStability : ModSystem
    {
        public TemporalStormRunTimeData StormData = new TemporalStormRunTimeData();
    }

    /// <summary>The client's live entity particles, newest first.</summary>
    public class EntityParticleSystem : ModSystem
    {
        public ParticleBase FirstAlive;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public void SpawnParticle(EntityParticle particle)
        {
            particle.Next = FirstAlive;
            if (FirstAlive != null) FirstAlive.Prev = particle;
            FirstAlive = particle;
        }
    }

    /// <summary>An ambient insect, as the entity particle system lets fly about (nothing moves it here).</summary>
    public class EntityParticleInsect : EntityParticle { }
}
