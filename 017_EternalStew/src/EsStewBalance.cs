using System;
using EternalStew.Recipes;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace EternalStew;

/// <summary>
/// Central tunable constants and ingredient helpers for the stew overhaul.
/// </summary>
public static class EsStewBalance
{
    /// <summary>
    /// Legacy quantity constant retained for reading old saved stew data that used
    /// integer serving counts.
    /// </summary>
    public const float LegacyIngredientUnitsPerServing = 2f;

    /// <summary>
    /// Litres of broth counted as one solid content unit.
    /// </summary>
    public const float BrothLitresPerSolidContentUnit = 0.078125f;

    /// <summary>
    /// Solid content units removed for each cooling-perish threshold crossed.
    /// </summary>
    public const float CoolingLossSolidContentUnits = 2f;

    /// <summary>
    /// Fraction of ingredient nutrients that infuse into the broth when liquid
    /// is present.  The remaining 90% is held in the solid portion of the stew.
    /// </summary>
    public const float SolidNutritionInfusionFraction = 0.10f;

    /// <summary>
    /// Litres of broth-only content allowed per bowl.
    /// </summary>
    public const float BrothOnlyMaxLitresPerBowl = 1.0f;

    /// <summary>
    /// Minimum litres of base liquid.
    /// </summary>
    public const float BrothFloorLitres = 0.5f;

    /// <summary>Litres of broth a new starter gets on creation.</summary>
    public const float StarterBrothLitres = 1.0f;

    /// <summary>
    /// Fraction of a donor's age that can transfer into a starter.
    /// </summary>
    public const float StarterMaturityTransferFraction = 0.50f;

    /// <summary>
    /// Upper bound on useful donor age for the starter maturity transfer.
    /// </summary>
    public const float StarterMaxUsefulAgeMonths = 18.5f;

    /// <summary>Maximum spoilage level accepted on reintegration.</summary>
    public const float MaxReintegrationSpoilageLevel = 0.25f;

    /// <summary>Stack attribute holding the resolved ingredient's broad category.</summary>
    public const string IngredientBroadCategoryKey = "es_ingBroadCategory";

    /// <summary>Stack attribute holding the resolved ingredient's visual token.</summary>
    public const string IngredientVisualTokenKey = "es_ingVisualToken";

    /// <summary>
    /// Returns the larger of the destination's own age and half the donor's age, with the donor
    /// capped at the useful maximum. Example: destination 100 h, donor 1000 h, cap 600 h gives
    /// max(100, 600 * 0.5) = 300 h.
    /// </summary>
    public static float ComputeStarterMaturityFloorHours(
        float destinationAgeHours,
        float donorAgeHours,
        float maximumUsefulAgeHours)
    {
        // Negative, NaN or infinite inputs count as zero, so the result is never below zero and
        // never non-finite.
        destinationAgeHours = float.IsFinite(destinationAgeHours) ? Math.Max(0, destinationAgeHours) : 0;
        donorAgeHours = float.IsFinite(donorAgeHours) ? Math.Max(0, donorAgeHours) : 0;
        maximumUsefulAgeHours = float.IsFinite(maximumUsefulAgeHours) ? Math.Max(0, maximumUsefulAgeHours) : 0;
        float cappedTransfer = Math.Min(donorAgeHours, maximumUsefulAgeHours) * StarterMaturityTransferFraction;
        return Math.Max(destinationAgeHours, cappedTransfer);
    }

    /// <summary>
    /// Thin wrapper that discards the resolved ingredient and keeps only the nutrition and reason
    /// code.
    /// </summary>
    public static bool TryResolveMealNutrition(
        ItemStack stack,
        IWorldAccessor world,
        EntityAgent? eater,
        out FoodNutritionProperties? props,
        out string reasonCode)
    {
        return TryResolveStewIngredient(stack, world, eater, out props, out _, out reasonCode);
    }

