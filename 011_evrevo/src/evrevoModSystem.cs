using System.IO;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using evrevo.src.flowergrowth;

namespace evrevo
{
    /// <summary>
    /// Registers the hive block classes and the hive block entity; the codes are prefixed with the
    /// mod id, so block JSON must use the same prefixed class names.
    /// </summary>
    public class evrevoModSystem : ModSystem
    {
        public static FlowerGrowthConfig config;
        public bool HiveGUI;

        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            // Registered on both sides so client and server resolve the same block classes.
            api.RegisterBlockClass(Mod.Info.ModID + ".prophiveempty", typeof(prophiveempty));
            api.RegisterBlockClass(Mod.Info.ModID + ".prophivefilled", typeof(prophivefilled));
            api.RegisterBlockEntityClass(Mod.Info.ModID + ".backgroundprophivefilled", typeof(backgroundprophivefilled));

        }

        /// <summary>
        /// Runs before Start so the static config is loaded before any hive block entity reads it
        /// in a field initializer.
        /// </summary>
        public override void StartPre(ICoreAPI api)
        {
            // 1. Config folder inside the game's ModConfig directory
            string directoryPath = Path.Combine(api.GetOrCreateDataPath("ModConfig"), "SELTETIAExpandedGrowth", "FlowerGrowthModule");

            // 2. Ensure the folder exists so the game doesn't throw directory errors
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            // 3. Config file path relative to the ModConfig directory
            string installedlocation = Path.Combine("SELTETIAExpandedGrowth", "FlowerGrowthModule", "evrevo");

            // 4. Load it
            config = api.LoadModConfig<FlowerGrowthConfig>(installedlocation);

            // A missing or unreadable file yields null; defaults are then written back so players
            // get an editable file.
            if (config == null)
            {
                config = new FlowerGrowthConfig();
                // Store to the same path so the file is created in the custom folder
                api.StoreModConfig(config, installedlocation);
            }
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
        }

        // --- CONFIGURATION DATA ---
        public class FlowerGrowthConfig
        {
            public bool HiveGUI = true;
        }
    }
}
