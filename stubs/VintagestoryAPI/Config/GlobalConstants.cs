// Stand-in for the engine's global constants.
namespace Vintagestory.API.Config
{
    public static class GlobalConstants
    {
        /// <summary>Stack attributes that do not make two stacks different.</summary>
        public static string[] IgnoredStackAttributes = new string[] { "toolMode" };
        public const string hotBarInvClassName = "hotbar";
        public const string backpackInvClassName = "backpack";
        public const int GeneralChatGroup = 0;
        public const int InfoLogChatGroup = -2;
        public const int CurrentChatGroup = -1;
        public static System.Globalization.CultureInfo DefaultCultureInfo = System.Globalization.CultureInfo.InvariantCulture;
    }
}
