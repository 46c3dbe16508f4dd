// Stand-in for the engine's game calendar: hours, days and seasons counted from the world's clock.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumSeason { Spring, Summer, Fall, Winter }

    public interface IGameCalendar
    {
        double TotalHours { get; }
        double TotalDays { get; }
        float HourOfDay { get; }
        int DaysPerMonth { get; }
        int Month { get; }
        EnumSeason GetSeason(BlockPos pos);
    }
}