    /// <summary>
    /// Accepts an ingredient only when the resolver accepts it and one item of it yields
    /// non-negative health and some positive satiety or health. The reason code is "ok" on success
    /// and names the first failed check otherwise.
    /// </summary>
    public static bool TryResolveStewIngredient(
        ItemStack stack,
        IWorldAccessor world,
        EntityAgent? eater,
        out FoodNutritionProperties? props,
        out EsResolvedIngredient resolved,
        out string reasonCode)
    {
        // Outputs are set before any early return so callers always get defined values, starting
        // as a "null-stack" rejection.
        props = null;
        resolved = EsResolvedIngredient.Rejected("null-stack");
        reasonCode = resolved.ReasonCode;
        if (stack == null || stack.StackSize <= 0 || stack.Collectible == null)
            return false;
        resolved = EsIngredientResolver.Current.Resolve(stack);
        if (resolved == null || !resolved.Accepted)
        {
            reasonCode = resolved?.ReasonCode ?? "not-accepted";
            return false;
        }
        // Nutrition is read from a one-item clone so the result is per item and the caller's stack
        // is not touched.
        var probe = stack.Clone();
        probe.StackSize = 1;
        if (world == null) { reasonCode = "no-world"; return false; }
        props = BlockMeal.GetIngredientStackNutritionProperties(world, probe, eater);
        if (props == null) { reasonCode = "no-nutrition"; return false; }
        // Any negative health rejects the ingredient even when its satiety is positive.
        if (props.Health < 0) { reasonCode = "harmful"; return false; }
        if (props.Satiety <= 0 && props.Health <= 0) { reasonCode = "no-nutrition"; return false; }
        reasonCode = "ok"; return true;
    }

    /// <summary>
    /// Writes the category and visual token only for an accepted result; a null or rejected result
    /// removes both keys.
    /// </summary>
    public static void ApplyResolvedMetadata(ItemStack? stack, EsResolvedIngredient? resolved)
    {
        if (stack == null) return;
        var attrs = EnsureAttributes(stack);
        SetOptionalString(attrs, IngredientBroadCategoryKey, resolved?.Accepted == true ? resolved.BroadCategory : null);
        SetOptionalString(attrs, IngredientVisualTokenKey, resolved?.Accepted == true ? resolved.VisualToken : null);
    }

    /// <summary>
    /// Fills only the keys that are blank on the target, so metadata already on the target wins.
    /// Nothing is written when the source has neither value.
    /// </summary>
    public static void CopyResolvedMetadata(ItemStack? source, ItemStack? target)
    {
        if (source?.Attributes == null || target == null) return;
        var broad = source.Attributes.GetString(IngredientBroadCategoryKey, null);
        var token = source.Attributes.GetString(IngredientVisualTokenKey, null);
        if (string.IsNullOrWhiteSpace(broad) && string.IsNullOrWhiteSpace(token)) return;
        var attrs = EnsureAttributes(target);
        if (string.IsNullOrWhiteSpace(attrs.GetString(IngredientBroadCategoryKey, null)))
            SetOptionalString(attrs, IngredientBroadCategoryKey, broad);
        if (string.IsNullOrWhiteSpace(attrs.GetString(IngredientVisualTokenKey, null)))
            SetOptionalString(attrs, IngredientVisualTokenKey, token);
    }

    private static ITreeAttribute EnsureAttributes(ItemStack stack)
    {
        if (stack.Attributes != null) return stack.Attributes;
        var tree = new TreeAttribute();
        stack.Attributes = tree;
        return tree;
    }

    /// <summary>
    /// A blank value removes the key rather than storing an empty string.
    /// </summary>
    private static void SetOptionalString(ITreeAttribute? attrs, string key, string? value)
    {
        if (attrs == null || string.IsNullOrWhiteSpace(key)) return;
        if (string.IsNullOrWhiteSpace(value)) attrs.RemoveAttribute(key);
        else attrs.SetString(key, value);
    }
}
