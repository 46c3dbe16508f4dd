// Stand-in for the engine's game calendar: in-game time counted in hours.
namespace Vintagestory.API.Common
{
    public interface IGameCalendar
    {
        /// <summary>In-game hours since the world began.</summary>
        double TotalHours { get; }
        double TotalDays { get; }
        float HourOfDay { get; }
    }
}
