// Stand-in for the engine's own systems that mods look up with GetModSystem: weather, rooms and editable books.
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace Host
{
    public partial class GameHost
    {
        static IEnumerable<ModSystem> EngineSystems() => new ModSystem[] { new WeatherSystemServer(), new RoomRegistry(), new ModSystemEditableBook(), new WorldMapManager() };
    }
}
