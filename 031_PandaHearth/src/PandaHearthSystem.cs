using System.Collections.Generic;
using PandaHearth.Compat;
using Vintagestory.API.Common;

namespace PandaHearth
{
    /// <summary>
    /// Registers the baking rack and the heat distributor, and loads the config the rack reads.
    /// </summary>
    public class PandaHearthSystem : ModSystem
    {
        public static PandaHearthConfig Config;

        public override void Start(ICoreAPI api)
        {
            api.RegisterBlockClass("BlockPandaHearthBakingRack", typeof(BlockPandaHearthBakingRack));
            api.RegisterBlockEntityClass("PandaHearthBakingRack", typeof(BlockEntityPandaHearthBakingRack));
            api.RegisterBlockEntityClass("PandaHearthHeatdistrub", typeof(BlockEntityPandaHearthHeatdistrub));

            Config = api.LoadModConfig<PandaHearthConfig>("pandahearth.json") ?? new PandaHearthConfig();
            api.StoreModConfig(Config, "pandahearth.json");
            XSkillsBridge.Init(api);
        }
    }

    /// <summary>
    /// Cook speed per baking sheet block path; a sheet not listed keeps its own multiplier.
    /// </summary>
    public class PandaHearthConfig
    {
        public Dictionary<string, float> CookSpeedMultipliers { get; set; } = new Dictionary<string, float>();

        public float GetCookSpeed(string blockPath, float fallback)
        {
            if (blockPath != null && CookSpeedMultipliers != null && CookSpeedMultipliers.TryGetValue(blockPath, out float speed)) return speed;
            return fallback;
        }
    }
}
