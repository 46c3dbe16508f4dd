// Stand-in for the engine's calendar, climate, light and map regions: the calendar counts hours from the
// host's clock (one game minute a second) plus the hours the `hours` verb adds; the climate is the same
// everywhere and set by the `climate` verb; sunlight is dimmed by each block above a position.
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Host
{
    public class GameCalendar : IGameCalendar
    {
        readonly GameHost host;
        /// <summary>Game hours at the host's start: 10:00 on the first day of May.</summary>
        public double StartHours = 4 * 9 * 24 + 10;
        public double AddedHours;

        public GameCalendar(GameHost host) { this.host = host; }

        public double TotalHours => StartHours + AddedHours + host.ElapsedMilliseconds / 60000.0;
        public double TotalDays => TotalHours / 24;
        public float HourOfDay => (float)(TotalHours % 24);
        public int DaysPerMonth => 9;
        public int Month => (int)(TotalDays / DaysPerMonth) % 12 + 1;

        public EnumSeason GetSeason(BlockPos pos) => Month switch
        {
            >= 3 and <= 5 => EnumSeason.Spring,
            >= 6 and <= 8 => EnumSeason.Summer,
            >= 9 and <= 11 => EnumSeason.Fall,
            _ => EnumSeason.Winter
        };
    }

    public class MapRegion : IMapRegion
    {
        public IntDataMap2D ForestMap { get; set; }
    }

    public partial class GameHost
    {
        GameCalendar calendar;
        public GameCalendar Calendar => calendar ??= new GameCalendar(this);
        public ClimateCondition Climate = new ClimateCondition { Temperature = 15, Rainfall = 0.5f, WorldgenRainfall = 0.5f, ForestDensity = 0.5f };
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
        public ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0) => Host.Climate.Clone();

        /// <summary>A region whose forest map holds the climate's forest density (0..255) everywhere.</summary>
        public IMapRegion GetMapRegion(int regionX, int regionZ)
        {
            int forest = (int)Math.Round(Host.Climate.ForestDensity * 255);
            return new MapRegion { ForestMap = new IntDataMap2D { Size = 2, Data = new[] { forest, forest, forest, forest } } };
        }
    }
}
