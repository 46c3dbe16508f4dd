using Vintagestory.API.Common;

namespace PandaHearth.Compat
{
    /// <summary>
    /// Hooks for the optional XSkills mod, found by its mod id. Baking runs at normal speed and
    /// completions give nothing extra, with or without it: no XSkills member is reached yet.
    /// </summary>
    public static class XSkillsBridge
    {
        public static bool XSkillsLoaded { get; private set; }

        public static void Init(ICoreAPI api)
        {
            XSkillsLoaded = api.ModLoader.IsModEnabled("xskills");
        }

        public static float GetCookingSpeedMultiplier(string playerUid) => 1f;

        public static void OnBakeComplete(string playerUid, ItemSlot slot, float levelFrom, float levelTo)
        {
        }
    }
}
