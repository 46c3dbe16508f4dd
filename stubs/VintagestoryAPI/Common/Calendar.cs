// Stand-in for the engine's game calendar: total hours and days of game time, with the year's length.
namespace Vintagestory.API.Common
{
    public interface IGameCalendar
    {
        double TotalHours { get; }
        double TotalDays { get; }
        float HoursPerDay { get; }
        int DaysPerMonth { get; }
        int DaysPerYear { get; }
    }
}
