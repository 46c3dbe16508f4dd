// Stand-in for the engine's game folders: the host sets the data folder, the others lie under it.
using System.IO;

namespace Vintagestory.API.Config
{
    public static class GamePaths
    {
        public static string DataPath = Path.GetTempPath();
        public static string ModConfig => Path.Combine(DataPath, "ModConfig");
    }
}
