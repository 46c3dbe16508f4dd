/*
 * Merges and samples the weighted ingredient lists that decide which items are drawn in a stew,
 * and reads and writes serving stacks to tree attributes. Each catalog entry is a one-item stack
 * whose "es_visualWeight" attribute carries its share. Where that attribute is absent, the stack
 * size stands in for it. BlendVisualCatalog merges entries that share a key from
 * GetServingStackKey and keeps the heaviest. CreateVisualCatalogFromLegacy converts old
 * portion-based contents into that form. SelectVisualIngredients then draws from a catalog at
 * random, in proportion to weight, and ScaleVisualCatalog multiplies every weight by one factor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace EternalStew;

public static class EsStewServingMath
{
    private const string PortionKey = "es_portion";
    private const string VisualWeightKey = "es_visualWeight";

    /// <summary>
    /// Returns a new array of clones, with "transitionstate" removed from each, so the caller's
    /// stacks are never changed. Null entries stay null, and a null or empty input gives an empty
    /// array.
    /// </summary>
    public static ItemStack[] CloneStacks(ItemStack[] stacks)
    {
        if (stacks == null || stacks.Length == 0) return Array.Empty<ItemStack>();
        var clone = new ItemStack[stacks.Length];
        for (int i = 0; i < stacks.Length; i++)
        {
            clone[i] = stacks[i]?.Clone();
            StripSpoilageMetadata(clone[i]);
        }
        return clone;
    }

    /// <summary>
    /// Existing entries count by their stored weight. Additions count by stack size unless they
    /// carry an explicit weight. For example, carrots at weight 2 plus an added stack of 3 carrots
    /// give a carrot weight of 5. Only the heaviest maxStacks keys are kept, and at least one is
    /// kept even if maxStacks is 0 or less.
    /// </summary>
    public static ItemStack[] BlendVisualCatalog(ItemStack[] existing, IEnumerable<ItemStack> additions, int maxStacks = 16)
    {
        var weights = new Dictionary<string, float>(StringComparer.Ordinal);
        var templates = new Dictionary<string, ItemStack>(StringComparer.Ordinal);
        void accumulate(IEnumerable<ItemStack> stacks, bool useStackSize)
        {
            if (stacks == null) return;
            foreach (var stack in stacks)
            {
                if (stack == null || stack.Collectible == null || stack.StackSize <= 0) continue;
                string key = GetServingStackKey(stack);
                bool hasExplicitWeight = stack.Attributes?.HasAttribute(VisualWeightKey) == true;
                // A missing weight attribute already falls back to stack size inside
                // GetVisualWeight, so this test matters only for stacks that do carry one.
                float weight = useStackSize && !hasExplicitWeight ? stack.StackSize : GetVisualWeight(stack);
                if (weight <= 0.0001f) continue;
                weights[key] = weights.TryGetValue(key, out float existingWeight) ? existingWeight + weight : weight;
                // The first stack seen for a key becomes its template, and later matches only add
                // weight.
                if (!templates.ContainsKey(key))
                {
                    var clone = stack.Clone();
                    StripSpoilageMetadata(clone);
                    clone.StackSize = 1;
                    templates[key] = clone;
                }
            }
        }
        accumulate(existing, false);
        accumulate(additions, true);
        return weights
            .OrderByDescending(entry => entry.Value)
            .Take(Math.Max(1, maxStacks))
            .Select(entry =>
            {
                var stack = templates[entry.Key].Clone();
                SetVisualWeight(stack, entry.Value);
                stack.StackSize = 1;
                return stack;
            })
            .ToArray();
    }

    public static ItemStack[] CreateVisualCatalogFromLegacy(ItemStack[] legacyContents, float servingMultiplier)
    {
        if (legacyContents == null || legacyContents.Length == 0) return Array.Empty<ItemStack>();
        var catalog = new List<ItemStack>();
        for (int i = 0; i < legacyContents.Length; i++)
        {
            var stack = legacyContents[i];
            if (stack == null || stack.Collectible == null) continue;
            var clone = stack.Clone();
            StripSpoilageMetadata(clone);
            // The floor of 0.05 keeps every legacy ingredient in the catalog. For example, portion
            // 0.5 with multiplier 2 gives 1.0, while multiplier 0 gives 0.05 instead of dropping
            // it.
            float portion = Math.Max(0.05f, GetLegacyPortion(stack) * Math.Max(0f, servingMultiplier));
            clone.Attributes?.RemoveAttribute(PortionKey);
            clone.StackSize = 1;
            SetVisualWeight(clone, portion);
            catalog.Add(clone);
        }
        // Blending merges legacy duplicates that share a key, and only the 16 heaviest keys are
        // kept.
        return BlendVisualCatalog(catalog.ToArray(), null);
    }

    /// <summary>
    /// Picks up to maxStacks distinct entries without replacement, each draw weighted by the
    /// entries still in the pool. Every weight is floored at 0.001 so that zero-weight entries can
    /// still be picked.
    /// </summary>
    public static ItemStack[] SelectVisualIngredients(IWorldAccessor world, ItemStack[] catalog, int maxStacks = 4)
    {
        if (catalog == null || catalog.Length == 0 || maxStacks <= 0) return Array.Empty<ItemStack>();
        var pool = catalog.Where(stack => stack != null && stack.Collectible != null).Select(stack => stack.Clone()).ToList();
        var selected = new List<ItemStack>();
        while (pool.Count > 0 && selected.Count < maxStacks)
        {
            float totalWeight = pool.Sum(stack => Math.Max(0.001f, GetVisualWeight(stack)));
            // With no world the roll is 0, so the first pool entry always wins and selection
            // follows catalog order.
            double roll = (world?.Rand.NextDouble() ?? 0.0) * totalWeight;
            int pickedIndex = 0;
            for (int i = 0; i < pool.Count; i++)
            {
                roll -= Math.Max(0.001f, GetVisualWeight(pool[i]));
                // Subtracting weights until the roll reaches zero finds the entry whose range
                // holds it. If rounding leaves the roll above zero, index 0 is taken.
                if (roll <= 0)
                {
                    pickedIndex = i;
                    break;
                }
            }
            selected.Add(pool[pickedIndex]);
            pool.RemoveAt(pickedIndex);
        }
        return selected.ToArray();
    }

    public static ItemStack[] ScaleVisualCatalog(ItemStack[] catalog, float factor)
    {
        // A factor at or below 0.0001 empties the catalog instead of keeping near-zero entries.
        if (catalog == null || catalog.Length == 0 || factor <= 0.0001f)
        {
            return Array.Empty<ItemStack>();
        }

        var scaled = new List<ItemStack>();
        for (int i = 0; i < catalog.Length; i++)
        {
            var stack = catalog[i];
            if (stack == null) continue;
            // For example, weight 3 scaled by 0.5 gives 1.5; results at or below 0.0001 are
            // dropped.
            float weight = GetVisualWeight(stack) * factor;
            if (weight <= 0.0001f) continue;
            var clone = stack.Clone();
            SetVisualWeight(clone, weight);
            clone.StackSize = 1;
            scaled.Add(clone);
        }
        return scaled.ToArray();
    }

    public static float GetVisualWeight(ItemStack stack)
    {
        // Falls back to stack size, clamped at zero, when the weight is missing; a null stack
        // reads as 0.
        if (stack?.Attributes == null) return Math.Max(0f, stack?.StackSize ?? 0);
        return stack.Attributes.GetFloat(VisualWeightKey, Math.Max(0f, stack.StackSize));
    }

    public static void SetVisualWeight(ItemStack stack, float weight)
    {
        if (stack == null) return;
        stack.Attributes ??= new TreeAttribute();
        // Negative weights are stored as 0, so weights written here are never negative.
        stack.Attributes.SetFloat(VisualWeightKey, Math.Max(0f, weight));
    }

    /// <summary>
    /// Without an "es_portion" attribute, the stack size is the portion.
    /// </summary>
    public static float GetLegacyPortion(ItemStack stack) => stack == null
        ? 0f
        : stack.Attributes?.GetFloat(PortionKey, stack.StackSize) ?? stack.StackSize;

    public static void StripSpoilageMetadata(ItemStack stack)
    {
        stack?.Attributes?.RemoveAttribute("transitionstate");
    }

    public static void StripSpoilageMetadata(ItemStack[] stacks)
    {
        if (stacks == null) return;
        for (int i = 0; i < stacks.Length; i++)
        {
            StripSpoilageMetadata(stacks[i]);
        }
    }

    /// <summary>
    /// The result keeps the stored "len" length. Slots whose "item{i}" subtree is missing stay
    /// null, so callers must expect null entries.
    /// </summary>
    public static ItemStack[] DeserializeServingStacks(ITreeAttribute tree, IWorldAccessor world)
    {
        if (tree == null) return Array.Empty<ItemStack>();
        int length = tree.GetInt("len", 0);
        if (length <= 0) return Array.Empty<ItemStack>();
        var stacks = new ItemStack[length];
        for (int i = 0; i < length; i++)
        {
            if (tree[$"item{i}"] is not TreeAttribute itemTree) continue;
            var stack = itemTree.GetItemstack("stack", null);
            stack?.ResolveBlockOrItem(world);
            StripSpoilageMetadata(stack);
            stacks[i] = stack;
        }
        return stacks;
    }

    /// <summary>
    /// Writes the layout that DeserializeServingStacks reads: a "len" count plus one "item{i}"
    /// subtree holding a "stack" entry per index.
    /// </summary>
    public static void WriteServingStacks(TreeAttribute intoTree, ItemStack[] stacks)
    {
        if (intoTree == null) return;
        int length = stacks?.Length ?? 0;
        intoTree.SetInt("len", length);
        for (int i = 0; i < length; i++)
        {
            var itemTree = new TreeAttribute();
            itemTree.SetItemstack("stack", stacks[i]);
            intoTree[$"item{i}"] = itemTree;
        }
    }

    /// <summary>
    /// Builds the merge key from the item code and a JSON form of its attributes, so stacks that
    /// differ only in weight, portion or the two "es_ing" tags share a key. The attributes are
    /// cloned first, so the stack itself keeps those entries. A null stack gives an empty key.
    /// </summary>
    public static string GetServingStackKey(ItemStack stack)
    {
        if (stack == null) return string.Empty;
        string code = stack.Collectible?.Code?.ToString() ?? stack.Block?.Code?.ToString() ?? string.Empty;
        string attrKey = string.Empty;
        if (stack.Attributes is TreeAttribute treeAttr)
        {
            var copy = treeAttr.Clone() as TreeAttribute ?? new TreeAttribute();
            copy.RemoveAttribute(PortionKey);
            copy.RemoveAttribute(VisualWeightKey);
            copy.RemoveAttribute("es_ingBroadCategory");
            copy.RemoveAttribute("es_ingVisualToken");
            attrKey = copy.ToJsonToken()?.ToString() ?? string.Empty;
        }
        else if (stack.Attributes != null)
        {
            attrKey = stack.Attributes.ToJsonToken()?.ToString() ?? string.Empty;
        }
        return code + "|" + attrKey;
    }
}
