// Stand-in for the base game's weather, temporal stability and entity particle systems that the mods look up.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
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

    public class EntityParticleSystem : ModSystem
    {
        public ParticleBase FirstAlive;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;
    }
}
