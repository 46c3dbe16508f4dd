// Stand-in for the engine's climate, light and map regions (the calendar is in Calendar.cs): the climate is the same
// everywhere and set by the `climate` verb; sunlight is dimmed by each block above a position.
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
        public int SeaLevel = 1;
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
