/*
 * Load parses the token table into a fresh registry and swaps it into Current. EsVisualSelector
 * calls TryGetBroadCategory to fill in a stack's missing broad category, and TryGetMapping gives a
 * token's texture code and name. Before Load runs, or when the asset is missing, the table is
 * empty and both lookups return false.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace EternalStew;

/// <summary>
/// Visual tokens (such as "meat.fish" or "grain.spelt") with their broad category and the meal
/// shape texture they draw with, read from the asset eternalstew:config/visualtokens.json.
/// </summary>
public sealed class EsVisualTokenRegistry
{
    private const string AssetPath = "eternalstew:config/visualtokens.json";

    private sealed class TokenEntry
    {
        public string Broad;
        public string TextureCode;
        public string TextureName;
    }

    /// <summary>
    /// Tokens that differ only in case share one entry, and the one read later replaces the
    /// earlier.
    /// </summary>
    private readonly Dictionary<string, TokenEntry> tokens = new(StringComparer.OrdinalIgnoreCase);

    public static EsVisualTokenRegistry Current { get; private set; } = new EsVisualTokenRegistry();

    public static void Load(ICoreAPI api)
    {
        var registry = new EsVisualTokenRegistry();
        IAsset asset = api.Assets.TryGet(new AssetLocation(AssetPath));
        if (asset == null)
        {
            api.Logger.Warning("[EternalStew] No visual token table at {0}; meals use their broad category textures.", AssetPath);
        }
        else
        {
            JsonObject root = new JsonObject(Newtonsoft.Json.Linq.JToken.Parse(asset.ToText()));
            // The cast expects "tokens" to be a JSON object keyed by token name; each property's
            // value is then read back through the JsonObject indexer.
            foreach (var property in ((Newtonsoft.Json.Linq.JObject)root["tokens"].Token).Properties())
            {
                JsonObject entry = root["tokens"][property.Name];
                registry.tokens[property.Name] = new TokenEntry
                {
                    Broad = entry["broad"].AsString(null),
                    TextureCode = entry["textureCode"].AsString(null),
                    TextureName = entry["textureName"].AsString(null)
                };
            }
        }
        Current = registry;
    }

    public bool TryGetMapping(string token, out string textureCode, out string textureName)
    {
        textureCode = null;
        textureName = null;
        // An entry counts only when both texture fields are set; a half-filled mapping returns
        // false and leaves both outs null.
        if (token == null || !tokens.TryGetValue(token, out TokenEntry entry) || entry.TextureCode == null || entry.TextureName == null) return false;
        textureCode = entry.TextureCode;
        textureName = entry.TextureName;
        return true;
    }

    public bool TryGetBroadCategory(string token, out string broad)
    {
        broad = null;
        if (token == null || !tokens.TryGetValue(token, out TokenEntry entry) || entry.Broad == null) return false;
        broad = entry.Broad;
        return true;
    }
}
