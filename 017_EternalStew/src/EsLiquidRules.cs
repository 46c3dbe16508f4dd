/*
 * Decides whether item stacks are liquids, hold liquids or count as water, and turns a drainable
 * liquid into an EsResolvedLiquid with nutrition scaled to one litre. IsDisallowedLiquidIngredient
 * and CanDrainProvidedLiquid are quick yes/no gates. TryResolveProvidedLiquid pulls the contained
 * stack out through TryGetProvidedContent and passes it to TryResolveContent, which checks the
 * containable props, water status and satiety. Water is recognised by an exact code, then by a
 * substring of the code path, then by a liquidCode attribute, then by the stack's contents.
 * Per-litre nutrition comes from asking BlockMeal about a stack worth one litre and dividing back.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace EternalStew;

internal static class EsLiquidRules
{
    /// <summary>
    /// Exact matches, checked before the substring fallback in IsAcceptedWater(AssetLocation).
    /// </summary>
    private static readonly AssetLocation[] AcceptedWaterCodes =
    {
        new("game", "freshwater")
    };

    /// <summary>
    /// True for anything liquid-like: a container with content, a stack with containable props, a
    /// liquidCode attribute, or a code path naming a known liquid. A null stack or collectible is
    /// not disallowed.
    /// </summary>
    public static bool IsDisallowedLiquidIngredient(ItemStack stack)
    {
        if (stack?.Collectible == null)
        {
            return false;
        }

        ItemStack providedContent;
        // Only a container that holds something matches here; an empty container falls through to
        // the later checks.
        if (TryGetProvidedContent(stack, out providedContent))
        {
            return true;
        }

        WaterTightContainableProps props = BlockLiquidContainerBase.GetContainableProps(stack);
        if (props != null)
        {
            return true;
        }

        AssetLocation liquidCode;
        if (TryGetLiquidCode(stack, out liquidCode))
        {
            return true;
        }

        return IsKnownLiquidCode(stack.Collectible.Code);
    }

    public static bool CanDrainProvidedLiquid(ItemStack stack)
    {
        if (stack?.Collectible == null)
        {
            return false;
        }

        WaterTightContainableProps props = BlockLiquidContainerBase.GetContainableProps(stack);
        // A plain liquid portion, with props but no liquid interface, drains directly; an
        // ILiquidInterface collectible must instead be a container or a liquid source.
        if (props != null && stack.Collectible is not ILiquidInterface)
        {
            return true;
        }

        return stack.Collectible is BlockLiquidContainerBase
            || stack.Collectible is ILiquidSource;
    }

    public static bool TryResolveProvidedLiquid(
        IWorldAccessor world,
        ItemStack providerStack,
        out EsResolvedLiquid resolved)
    {
        resolved = null;
        // Drainability is checked first, so an ILiquidInterface that is neither container nor
        // source is rejected before its content is read.
        if (!CanDrainProvidedLiquid(providerStack)
            || !TryGetProvidedContent(providerStack, out ItemStack content))
        {
            return false;
        }

        return TryResolveContent(world, content, out resolved);
    }

    public static bool TryResolveContent(IWorldAccessor world, ItemStack content, out EsResolvedLiquid resolved)
    {
        resolved = null;
        if (content?.Collectible == null)
        {
            return false;
        }

        WaterTightContainableProps props = BlockLiquidContainerBase.GetContainableProps(content);
        // ItemsPerLitre must be positive because nutrition is later divided by a value derived
        // from it.
        if (props == null || !props.Containable || props.ItemsPerLitre <= 0f)
        {
            return false;
        }

        bool isWater = IsAcceptedWater(content);
        FoodNutritionProperties nutrition = ResolveEffectiveMealNutritionPerLitre(world, content, props);
        float satietyPerLitre = nutrition?.Satiety ?? 0f;
        // Rejects negligible, NaN or infinite satiety.
        bool hasUsefulSatiety = satietyPerLitre > 0.0001f && float.IsFinite(satietyPerLitre);

        // Water passes even with zero satiety; any other liquid needs useful satiety.
        if (!isWater && !hasUsefulSatiety)
        {
            return false;
        }

        resolved = new EsResolvedLiquid
        {
            ContentStack = EsBrothMixture.CloneSourceStack(content),
            ContainableProps = props,
            NutritionPerLitre = nutrition,
            IsWater = isWater
        };
        return true;
    }

    public static bool TryGetProvidedContent(ItemStack stack, out ItemStack content)
    {
        content = null;
        if (stack?.Collectible == null)
        {
            return false;
        }

        if (stack.Collectible is BlockLiquidContainerBase blockContainer)
        {
            content = blockContainer.GetContent(stack);
        }
        else if (stack.Collectible is ILiquidInterface liquidInterface)
        {
            content = liquidInterface.GetContent(stack);
        }
        else if (BlockLiquidContainerBase.GetContainableProps(stack) != null)
        {
            // A bare liquid portion is its own content, the same reference, which IsAcceptedWater
            // relies on to stop recursing.
            content = stack;
        }

        return content?.Collectible != null && content.StackSize > 0;
    }

    public static bool IsAcceptedWater(ItemStack stack)
    {
        if (stack == null)
        {
            return false;
        }

        if (IsAcceptedWater(stack.Collectible?.Code))
        {
            return true;
        }

        if (TryGetLiquidCode(stack, out AssetLocation liquidCode) && IsAcceptedWater(liquidCode))
        {
            return true;
        }

        // ReferenceEquals stops endless recursion when the content is the stack itself.
        return TryGetProvidedContent(stack, out ItemStack content)
            && !ReferenceEquals(content, stack)
            && IsAcceptedWater(content);
    }

    public static bool IsAcceptedWater(AssetLocation containableCode)
    {
        if (containableCode == null)
        {
            return false;
        }

        foreach (AssetLocation accepted in AcceptedWaterCodes)
        {
            if (containableCode.Equals(accepted))
            {
                return true;
            }
        }

        // Case-insensitive substring fallback, so salt and mineral water count as accepted water
        // too.
        string path = containableCode.Path ?? string.Empty;
        return Contains(path, "freshwater")
            || Contains(path, "saltwater")
            || Contains(path, "mineralwater")
            || Contains(path, "waterportion");
    }

    private static FoodNutritionProperties ResolveEffectiveMealNutritionPerLitre(
        IWorldAccessor world,
        ItemStack content,
        WaterTightContainableProps props)
    {
        if (world == null || content == null || props == null || props.ItemsPerLitre <= 0f)
        {
            return null;
        }

        try
        {
            // The clone keeps the StackSize change below off the caller's stack.
            ItemStack count = content.Clone();
            bool componentHasMealNutrients =
                props.NutritionPropsPerLitreWhenInMeal != null
                || props.NutritionPropsPerLitre != null
                || (content.Collectible.Attributes?["nutritionPropsWhenInMeal"]?.Exists == true);

            // A one-litre stack with 30 items per litre counts 30 nutrition units,
            // not one item of an already-litre-prorated liquid component.
            count.StackSize = componentHasMealNutrients
                ? Math.Max(1, (int)Math.Round(props.ItemsPerLitre, MidpointRounding.AwayFromZero))
                : 1;
            // Example: ItemsPerLitre 30 with meal nutrients gives StackSize 30 and unitsPerLitre
            // 1, so values pass through unchanged; without them StackSize is 1 and unitsPerLitre
            // 1/30, multiplying values by 30. ItemsPerLitre 0.4 rounds to 0, Max lifts it to 1,
            // unitsPerLitre 2.5.
            float unitsPerLitre = count.StackSize / props.ItemsPerLitre;
            if (unitsPerLitre <= 0f || !float.IsFinite(unitsPerLitre))
            {
                return null;
            }

            FoodNutritionProperties nutritionForUnits = BlockMeal.GetIngredientStackNutritionProperties(
                world,
                count,
                null);
            if (nutritionForUnits == null)
            {
                return null;
            }

            return new FoodNutritionProperties
            {
                FoodCategory = EsNutrientPoolSet.NormalizeCategory(nutritionForUnits.FoodCategory),
                Satiety = Math.Max(0f, FiniteOrZero(nutritionForUnits.Satiety / unitsPerLitre)),
                Health = FiniteOrZero(nutritionForUnits.Health / unitsPerLitre),
                Intoxication = FiniteOrZero(nutritionForUnits.Intoxication / unitsPerLitre),
                Psychedelic = FiniteOrZero(nutritionForUnits.Psychedelic / unitsPerLitre)
            };
        }
        catch
        {
            // Any failure in the lookup yields null, which TryResolveContent treats as zero
            // satiety.
            return null;
        }
    }

    private static bool TryGetLiquidCode(ItemStack stack, out AssetLocation liquidCode)
    {
        liquidCode = null;
        if (stack?.Collectible == null)
        {
            return false;
        }

        // A liquidCode on the stack's own attributes takes precedence over the collectible's.
        string value = stack.Attributes?.GetString("liquidCode")
            ?? stack.Collectible.Attributes?["liquidCode"]?.AsString();
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // A value without a domain takes the collectible's domain, or "game" when that is missing.
        liquidCode = AssetLocation.Create(value, stack.Collectible.Code?.Domain ?? "game");
        return liquidCode != null;
    }

    private static bool IsKnownLiquidCode(AssetLocation code)
    {
        if (code == null)
        {
            return false;
        }

        string path = code.Path ?? string.Empty;
        // Broad match: any path containing "liquid" counts.
        return Contains(path, "waterportion")
            || Contains(path, "honeyportion")
            || Contains(path, "milkportion")
            || Contains(path, "brothportion")
            || Contains(path, "syrup")
            || Contains(path, "wineportion")
            || Contains(path, "juiceportion")
            || Contains(path, "liquid");
    }

    private static float FiniteOrZero(float value)
    {
        return float.IsFinite(value) ? value : 0f;
    }

    private static bool Contains(string value, string needle)
    {
        // A null value makes the comparison null, which reads as false.
        return value?.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
