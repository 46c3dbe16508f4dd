// Stand-in for the engine's calendar: in-game time counted in hours, months and seasons.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumSeason { Spring, Summer, Fall, Winter }

    public interface IGameCalendar
    {
        double TotalHours { get; }
        double TotalDays { get; }
        float HourOfDay { get; }
        float HoursPerDay { get; }
        int DaysPerMonth { get; }
        int DaysPerYear { get; }
        float GetDayLightStrength(double x, double z);
        int Month { get; }
        EnumSeason GetSeason(BlockPos pos);
    }
}
