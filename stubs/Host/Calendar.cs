// Stand-in for the engine's calendar: in-game hours counted from the host's clock (one game hour in
// RealSecondsPerHour real seconds) plus the hours skipped with the "hours" verb. The first day is the first of May.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Host
{
    public class GameCalendar : IGameCalendar
    {
        /// <summary>The world starts at 10 in the morning of its first day.</summary>
        public const double StartHours = 10;
        public const double RealSecondsPerHour = 120;
        public const double HoursPerRealSecond = 1 / RealSecondsPerHour;
        public const double MillisecondsPerHour = RealSecondsPerHour * 1000;
        readonly GameHost host;
        public double SkippedHours;

        public GameCalendar(GameHost host) { this.host = host; }

        public double TotalHours => StartHours + host.ElapsedMilliseconds / MillisecondsPerHour + SkippedHours;
        public double TotalDays => TotalHours / HoursPerDay;
        public float HourOfDay => (float)(TotalHours % HoursPerDay);
        public float HoursPerDay => 24;
        public int DaysPerMonth => 9;
        public int DaysPerYear => 12 * DaysPerMonth;

        /// <summary>The month, 1 to 12: the world starts in May (the fifth).</summary>
        public int Month => ((int)(TotalDays / DaysPerMonth) + 4) % 12 + 1;

        public EnumSeason GetSeason(BlockPos pos) => Month switch
        {
            >= 3 and <= 5 => EnumSeason.Spring,
            >= 6 and <= 8 => EnumSeason.Summer,
            >= 9 and <= 11 => EnumSeason.Fall,
            _ => EnumSeason.Winter
        };

        /// <summary>Full light from 8 to 16, rising from 5 and falling to 19, dark at night.</summary>
        public float GetDayLightStrength(double x, double z)
        {
            float h = HourOfDay;
            if (h < 5 || h > 19) return 0;
            if (h < 8) return (h - 5) / 3;
            if (h > 16) return (19 - h) / 3;
            return 1;
        }
    }

    public partial class GameHost
    {
        GameCalendar calendar;
        public GameCalendar Calendar => calendar ??= new GameCalendar(this);
    }
}
