// Stand-in for the engine's calendar: in-game time counted in hours.
namespace Vintagestory.API.Common
{
    public interface IGameCalendar
    {
        double TotalHours { get; }
        double TotalDays { get; }
        int DaysPerMonth { get; }
        float HoursPerDay { get; }
        float HourOfDay { get; }
        float GetDayLightStrength(double x, double z);
    }
}
