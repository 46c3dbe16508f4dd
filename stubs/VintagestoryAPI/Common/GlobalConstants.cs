// Stand-in for the engine's global constants (chat groups and the like).
namespace Vintagestory.API.Common
{
    public static class GlobalConstants
    {
        public const int GeneralChatGroup = 0;
        public const int CurrentChatGroup = -1;
    }
}
