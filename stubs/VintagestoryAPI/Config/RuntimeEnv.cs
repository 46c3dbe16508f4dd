// Stand-in for the engine's runtime environment settings.
namespace Vintagestory.API.Config
{
    public static class RuntimeEnv
    {
        public static float GUIScale = 1f;
    }
}
