// Stand-in for the engine's global constants.
namespace Vintagestory.API.Config
{
    public static class GlobalConstants
    {
        /// <summary>The domain of the base game's assets.</summary>
        public const string defaultDomain = "game";
    }
}
