/*
 * Describes how a meal should look: a layout, whether broth shows, whether it is rotten, an
 * optional broth texture and a list of weighted ingredients. Instances are immutable, and the
 * constructors clone any AssetLocation passed in, so later changes to the caller's objects do not
 * reach a descriptor. GetCacheKey condenses a descriptor into a string. SaveToAttributes and
 * FromAttributes move it in and out of an item stack's "esVisualDescriptor" subtree.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace EternalStew;

public sealed class EsVisualIngredient
{
    public string BroadCategory { get; }
    public string VisualToken { get; }
    public AssetLocation SourceCode { get; }
    public float Weight { get; }

    /// <summary>
    /// Null category or token strings become empty strings, so readers never need a null check on
    /// them.
    /// </summary>
    public EsVisualIngredient(string broadCategory, string visualToken, AssetLocation sourceCode, float weight)
    {
        BroadCategory = broadCategory ?? string.Empty;
        VisualToken = visualToken ?? string.Empty;
        SourceCode = sourceCode?.Clone();
        Weight = weight;
    }
}

public sealed class EsVisualDescriptor
{
    public const string AttributeKey = "esVisualDescriptor";
    public static readonly EsVisualDescriptor Empty = new EsVisualDescriptor(EsMealVisualLayout.None, false, false, Array.Empty<EsVisualIngredient>());

    public EsMealVisualLayout Layout { get; }
    public bool HasBroth { get; }
    public bool Rotten { get; }
    public EsVisualIngredient[] Ingredients { get; }
    public AssetLocation BrothTexture { get; }
    /// <summary>
    /// True when the meal is rotten, has broth or lists any ingredient. Empty fails this test, so
    /// saving it removes the attribute.
    /// </summary>
    public bool HasRenderableContents => Rotten || HasBroth || (Ingredients?.Length ?? 0) > 0;

    public EsVisualDescriptor(EsMealVisualLayout layout, bool hasBroth, bool rotten, EsVisualIngredient[] ingredients, AssetLocation brothTexture = null)
    {
        Layout = layout;
        HasBroth = hasBroth;
        Rotten = rotten;
        Ingredients = ingredients ?? Array.Empty<EsVisualIngredient>();
        BrothTexture = brothTexture?.Clone();
    }

    /// <summary>
    /// Ingredient weights are left out, so descriptors differing only in weight share a key. An
    /// example key is "layout|1|0|broth|cat:token:code", with one segment per ingredient in order.
    /// </summary>
    public string GetCacheKey()
    {
        string[] parts = new string[4 + Ingredients.Length];
        parts[0] = Layout.ToString();
        parts[1] = HasBroth ? "1" : "0";
        parts[2] = Rotten ? "1" : "0";
        parts[3] = BrothTexture?.ToShortString() ?? string.Empty;
        for (int i = 0; i < Ingredients.Length; i++)
        {
            var ingredient = Ingredients[i];
            parts[4 + i] = (ingredient?.BroadCategory ?? string.Empty) + ":" + (ingredient?.VisualToken ?? string.Empty) + ":" + (ingredient?.SourceCode?.ToShortString() ?? string.Empty);
        }
        return string.Join("|", parts);
    }

    public static EsVisualDescriptor FromAttributes(ITreeAttribute attrs)
    {
        var descriptorTree = attrs?.GetTreeAttribute(AttributeKey);
        if (descriptorTree == null) return null;
        int rawLayout = descriptorTree.GetInt("layout", -1);
        // A missing or out-of-range layout, anything outside 0–6, yields null rather than a
        // descriptor.
        if (rawLayout < 0 || rawLayout > 6) return null;
        int length = descriptorTree.GetInt("len", 0);
        var ingredients = new EsVisualIngredient[length];
        for (int i = 0; i < length; i++)
        {
            // Missing ingredient subtrees leave null slots, and GetCacheKey and SaveToAttributes
            // both tolerate them.
            if (descriptorTree[$"ingredient{i}"] is not ITreeAttribute ingredientTree) continue;
            string sourceCode = ingredientTree.GetString("sourceCode", null);
            AssetLocation source = string.IsNullOrWhiteSpace(sourceCode) ? null : new AssetLocation(sourceCode);
            ingredients[i] = new EsVisualIngredient(
                ingredientTree.GetString("broadCategory", null),
                ingredientTree.GetString("visualToken", null),
                source,
                ingredientTree.GetFloat("weight", 0f)
            );
        }
        string brothTexture = descriptorTree.GetString("brothTexture", null);
        return new EsVisualDescriptor(
            (EsMealVisualLayout)rawLayout,
            descriptorTree.GetBool("hasBroth", false),
            descriptorTree.GetBool("rotten", false),
            ingredients,
            string.IsNullOrWhiteSpace(brothTexture) ? null : new AssetLocation(brothTexture)
        );
    }

    public static void SaveToAttributes(ItemStack stack, EsVisualDescriptor descriptor)
    {
        if (stack == null) return;
        // Attributes that are absent, or are not a TreeAttribute, are replaced with a new
        // TreeAttribute before writing.
        var attrs = stack.Attributes as TreeAttribute;
        if (attrs == null)
        {
            attrs = new TreeAttribute();
            stack.Attributes = attrs;
        }
        if (descriptor == null || !descriptor.HasRenderableContents)
        {
            // Removing the key means FromAttributes later returns null rather than an empty
            // descriptor.
            attrs.RemoveAttribute(AttributeKey);
            return;
        }
        var descriptorTree = new TreeAttribute();
        descriptorTree.SetInt("layout", (int)descriptor.Layout);
        descriptorTree.SetBool("hasBroth", descriptor.HasBroth);
        descriptorTree.SetBool("rotten", descriptor.Rotten);
        descriptorTree.SetInt("len", descriptor.Ingredients?.Length ?? 0);
        if (descriptor.BrothTexture != null)
        {
            descriptorTree.SetString("brothTexture", descriptor.BrothTexture.ToShortString());
        }
        for (int i = 0; i < descriptor.Ingredients.Length; i++)
        {
            var ingredient = descriptor.Ingredients[i];
            var ingredientTree = new TreeAttribute();
            // Blank strings are not written; they read back as null, and the constructor turns
            // those back into empty strings.
            if (!string.IsNullOrWhiteSpace(ingredient?.BroadCategory)) ingredientTree.SetString("broadCategory", ingredient.BroadCategory);
            if (!string.IsNullOrWhiteSpace(ingredient?.VisualToken)) ingredientTree.SetString("visualToken", ingredient.VisualToken);
            if (ingredient?.SourceCode != null) ingredientTree.SetString("sourceCode", ingredient.SourceCode.ToShortString());
            ingredientTree.SetFloat("weight", ingredient?.Weight ?? 0f);
            descriptorTree[$"ingredient{i}"] = ingredientTree;
        }
        attrs[AttributeKey] = descriptorTree;
    }
}
