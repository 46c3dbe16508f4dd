/*
 * Server config stored as indented JSON in ModConfig/ClickToPickServer.json. Each flag has a
 * companion Comment string property that explains it inside the file. Load logs a warning and
 * falls back to defaults when the file is unreadable or malformed; Save logs an error instead of
 * throwing.
 */
using System;
using System.IO;
using System.Text.Json;
using Vintagestory.API.Common;

namespace ClickToPick;

public sealed class ServerClickToPickConfig
{
    public string RemoveSneakRequirementComment { get; set; } = "If true, disables vanilla passive auto collect for players.";
    public bool RemoveSneakRequirement { get; set; } = true;

    public string RequireEmptyHandComment { get; set; } = "If true, players must have empty main hand to pick up with RMB.";
    public bool RequireEmptyHand { get; set; } = true;

    public static ServerClickToPickConfig Load(ICoreAPI api, out string path)
    {
        string dir = api.GetOrCreateDataPath("ModConfig");
        path = Path.Combine(dir, "ClickToPickServer.json");
        try
        {
            if (File.Exists(path))
            {
                string json = File.ReadAllText(path);
                var cfg = JsonSerializer.Deserialize<ServerClickToPickConfig>(json);
                // A JSON body of literal null deserializes to null, hence the fallback. Fields
                // absent from the file keep their initializer defaults, both true.
                return cfg ?? new ServerClickToPickConfig();
            }
        }
        catch (Exception ex)
        {
            api.Logger.Warning("[ClickToPick] Failed to load server config, using defaults: {0}", ex.Message);
        }
        // This line is reached both when the file doesn't exist and after a failed read.
        return new ServerClickToPickConfig();
    }

    public void Save(string path, ICoreAPI api)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
        }
        catch (Exception ex)
        {
            api.Logger.Error("[ClickToPick] Failed to save server config: {0}", ex.Message);
        }
    }
}
