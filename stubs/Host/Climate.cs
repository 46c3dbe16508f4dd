// Stand-in for the engine's climate, weather, light and map regions (the calendar is in Calendar.cs): the climate is the same
// everywhere and set by the `climate` verb, rain, wind and temporal storms by the `weather` verb; sunlight is dimmed by each
// block above a position.
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Host
{
    public class MapRegion : IMapRegion
    {
        public IntDataMap2D ForestMap { get; set; }
    }

    public partial class GameHost
    {
        public ClimateCondition Climate = new ClimateCondition { Temperature = 20, WorldGenTemperature = 20, Rainfall = 0.5f, WorldgenRainfall = 0.5f, Fertility = 0.5f, ForestDensity = 0.5f };

        /// <summary>The temperature everywhere, in degrees Celsius.</summary>
        public float Temperature { get => Climate.Temperature; set => Climate.Temperature = value; }
        public Vec3d Wind = new Vec3d();
        /// <summary>How hard it rains now, 0 to 1 (the climate's rainfall is the yearly one).</summary>
        public float Rain;
        public int SeaLevel = 1;

        /// <summary>The client's weather system sees the climate, with the rain now as its rainfall.</summary>
        void UpdateClientClimate()
        {
            var climate = Climate.Clone();
            climate.Rainfall = Rain;
            Client.ModLoaderImpl.GetModSystem<Vintagestory.GameContent.WeatherSystemClient>().clientClimateCond = climate;
        }

        /// <summary>`weather rain &lt;0..1&gt;`, `weather wind &lt;blocks a second&gt;` (from the west) or `weather storm on|off` (a temporal storm).</summary>
        void SetWeather(string what, string value)
        {
            if (what == "rain") Rain = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
            else if (what == "wind") Wind = new Vec3d(Num(value), 0, 0);
            else if (what == "storm")
                foreach (var api in new CoreApi[] { Server, Client }) api.ModLoaderImpl.GetModSystem<Vintagestory.GameContent.SystemTemporalStability>().StormData.nowStormActive = value == "on";
            else { Print("[error] weather rain|wind|storm <value>"); return; }
            UpdateClientClimate();
            Print("Weather " + what + " " + value);
        }

        /// <summary>`particle &lt;x&gt; &lt;y&gt; &lt;z&gt;`: an ambient insect particle appears there, in the client's entity particle system.</summary>
        void SpawnInsect(Vec3d pos)
        {
            Client.ModLoaderImpl.GetModSystem<Vintagestory.GameContent.EntityParticleSystem>().SpawnParticle(new Vintagestory.GameContent.EntityParticleInsect { Position = pos });
            Print("Insect particle at " + pos);
        }
    }

    public partial class GameWorld
    {
        public IGameCalendar Calendar => Host.Calendar;
        public int SeaLevel => Host.SeaLevel;
        public int RegionSize => 512;

        /// <summary>The world keeps one layer: every layer reads the block there.</summary>
        public Block GetBlock(BlockPos pos, int layer) => GetBlock(pos);

        /// <summary>Full sunlight (24) under open sky, 8 less for each block in the 64 above.</summary>
        public int GetLightLevel(BlockPos pos, EnumLightLevelType type)
        {
            int covering = 0;
            for (int dy = 1; dy <= 64; dy++) if (blocks.ContainsKey(new BlockPos(pos.X, pos.Y + dy, pos.Z, pos.dimension))) covering++;
            return Math.Max(0, 24 - 8 * covering);
        }

        public Vec3d GetWindSpeedAt(BlockPos pos) => Host.Wind.Clone();
        public ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0)
        {
            var climate = Host.Climate.Clone();
            climate.WorldGenTemperature = climate.Temperature;
            return climate;
        }

        /// <summary>A region whose forest map holds the climate's forest density (0..255) everywhere.</summary>
        public IMapRegion GetMapRegion(int regionX, int regionZ)
        {
            int forest = (int)Math.Round(Host.Climate.ForestDensity * 255);
            return new MapRegion { ForestMap = new IntDataMap2D { Size = 2, Data = new[] { forest, forest, forest, forest } } };
        }
    }
}
