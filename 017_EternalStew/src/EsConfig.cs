/*
 * Loads mod settings from a JSON file in the ModConfig data folder into the shared Current
 * instance, creating the file with defaults when it is missing. Every loaded or server-synced
 * value is clamped to a fixed range, with a warning for each value that was changed. When an
 * existing file parsed as a JSON object, any setting keys it lacks are written back into it
 * without touching the keys already present. Read failures only log a warning and fall back to
 * defaults; the file is then left as is.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace EternalStew
{
    public class EsConfig
    {
        public float SimmerBurnRateMult { get; set; } = 0.25f;
        public float KeepWarmBurnRateMult { get; set; } = 0.125f;
        public int MaxFuelItems { get; set; } = 32;
        public int MaxIngredientItems { get; set; } = 64;
        public float SimmerDurationMult { get; set; } = 3f;
        public float BowlSatietyTarget { get; set; } = 600f;
        public float BowlFreshHours { get; set; } = 21f;
        public float BowlRotHours { get; set; } = 3f;

        private const string ConfigFileName = "eternalstew_config.json";

        private const string SimmerBurnRateMultKey = "simmer-burn-mult";
        private const string KeepWarmBurnRateMultKey = "keepwarm-burn-mult";
        private const string MaxFuelItemsKey = "max-fuel-items";
        private const string MaxIngredientItemsKey = "max-ingredient-items";
        private const string SimmerDurationMultKey = "simmer-duration-mult";
        private const string BowlSatietyTargetKey = "bowl-satiety-target";
        private const string BowlFreshHoursKey = "bowl-fresh-hours";
        private const string BowlRotHoursKey = "bowl-rot-hours";

        private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>
        /// Replaced as a whole by Load or by a server sync; the built-in defaults already lie
        /// inside every clamp range.
        /// </summary>
        public static EsConfig Current { get; private set; } = new EsConfig();

        public static void Load(ICoreAPI api)
        {
            string configFilePath = GetConfigFilePath(api);
            EsConfig loaded;

            // Back-filling only happens when the file existed and parsed, so an empty, broken or
            // non-object file is never overwritten.
            bool shouldAddMissingValues = false;
            if (string.IsNullOrEmpty(configFilePath))
            {
                api?.Logger.Warning("[EternalStew] Could not resolve ModConfig path. Using built-in defaults.");
                loaded = new EsConfig();
            }
            else if (!File.Exists(configFilePath))
            {
                loaded = new EsConfig();
                TryWriteDefaultConfig(api, configFilePath, loaded);
            }
            else
            {
                loaded = ReadFromConfigFile(api, configFilePath);
                shouldAddMissingValues = loaded != null;
                loaded ??= new EsConfig();
            }

            // Clamping changes only the in-memory values; an out-of-range number in the file stays
            // there and is clamped again on each load.
            Current = Clamp(api, loaded);

            if (shouldAddMissingValues)
            {
                // Uses the clamped Current, but absent keys were read as defaults, so the
                // back-filled values are the defaults.
                TryAddMissingConfigValues(api, configFilePath, Current);
            }
        }

        public static void ApplySyncedServerConfig(ICoreAPI api, EsConfigSyncPacket packet)
        {
            if (packet == null) return;

            // Values from the server are clamped again on receipt, the same as a locally loaded
            // file.
            Current = Clamp(api, packet.ToConfig());
            if (EsDebugFlags.LogDebug) api?.Logger.Notification("[EternalStew] Applied server config sync.");
        }

        public static EsConfigSyncPacket ToSyncPacket()
        {
            return EsConfigSyncPacket.FromConfig(Current);
        }

        /// <summary>
        /// Changes the given instance in place and returns it.
        /// </summary>
        private static EsConfig Clamp(ICoreAPI api, EsConfig cfg)
        {
            cfg.SimmerBurnRateMult = ClampFloat(api, SimmerBurnRateMultKey, cfg.SimmerBurnRateMult, 0.05f, 2.0f);
            cfg.KeepWarmBurnRateMult = ClampFloat(api, KeepWarmBurnRateMultKey, cfg.KeepWarmBurnRateMult, 0.05f, 2.0f);
            cfg.MaxFuelItems = ClampInt(api, MaxFuelItemsKey, cfg.MaxFuelItems, 4, 128);
            cfg.MaxIngredientItems = ClampInt(api, MaxIngredientItemsKey, cfg.MaxIngredientItems, 8, 256);
            cfg.SimmerDurationMult = ClampFloat(api, SimmerDurationMultKey, cfg.SimmerDurationMult, 0.10f, 5.0f);
            cfg.BowlSatietyTarget = ClampFloat(api, BowlSatietyTargetKey, cfg.BowlSatietyTarget, 50f, 5000f);
            cfg.BowlFreshHours = ClampFloat(api, BowlFreshHoursKey, cfg.BowlFreshHours, 0.1f, 720f);
            cfg.BowlRotHours = ClampFloat(api, BowlRotHoursKey, cfg.BowlRotHours, 0.1f, 720f);
            return cfg;
        }

        private static string GetConfigFilePath(ICoreAPI api)
        {
            string modConfigPath = api?.GetOrCreateDataPath("ModConfig");
            if (string.IsNullOrEmpty(modConfigPath))
            {
                return null;
            }

            return Path.Combine(modConfigPath, ConfigFileName);
        }

        /// <summary>
        /// Creates the folder if needed and writes indented JSON plus a newline; on failure only a
        /// warning is logged and the in-memory defaults stay in use.
        /// </summary>
        private static void TryWriteDefaultConfig(ICoreAPI api, string filePath, EsConfig cfg)
        {
            try
            {
                string directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllText(filePath, SerializeConfig(cfg) + Environment.NewLine);
                api?.Logger.Notification("[EternalStew] Created default config at {0}", filePath);
            }
            catch (Exception ex)
            {
                api?.Logger.Warning("[EternalStew] Failed to create default config at {0}: {1}", filePath, ex.Message);
            }
        }

        private static string SerializeConfig(EsConfig cfg)
        {
            return JsonSerializer.Serialize(GetConfigValues(cfg), WriteOptions);
        }

        /// <summary>
        /// One key-to-value map serves both the default file and the back-fill, so key names and
        /// order match in both.
        /// </summary>
        private static Dictionary<string, object> GetConfigValues(EsConfig cfg)
        {
            return new Dictionary<string, object>
            {
                [SimmerBurnRateMultKey] = cfg.SimmerBurnRateMult,
                [KeepWarmBurnRateMultKey] = cfg.KeepWarmBurnRateMult,
                [MaxFuelItemsKey] = cfg.MaxFuelItems,
                [MaxIngredientItemsKey] = cfg.MaxIngredientItems,
                [SimmerDurationMultKey] = cfg.SimmerDurationMult,
                [BowlSatietyTargetKey] = cfg.BowlSatietyTarget,
                [BowlFreshHoursKey] = cfg.BowlFreshHours,
                [BowlRotHoursKey] = cfg.BowlRotHours
            };
        }

        /// <summary>
        /// Returns null for an empty file, a root that is not an object, or any exception, which
        /// Load treats as use defaults and skip the back-fill. Keys that are absent keep their
        /// defaults, and unknown keys are ignored.
        /// </summary>
        private static EsConfig ReadFromConfigFile(ICoreAPI api, string filePath)
        {
            try
            {
                string json = File.ReadAllText(filePath);
                if (string.IsNullOrWhiteSpace(json))
                {
                    api?.Logger.Warning("[EternalStew] Config file {0} is empty. Using built-in defaults.", filePath);
                    return null;
                }

                using JsonDocument document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    api?.Logger.Warning("[EternalStew] Config file {0} must contain a JSON object. Using built-in defaults.", filePath);
                    return null;
                }

                EsConfig cfg = new EsConfig();
                var root = document.RootElement;
                cfg.SimmerBurnRateMult = ReadFloat(SimmerBurnRateMultKey, cfg.SimmerBurnRateMult, api, root);
                cfg.KeepWarmBurnRateMult = ReadFloat(KeepWarmBurnRateMultKey, cfg.KeepWarmBurnRateMult, api, root);
                cfg.MaxFuelItems = ReadInt(MaxFuelItemsKey, cfg.MaxFuelItems, api, root);
                cfg.MaxIngredientItems = ReadInt(MaxIngredientItemsKey, cfg.MaxIngredientItems, api, root);
                cfg.SimmerDurationMult = ReadFloat(SimmerDurationMultKey, cfg.SimmerDurationMult, api, root);
                cfg.BowlSatietyTarget = ReadFloat(BowlSatietyTargetKey, cfg.BowlSatietyTarget, api, root);
                cfg.BowlFreshHours = ReadFloat(BowlFreshHoursKey, cfg.BowlFreshHours, api, root);
                cfg.BowlRotHours = ReadFloat(BowlRotHoursKey, cfg.BowlRotHours, api, root);
                return cfg;
            }
            catch (Exception ex)
            {
                api?.Logger.Warning("[EternalStew] Failed to load config file {0}: {1}. Using built-in defaults.", filePath, ex.Message);
                return null;
            }
        }

        private static void TryAddMissingConfigValues(ICoreAPI api, string filePath, EsConfig cfg)
        {
            try
            {
                // The file is parsed again as a mutable node tree so existing keys, including
                // unknown ones, are kept when it is rewritten.
                if (JsonNode.Parse(File.ReadAllText(filePath)) is not JsonObject root)
                {
                    return;
                }

                int addedValues = 0;
                foreach (KeyValuePair<string, object> configValue in GetConfigValues(cfg))
                {
                    if (root.ContainsKey(configValue.Key))
                    {
                        continue;
                    }

                    root[configValue.Key] = JsonSerializer.SerializeToNode(configValue.Value, WriteOptions);
                    addedValues++;
                }

                // The file is only rewritten when at least one key was added.
                if (addedValues == 0)
                {
                    return;
                }

                File.WriteAllText(filePath, root.ToJsonString(WriteOptions) + Environment.NewLine);
                api?.Logger.Notification("[EternalStew] Added {0} new setting(s) to existing config {1}.", addedValues, filePath);
            }
            catch (Exception ex)
            {
                api?.Logger.Warning("[EternalStew] Could not add new settings to existing config {0}: {1}", filePath, ex.Message);
            }
        }

        private static float ClampFloat(ICoreAPI api, string key, float value, float min, float max)
        {
            float clamped = GameMath.Clamp(value, min, max);
            // The 0.0001 tolerance avoids a warning when clamping leaves the value unchanged.
            if (Math.Abs(clamped - value) > 0.0001f)
            {
                api?.Logger.Warning("[EternalStew] Config value '{0}'={1} is outside the allowed range {2}-{3}. Using {4} for this session.", key, value, min, max, clamped);
            }
            return clamped;
        }

        private static int ClampInt(ICoreAPI api, string key, int value, int min, int max)
        {
            int clamped = GameMath.Clamp(value, min, max);
            if (clamped != value)
            {
                api?.Logger.Warning("[EternalStew] Config value '{0}'={1} is outside the allowed range {2}-{3}. Using {4} for this session.", key, value, min, max, clamped);
            }
            return clamped;
        }

        private static float ReadFloat(string key, float defaultValue, ICoreAPI api, JsonElement root)
        {
            if (root.TryGetProperty(key, out JsonElement element))
            {
                // A key present with a non-number value, such as a quoted "0.5", logs a warning
                // and keeps the default.
                if (element.ValueKind == JsonValueKind.Number && element.TryGetSingle(out float value))
                {
                    return value;
                }

                api?.Logger.Warning("[EternalStew] Config value '{0}' must be a number. Using default value {1}.", key, defaultValue);
            }

            return defaultValue;
        }

        private static int ReadInt(string key, int defaultValue, ICoreAPI api, JsonElement root)
        {
            if (root.TryGetProperty(key, out JsonElement element))
            {
                // A number that is not a whole 32-bit integer, such as 32.5, fails TryGetInt32 and
                // keeps the default.
                if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out int value))
                {
                    return value;
                }

                api?.Logger.Warning("[EternalStew] Config value '{0}' must be an integer. Using default value {1}.", key, defaultValue);
            }

            return defaultValue;
        }

    }
}
