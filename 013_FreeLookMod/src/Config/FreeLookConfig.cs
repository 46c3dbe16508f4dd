/*
 * Reads the free-look hold-or-toggle setting from a JSON file in the game's ModConfig folder,
 * first writing a default file when none exists. Read or parse failures are logged and leave
 * ToggleMode unchanged, which is false unless set earlier.
 */
using System;
using System.IO;
using System.Text.Json;
using Vintagestory.API.Common;

namespace FreeLookMod.Config;

public static class FreeLookConfig
{
    public static bool ToggleMode { get; private set; }

    public static void LoadOrCreate(ICoreAPI api)
    {
        string dataPath = api.GetOrCreateDataPath("ModConfig");
        string configPath = Path.Combine(dataPath, "FreeLookConfig.json");

        if (!File.Exists(configPath))
        {
            ConfigData defaultConfig = new ConfigData();
            JsonSerializerOptions options = new JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(configPath, JsonSerializer.Serialize(defaultConfig, options));
        }

        try
        {
            string json = File.ReadAllText(configPath);
            // A JSON literal null deserializes to null, so defaults apply and ToggleMode becomes
            // false.
            var config = JsonSerializer.Deserialize<ConfigData>(json) ?? new ConfigData();
            ToggleMode = config.ToggleMode;
        }
        catch (Exception e)
        {
            api.Logger.Error($"[FreeLookConfig] Failed to load config: {e}");
        }
    }

    private class ConfigData
    {
        /// <summary>
        /// Serialized so the default file explains the setting; its loaded value is not read.
        /// </summary>
        public string ToggleComment { get; set; } = "false = hold; true = toggle";
        public bool ToggleMode { get; set; } = false;
    }
}
