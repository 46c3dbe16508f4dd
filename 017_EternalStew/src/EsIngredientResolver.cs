/*
 * Load parses the rule asset into a fresh resolver and swaps it into Current, and Resolve then
 * walks that resolver's rules in file order for each stack. The initial Current has no rules, so
 * until Load runs every stack with a code is rejected with "no-rule"; a missing asset gives the
 * same result.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace EternalStew;

/// <summary>
/// Decides which items the pot takes, by the first matching rule of the asset
/// eternalstew:config/ingredientrules.json. A rule matches item codes ("*" at the end matches any
/// rest) and accepts with a broad category and visual token, or rejects with a reason.
/// </summary>
public sealed class EsIngredientResolver
{
    private const string AssetPath = "eternalstew:config/ingredientrules.json";

    private sealed class Rule
    {
        public string Id;
        public string Match;
        public bool Accept;
        public string Reason;
        public string Broad;
        public string Token;

        /// <summary>
        /// Match is compared with the full code including its domain, without regard to case:
        /// "game:meat-*" matches "game:meat-raw" by prefix, while "game:egg" needs the whole code
        /// to be equal.
        /// </summary>
        public bool Matches(AssetLocation code)
        {
            string full = code.ToString();
            return Match.EndsWith("*")
                ? full.StartsWith(Match.Substring(0, Match.Length - 1), StringComparison.OrdinalIgnoreCase)
                : full.Equals(Match, StringComparison.OrdinalIgnoreCase);
        }
    }

    private readonly List<Rule> rules = new();

    public static EsIngredientResolver Current { get; private set; } = new EsIngredientResolver();

    public static void Load(ICoreAPI api)
    {
        var resolver = new EsIngredientResolver();
        IAsset asset = api.Assets.TryGet(new AssetLocation(AssetPath));
        if (asset == null)
        {
            api.Logger.Warning("[EternalStew] No ingredient rules at {0}; no ingredient is accepted.", AssetPath);
        }
        else
        {
            JsonObject root = new JsonObject(Newtonsoft.Json.Linq.JToken.Parse(asset.ToText()));
            foreach (JsonObject entry in root["rules"].AsArray() ?? Array.Empty<JsonObject>())
            {
                string match = entry["match"].AsString(null);
                if (string.IsNullOrWhiteSpace(match)) continue;
                // A match without a domain gets "game:", so "bread-*" becomes "game:bread-*"; the
                // id falls back to the match text, and accept defaults to true.
                resolver.rules.Add(new Rule
                {
                    Id = entry["id"].AsString(match),
                    Match = match.Contains(':') ? match : "game:" + match,
                    Accept = entry["accept"].AsBool(true),
                    Reason = entry["reason"].AsString(null),
                    Broad = entry["broad"].AsString(null),
                    Token = entry["token"].AsString(null)
                });
            }
        }
        // Current is replaced only after the whole list is built, so the old rules stay in use
        // until then, and a parse exception above leaves them in place.
        Current = resolver;
    }

    public EsResolvedIngredient Resolve(ItemStack stack)
    {
        AssetLocation code = stack?.Collectible?.Code;
        if (code == null) return EsResolvedIngredient.Rejected("null-stack");
        foreach (Rule rule in rules)
        {
            if (!rule.Matches(code)) continue;
            // The first matching rule decides, so a narrow rule must come before a wildcard that
            // covers it; a null reason becomes "rule-accepted" or "rule-rejected".
            return rule.Accept
                ? EsResolvedIngredient.AcceptedMatch(rule.Reason ?? "rule-accepted", rule.Broad, rule.Token, rule.Id, AssetPath)
                : EsResolvedIngredient.Rejected(rule.Reason ?? "rule-rejected", rule.Id, AssetPath);
        }
        return EsResolvedIngredient.Rejected("no-rule");
    }
}
