/*
 * Holds the mod's two tuning values in static properties that start at 0.5 and 1000 ms.
 * LoadOrCreate reads them from VaultAndRoll.json in the game's ModConfig folder and writes a
 * default file first if none exists. ApplyClientSnapshot overwrites them from outside. Both routes
 * clamp the scale to 0..1 and the cooldown to at least 0.
 */
using System;
using System.IO;
using System.Text.Json;
using Vintagestory.API.Common;

namespace VaultAndRoll.Config
{
    public static class VaultRollConfig
    {
        public static float RollDamageScale { get; private set; } = 0.5f;
        public static int VaultCooldownMs { get; private set; } = 1000;

        public static void LoadOrCreate(ICoreAPI api)
        {
            string configDir = api.GetOrCreateDataPath("ModConfig");
            string configPath = Path.Combine(configDir, "VaultAndRoll.json");

            // The default file is written outside the try, so a failed write throws to the caller
            // instead of falling back to defaults.
            if (!File.Exists(configPath))
            {
                var defaults = new ConfigData();
                File.WriteAllText(configPath, JsonSerializer.Serialize(defaults, new JsonSerializerOptions { WriteIndented = true }));
            }

            try
            {
                string json = File.ReadAllText(configPath);
                // A JSON literal null deserializes to null and is replaced by defaults; keys
                // missing from the file keep ConfigData's initial values.
                var cfg = JsonSerializer.Deserialize<ConfigData>(json) ?? new ConfigData();

                ApplyServerValues(cfg.RollDamageScale, cfg.VaultCooldownMs);
            }
            catch (Exception ex)
            {
                api.Logger.Error($"[VaultAndRoll] Config load failed, using defaults. {ex}");
                // Any read or parse error, such as malformed JSON, resets both values to the
                // built-in defaults.
                ApplyServerValues(0.5f, 1000);
            }
        }

        public static void ApplyClientSnapshot(float dmgScale, int cooldownMs)
        {
            RollDamageScale = Clamp01(dmgScale);
            VaultCooldownMs = Math.Max(0, cooldownMs);
        }

        private static void ApplyServerValues(float dmgScale, int cooldownMs)
        {
            RollDamageScale = Clamp01(dmgScale);
            VaultCooldownMs = Math.Max(0, cooldownMs);
        }

        /// <summary>
        /// For example, 1.4 becomes 1 and -0.2 becomes 0; NaN passes through unchanged because both
        /// comparisons are false.
        /// </summary>
        private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);

        private sealed class ConfigData
        {
            /// <summary>
            /// The Comment properties are serialized next to each value so the written file
            /// explains itself; loading never applies them.
            /// </summary>
            public string RollDamageScaleComment { get; set; } = "Gravity damage when roll. 0.5 = half damage, 1.0 = no reduction.";
            public float RollDamageScale { get; set; } = 0.5f;

            public string VaultCooldownMsComment { get; set; } = "Vault cooldown, lower values can make animations doesnt trigger.";
            public int VaultCooldownMs { get; set; } = 1000;
        }
    }
}
