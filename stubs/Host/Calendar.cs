// Stand-in for the engine's game calendar: it counts game hours from the host's clock (one game hour a
// minute of game time), plus the hours the `hours` verb skips.
using Vintagestory.API.Common;

namespace Host
{
    public class GameCalendar : IGameCalendar
    {
        public const double MsPerHour = 60000;
        readonly GameHost host;

        public GameCalendar(GameHost host) { this.host = host; }

        public double SkippedHours;
        public double TotalHours => SkippedHours + host.ElapsedMilliseconds / MsPerHour;
        public double TotalDays => TotalHours / HoursPerDay;
        public float HoursPerDay => 24;
        public int DaysPerMonth => 9;
        public int DaysPerYear => 12 * DaysPerMonth;
    }

    public partial class GameHost
    {
        GameCalendar calendar;
        public GameCalendar Calendar => calendar ??= new GameCalendar(this);
    }
}
