// Stand-in for the base game's own mod systems, which start beside the mods' (the room registry, ...).
using Vintagestory.API.Common;

namespace Host
{
    public partial class GameHost
    {
        static readonly Type[] BaseGameSystems = { typeof(Vintagestory.GameContent.RoomRegistry) };

        void AddBaseGameSystems(CoreApi api)
        {
            var mod = new Mod(new ModInfo { Type = "code", ModID = "game", Name = "Base game" }, new SideLogger(this, api.SideName, "game"), null, null);
            foreach (var type in BaseGameSystems)
            {
                var system = (ModSystem)Activator.CreateInstance(type);
                mod.AddSystem(system);
                api.ModLoaderImpl.SystemList.Add(system);
            }
        }
    }
}
