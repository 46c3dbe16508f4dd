using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace EternalStew;

/// <summary>
/// Builds a meal's visual descriptor from its stacks: their stored broad category and visual
/// token, weighted by visual weight, and a layout picked by the heaviest broad category.
/// </summary>
public static class EsVisualSelector
{
    public static EsVisualDescriptor BuildDescriptor(ItemStack[] stacks, bool hasBroth, bool rotten, AssetLocation brothTexture = null)
    {
        var merged = new Dictionary<string, (string broad, string token, AssetLocation source, float weight)>();
        foreach (ItemStack stack in stacks ?? Array.Empty<ItemStack>())
        {
            if (stack?.Collectible == null) continue;
            string broad = stack.Attributes.GetString(EsStewBalance.IngredientBroadCategoryKey, null);
            string token = stack.Attributes.GetString(EsStewBalance.IngredientVisualTokenKey, null);
            if (string.IsNullOrWhiteSpace(broad) && string.IsNullOrWhiteSpace(token)) continue;
            if (string.IsNullOrWhiteSpace(broad) && EsVisualTokenRegistry.Current.TryGetBroadCategory(token, out string tokenBroad)) broad = tokenBroad;
            string key = broad + "|" + token + "|" + stack.Collectible.Code;
            float weight = EsStewServingMath.GetVisualWeight(stack);
            merged[key] = merged.TryGetValue(key, out var known)
                ? (known.broad, known.token, known.source, known.weight + weight)
                : (broad, token, stack.Collectible.Code, weight);
        }

        EsVisualIngredient[] ingredients = merged.Values
            .OrderByDescending(v => v.weight)
            .Select(v => new EsVisualIngredient(v.broad, v.token, v.source, v.weight))
            .ToArray();
        return new EsVisualDescriptor(PickLayout(ingredients, hasBroth), hasBroth, rotten, ingredients, brothTexture);
    }

    /// <summary>
    /// Meat makes a meaty stew, eggs scrambled eggs, grain porridge, anything else a vegetable
    /// stew; broth alone is a soup.
    /// </summary>
    private static EsMealVisualLayout PickLayout(EsVisualIngredient[] ingredients, bool hasBroth)
    {
        if (ingredients.Length == 0) return hasBroth ? EsMealVisualLayout.Soup : EsMealVisualLayout.None;
        string heaviest = ingredients
            .GroupBy(i => i.BroadCategory, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Sum(i => i.Weight))
            .First().Key?.ToLowerInvariant();
        return heaviest switch
        {
            "meat" => EsMealVisualLayout.MeatyStew,
            "egg" => EsMealVisualLayout.ScrambledEggs,
            "grain" => EsMealVisualLayout.Porridge,
            _ => EsMealVisualLayout.VegetableStew
        };
    }
}
