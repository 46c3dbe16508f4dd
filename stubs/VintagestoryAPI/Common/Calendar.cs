// Stand-in for the engine's game calendar: in-game hours counted from the host's clock.
namespace Vintagestory.API.Common
{
    public interface IGameCalendar
    {
        double TotalHours { get; }
        double TotalDays { get; }
        float HourOfDay { get; }
        float HoursPerDay { get; }
        int DaysPerMonth { get; }
        int DaysPerYear { get; }
        float GetDayLightStrength(double x, double z);
    }
}
