// Stand-in for the engine's global constants. Callers reach it with only Vintagestory.API.Common imported.
namespace Vintagestory.API.Common
{
    public static class GlobalConstants
    {
        public const int ChunkSize = 32;

        /// <summary>The domain of the base game's assets.</summary>
        public const string defaultDomain = "game";

        /// <summary>Stack attributes that do not make two stacks different.</summary>
        public static string[] IgnoredStackAttributes = { "temperature", "toolMode" };
        public const string hotBarInvClassName = "hotbar";
        public const string backpackInvClassName = "backpack";
        public const int GeneralChatGroup = 0;
        public const int InfoLogChatGroup = -2;
        public const int CurrentChatGroup = -1;
        public static System.Globalization.CultureInfo DefaultCultureInfo = System.Globalization.CultureInfo.InvariantCulture;
        public static bool MeltingFreezingEnabled = true;
    }
}
