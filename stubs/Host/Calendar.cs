// Stand-in for the engine's game calendar: one in-game hour per two real minutes of the host's clock, plus the hours skipped with `hours`.
using Vintagestory.API.Common;

namespace Host
{
    public class GameCalendar : IGameCalendar
    {
        public const double MillisecondsPerHour = 120_000;
        public const double StartHours = 8;
        readonly GameHost host;
        public double SkippedHours;

        public GameCalendar(GameHost host) { this.host = host; }

        public double TotalHours => StartHours + host.ElapsedMilliseconds / MillisecondsPerHour + SkippedHours;
        public double TotalDays => TotalHours / HoursPerDay;
        public float HourOfDay => (float)(TotalHours % HoursPerDay);
        public float HoursPerDay => 24;
        public int DaysPerMonth => 9;
        public int DaysPerYear => 12 * DaysPerMonth;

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
