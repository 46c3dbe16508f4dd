/*
 * Links the optional ConfigLib mod to the shared Config. TryCreate subscribes to ConfigLib's
 * SettingChanged event, and each change in this mod's domain is written straight into the same
 * Config instance that the renderers read. Dispose unsubscribes.
 */
using ChestPreview.Core;
using ConfigLib;
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ChestPreview.Configs
{
    internal class ConfigLibBridge : IDisposable
    {
        public const string CONFIGLIB_MODID = "configlib";

        private readonly Config config;
        private ConfigLib.ConfigLibModSystem? configLibSystem;

        public ConfigLibBridge(Config config)
        {
            this.config = config;
        }

        /// <summary>
        /// Returns null when ConfigLib is disabled or its mod system can't be found, so callers
        /// must treat the bridge as optional.
        /// </summary>
        public static ConfigLibBridge? TryCreate(ICoreClientAPI api, Config config)
        {
            if (!api.ModLoader.IsModEnabled(CONFIGLIB_MODID))
            {
                return null;
            }

            ConfigLib.ConfigLibModSystem? configLibModSystem = api.ModLoader.GetModSystem<ConfigLib.ConfigLibModSystem>(true);
            if (configLibModSystem == null)
            {
                return null;
            }

            var bridge = new ConfigLibBridge(config)
            {
                configLibSystem = configLibModSystem
            };
            configLibModSystem.SettingChanged += bridge.OnSettingChanged;

            return bridge;
        }

        public void Dispose()
        {
            if (this.configLibSystem == null)
            {
                return;
            }

            // Nulling the field makes a second Dispose call return early.
            this.configLibSystem.SettingChanged -= OnSettingChanged;
            this.configLibSystem = null;
        }

        private void OnSettingChanged(string domain, IConfig configObject, ISetting settingObject)
        {
            // Events for other mods' domains are ignored.
            if (domain != ChestPreviewModSystem.CONFIGLIB_DOMAIN ||
                settingObject == null)
            {
                return;
            }

            settingObject.AssignSettingValue(this.config);
        }
    }
}
