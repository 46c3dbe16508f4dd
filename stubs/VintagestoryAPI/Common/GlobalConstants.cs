// Stand-in for the engine's global constants. Callers reach it with only Vintagestory.API.Common imported.
namespace Vintagestory.API.Common
{
    public static class GlobalConstants
    {
        public const int ChunkSize = 32;

        /// <summary>Stack attributes that do not make two stacks different.</summary>
        public static string[] IgnoredStackAttributes = { "temperature" };

        public const int GeneralChatGroup = 0;
        public static bool MeltingFreezingEnabled = true;
    }
}
