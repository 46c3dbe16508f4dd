/*
 * Loads, saves and hot-reloads config objects, one YAML file per registered type under the mod
 * config folder's quarinia directory, named after the type's static Prefix. Register loads or
 * creates a type's file, ShouldReloadConfig polls file timestamps, ReloadAll reparses the files,
 * and Save writes values back. Parsing is a line-based key: value reader driven by the type's
 * schema, and values are clamped to their Range bounds after each load. Recording each file's
 * write time after loading or saving lets the poll tell outside edits from the manager's own
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace quarinia.config;

public class QuariNiaConfigManager
{
    private readonly ICoreClientAPI capi;

    private const long ConfigCheckInterval = 1000;
    private const int  ConfigVersion       = 1;

    private long lastCheckMs;
    /// <summary>
    /// Set on every successful load, reload and save. A missing entry reads as DateTime.MinValue in
    /// the poll.
    /// </summary>
    private readonly Dictionary<Type, DateTime>       lastWriteTimes = [];
    private readonly Dictionary<Type, IQuariNiaConfig> configs     = [];

    public QuariNiaConfigManager(ICoreClientAPI api) => capi = api;

    public void Register<T>() where T : class, IQuariNiaConfig, new()
    {
        // Registering a type again replaces its instance with a fresh load.
        configs[typeof(T)] = Load<T>();
    }

    public IQuariNiaConfig Get(Type type)
        => configs.TryGetValue(type, out IQuariNiaConfig? c)
            ? c
            : throw new InvalidOperationException($"Config type {type.Name} is not registered.");

    public T Get<T>() where T : class, IQuariNiaConfig
        => configs.TryGetValue(typeof(T), out IQuariNiaConfig? c)
            ? (T)c
            : throw new InvalidOperationException($"Config type {typeof(T).Name} is not registered.");

    public bool ShouldReloadConfig(long nowMs)
    {
        // Checks at most once per ConfigCheckInterval ms. After a check at 5000, a call at 5600
        // returns false without touching disk, and a call at 6000 checks again. This method never
        // records file times, so it keeps reporting a change until a reload or save does.
        if (nowMs - lastCheckMs < ConfigCheckInterval) return false;
        lastCheckMs = nowMs;

        foreach (Type type in configs.Keys)
        {
            try
            {
                string path = ConfigPath(type);
                if (!File.Exists(path)) continue;

                DateTime current = File.GetLastWriteTime(path);
                // A type never loaded from disk has no entry, so any existing file counts as
                // newer.
                lastWriteTimes.TryGetValue(type, out DateTime last);
                // Returns at the first changed file; any later types go unchecked this round.
                if (current > last) return true;
            }
            catch (Exception ex)
            {
                capi.Logger.Error($"[XV Shaders] Config reload check failed for {type.Name}: {ex.Message}");
            }
        }

        return false;
    }

    public void ReloadAll()
    {
        // Reloads every type, changed or not.
        foreach (Type type in configs.Keys)
            ReloadType(type);
    }

    private void ReloadType(Type type)
    {
        string path = ConfigPath(type);
        // A deleted file leaves the current config in place.
        if (!File.Exists(path)) return;

        try
        {
            List<ConfigDefinition> schema = ConfigSchema.Get(type);
            // A fresh instance means keys missing from the file go back to constructor defaults,
            // not to their earlier values.
            IQuariNiaConfig newConfig    = (IQuariNiaConfig)Activator.CreateInstance(type)!;
            string content                = File.ReadAllText(path);
            ParseYamlInto(newConfig, content, schema);
            ValidateConfig(newConfig, schema);
            // Only a successful parse replaces the config and records the time. After a failure
            // the old config stays, and because the time is unchanged the next poll reports the
            // file again.
            configs[type]       = newConfig;
            lastWriteTimes[type] = File.GetLastWriteTime(path);
        }
        catch (Exception ex)
        {
            capi.Logger.Error($"[XV Shaders] Failed to reload config {type.Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Falls back to defaults and writes them out when the file is missing or reading it throws.
    /// Save updates an existing file in place, so a file that failed to load has its setting lines
    /// overwritten with defaults while its other lines stay.
    /// </summary>
    private T Load<T>() where T : class, IQuariNiaConfig, new()
    {
        string path               = ConfigPath(typeof(T));
        List<ConfigDefinition> schema = ConfigSchema.Get<T>();

        if (File.Exists(path))
        {
            try
            {
                T loaded = new T();
                string content = File.ReadAllText(path);
                ParseYamlInto(loaded, content, schema);
                ValidateConfig(loaded, schema);
                lastWriteTimes[typeof(T)] = File.GetLastWriteTime(path);
                return loaded;
            }
            catch (Exception ex)
            {
                capi.Logger.Error($"[XV Shaders] Failed to load config {typeof(T).Name}: {ex.Message}");
            }
        }

        T fresh = new T();
        Save(fresh);
        return fresh;
    }

    /// <summary>
    /// After writing, the given instance itself becomes the registered config, and the file's new
    /// time is recorded so the poll does not treat this write as an outside edit. On an error, the
    /// failure is logged and the registered config stays as it was.
    /// </summary>
    public void Save(Type type, IQuariNiaConfig config)
    {
        List<ConfigDefinition> schema = ConfigSchema.Get(type);

        try
        {
            Directory.CreateDirectory(Path.Combine(GamePaths.ModConfig, "quarinia"));
            string path = ConfigPath(type);

            Dictionary<string, string> values = BuildDictionary(config, schema);

            // Updating in place keeps the user's comments and unknown lines. A new file gets the
            // full layout, with each setting's Comment written above it.
            if (File.Exists(path))
                UpdateExistingYaml(path, values);
            else
                File.WriteAllText(path, GenerateYaml(config, schema));

            configs[type]        = config;
            lastWriteTimes[type] = File.GetLastWriteTime(path);
        }
        catch (Exception ex)
        {
            capi.Logger.Error($"[XV Shaders] Failed to save config {type.Name}: {ex.Message}");
        }
    }

    public void Save<T>(T config) where T : class, IQuariNiaConfig, new() => Save(typeof(T), config);

    private static string ConfigPath(Type type)
    {
        string prefix = GetPrefix(type);
        return Path.Combine(GamePaths.ModConfig, "quarinia", $"{prefix}.yaml");
    }

    private static string GetPrefix(Type type)
    {
        // The type must declare a public static string field named Prefix, or every file operation
        // for it throws.
        string? prefix = type.GetField("Prefix", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as string;

        return prefix ?? throw new InvalidOperationException(
            $"{type.Name} must declare a public static string Prefix field.");
    }

    private static Dictionary<string, string> BuildDictionary(
        IQuariNiaConfig config, List<ConfigDefinition> schema)
    {
        CultureInfo inv  = CultureInfo.InvariantCulture;
        // The version key is included, so the version line is rewritten or appended along with the
        // settings.
        Dictionary<string, string> result = new() { ["version"] = ConfigVersion.ToString() };
        foreach (ConfigDefinition def in schema)
            result[def.YamlKey] = FormatValue(def.Property.GetValue(config), def.ValueType, inv);
        return result;
    }

    private static string GenerateYaml(IQuariNiaConfig config, List<ConfigDefinition> schema)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        StringBuilder sb = new();
        sb.AppendLine($"version: {ConfigVersion}");
        sb.AppendLine();
        foreach (ConfigDefinition def in schema)
        {
            if (!string.IsNullOrWhiteSpace(def.Comment))
                sb.AppendLine($"# {def.Comment}");
            sb.AppendLine($"{def.YamlKey}: {FormatValue(def.Property.GetValue(config), def.ValueType, inv)}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// For each line, the key is the text before the first colon and the value is the text after
    /// it, cut at any '#'. For example, "strength: 0.35 # softer" sets that key's property to 0.35
    /// if the schema has the key. Keys not in the schema, version among them, and values that fail
    /// to parse are skipped.
    /// </summary>
    private static void ParseYamlInto(IQuariNiaConfig config, string yaml, List<ConfigDefinition> schema)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        Dictionary<string, ConfigDefinition> byKey = [];
        foreach (ConfigDefinition def in schema) byKey[def.YamlKey] = def;

        foreach (var line in yaml.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            string trimmed = line.Trim();
            if (trimmed.StartsWith('#')) continue;

            int colon = trimmed.IndexOf(':');
            // A colon at position zero means there is no key.
            if (colon <= 0) continue;

            string yamlKey  = trimmed[..colon].Trim();
            string rawValue = trimmed[(colon + 1)..].Trim();
            int commentIdx  = rawValue.IndexOf('#');
            if (commentIdx >= 0) rawValue = rawValue[..commentIdx].Trim();

            if (!byKey.TryGetValue(yamlKey, out ConfigDefinition? def)) continue;

            var parsed = ParseValue(rawValue, def.ValueType, inv);
            if (parsed != null)
                def.Property.SetValue(config, parsed);
        }
    }

    /// <summary>
    /// A line whose text before the first colon is a known key is rewritten as "key: value", which
    /// drops its indentation and any trailing comment. Other lines are copied unchanged, and keys
    /// not found in the file are appended at the end.
    /// </summary>
    private static void UpdateExistingYaml(string path, Dictionary<string, string> values)
    {
        string[] lines = File.ReadAllLines(path);
        StringBuilder sb = new();
        HashSet<string> processed = [];

        foreach (string line in lines)
        {
            int colon = line.IndexOf(':');
            if (colon > 0)
            {
                string key = line[..colon].Trim();
                if (values.TryGetValue(key, out string? val))
                {
                    sb.AppendLine($"{key}: {val}");
                    processed.Add(key);
                    continue;
                }
            }

            sb.AppendLine(line);
        }

        foreach (KeyValuePair<string, string> kv in values)
            if (!processed.Contains(kv.Key))
                sb.AppendLine($"{kv.Key}: {kv.Value}");

        File.WriteAllText(path, sb.ToString());
    }

    private static string FormatValue(object? value, Type type, CultureInfo inv)
    {
        // Bools are written in lowercase to match ParseValue. Floats are written with two decimals
        // in the invariant culture, so 0.333 is saved as 0.33.
        if (type == typeof(bool))  return ((bool) value!).ToString().ToLower();
        if (type == typeof(float)) return ((float)value!).ToString("F2", inv);
        return value?.ToString() ?? "";
    }

    private static object? ParseValue(string value, Type type, CultureInfo inv)
    {
        // Any text other than a case-insensitive "true" becomes false rather than being skipped.
        if (type == typeof(bool)) return value.ToLower() == "true";
        if (type == typeof(float))
        {
            if (float.TryParse(value, NumberStyles.Float, inv, out float f)) return f;
            // The second try replaces commas with dots, so "1,5" reads as 1.5.
            if (float.TryParse(value.Replace(',', '.'), NumberStyles.Float, inv, out f)) return f;
        }
        // Ints parse in the current culture. A value that fails returns null and leaves the
        // property as it was.
        if (type == typeof(int) && int.TryParse(value, out int i)) return i;
        return null;
    }

    /// <summary>
    /// Clamps floats and ints only when both bounds exist. Int bounds are cast from float and
    /// truncate toward zero, so a Max of 7.9 clamps at 7.
    /// </summary>
    private static void ValidateConfig(IQuariNiaConfig config, List<ConfigDefinition> schema)
    {
        foreach (ConfigDefinition def in schema)
        {
            if (def.Min == null || def.Max == null) continue;
            object? val = def.Property.GetValue(config);
            if (val is float fVal)
                def.Property.SetValue(config, Math.Clamp(fVal, def.Min.Value, def.Max.Value));
            else if (val is int iVal)
                def.Property.SetValue(config, Math.Clamp(iVal, (int)def.Min.Value, (int)def.Max.Value));
        }
    }

    private static bool ValueEquals(object? a, object? b, Type t)
    {
        if (a == null && b == null) return true;
        if (a == null || b == null) return false;
        if (t == typeof(float))
            return Math.Abs(Convert.ToSingle(a) - Convert.ToSingle(b)) < 0.000001f;
        return a.Equals(b);
    }
}
