/*
 * Decides whether a held prepared meal or pie can be taken in, and if so measures one serving's
 * worth of it. The flow first rejects stew bowls, uncooked pies, empty, spoiled or rotten contents
 * and bad multipliers. It then splits contents into liquids and solids and builds an
 * EsPreparedMealContribution from them. Every failure returns false with a short reason code in
 * the out parameter, and "ok" only comes with a filled contribution. Work is done on a one-item
 * clone of the held stack.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace EternalStew;

internal static class EsPreparedMealResolver
{
    /// <summary>
    /// A quick pre-check only. Passing it does not mean TryResolve will succeed.
    /// </summary>
    public static bool IsCandidate(ItemStack stack)
    {
        return stack?.Collectible is IBlockMealContainer && !IsEternalStewBowl(stack);
    }

    public static bool TryResolve(
        IWorldAccessor world,
        ItemSlot sourceSlot,
        EntityAgent eater,
        out EsPreparedMealContribution contribution,
        out string reasonCode)
    {
        contribution = null;
        reasonCode = "not-prepared-meal";

        var original = sourceSlot?.Itemstack;
        if (world == null || !(original?.Collectible is IBlockMealContainer)) return false;
        if (IsEternalStewBowl(original))
        {
            reasonCode = "eternal-stew-bowl";
            return false;
        }

        // Cloned and set to one item so slicing and slot lookups below work on a copy of the held
        // stack.
        var container = original.Clone();
        container.StackSize = 1;
        var result = new EsPreparedMealContribution();

        // The state checked is the pie block's own state; only "perfect" and "charred", in any
        // letter case, count as cooked.
        if (container.Collectible is BlockPie pieBlock)
        {
            var state = pieBlock.State ?? string.Empty;
            if (!state.Equals("perfect", StringComparison.OrdinalIgnoreCase) &&
                !state.Equals("charred", StringComparison.OrdinalIgnoreCase))
            {
                reasonCode = "not-cooked";
                return false;
            }

            var pie = container.Clone();
            // From here the slice replaces the pie as the container, so its contents and nutrition
            // are what get measured below.
            var slice = BlockPie.TakeSlice(ref pie);
            if (slice == null)
            {
                reasonCode = "empty";
                return false;
            }
            slice.StackSize = 1;
            container = slice;
            result.Kind = EsPreparedMealKind.PieSlice;
            // A fixed quarter of the slice's content amounts is transferred.
            result.SourceServings = 0.25f;
        }
        else
        {
            var mealContainer = (IBlockMealContainer)container.Collectible;
            float servings;
            try { servings = mealContainer.GetQuantityServings(world, container); }
            catch { reasonCode = "invalid-container"; return false; }
            // Rejects NaN, infinite, and near-zero serving counts.
            if (!float.IsFinite(servings) || servings <= 0.0001f)
            {
                reasonCode = "empty";
                return false;
            }
            result.Kind = EsPreparedMealKind.MealServing;
            // At most one serving is taken. A bowl of 3 servings gives 1, and one of 0.4 gives
            // 0.4; this value becomes the transfer fraction below.
            result.SourceServings = Math.Min(1f, servings);
        }

        var container2 = container.Collectible as IBlockMealContainer;
        ItemStack[] allContents;
        string recipeCode;
        try
        {
            // A null content array is treated as empty. Any exception from the container is
            // reported as invalid-container.
            allContents = container2?.GetNonEmptyContents(world, container) ?? Array.Empty<ItemStack>();
            recipeCode = container2?.GetRecipeCode(world, container);
        }
        catch
        {
            reasonCode = "invalid-container";
            return false;
        }
        if (allContents.Length == 0)
        {
            reasonCode = "empty";
            return false;
        }

        // The worst perish level among all contents decides: above 0.25, such as 0.3, is too
        // spoiled, while exactly 0.25 still passes.
        if (!TryGetHighestPerishTransitionLevel(world, sourceSlot.Inventory, allContents, out var perishTransitionLevel))
        {
            reasonCode = "invalid-spoilage-data";
            return false;
        }
        if (perishTransitionLevel > 0.25f)
        {
            reasonCode = "too-spoiled";
            return false;
        }
        try
        {
            if (MealMeshCache.ContentsRotten(allContents))
            {
                reasonCode = "rotten";
                return false;
            }
        }
        catch { reasonCode = "invalid-container"; return false; }

        var mealSlot = new DummySlot(container, sourceSlot.Inventory);
        var nutritionMul = 1f;
        var healthMul = 1f;
        if (container.Collectible is BlockMeal meal)
        {
            try
            {
                // Index 0 is read as the nutrition multiplier and index 1 as the health
                // multiplier. Each stays 1 when the array is null or too short.
                var multipliers = meal.GetNutritionHealthMul(null, mealSlot, eater);
                if (multipliers != null && multipliers.Length > 0) nutritionMul = multipliers[0];
                if (multipliers != null && multipliers.Length > 1) healthMul = multipliers[1];
            }
            catch { reasonCode = "invalid-nutrition"; return false; }
            if (!float.IsFinite(nutritionMul) || !float.IsFinite(healthMul))
            {
                reasonCode = "invalid-nutrition";
                return false;
            }
        }
        // Contents are multiplied by stack size only when the container has no recipe code.
        var multiplyWithStackSize = string.IsNullOrEmpty(recipeCode);

        var solidRepresentations = new List<ItemStack>();
        var liquidRepresentations = new List<ItemStack>();
        for (var i = 0; i < allContents.Length; i++)
        {
            var content = allContents[i];
            if (content == null || content.Collectible == null || content.StackSize <= 0) continue;
            // Stacks with containable liquid properties are treated as broth; everything else
            // counts as solid.
            if (BlockLiquidContainerBase.GetContainableProps(content) != null) liquidRepresentations.Add(content);
            else solidRepresentations.Add(content);
        }

        // Solids run first, and the first failure from either step passes its reason code straight
        // out.
        if (!TryAddSolidContribution(world, mealSlot, eater, solidRepresentations, result.SourceServings,
            multiplyWithStackSize, nutritionMul, healthMul, result, out reasonCode)) return false;
        if (!TryAddLiquidContribution(world, mealSlot, eater, liquidRepresentations, result.SourceServings,
            multiplyWithStackSize, nutritionMul, healthMul, result, out reasonCode)) return false;

        // A meal of only broth is refused, even when it is nourishing.
        if (result.SolidContentUnits <= 0.0001f)
        {
            reasonCode = "no-solid-content";
            return false;
        }
        // Negative total health rejects the meal even if each part passed its own check.
        if (result.TotalHealth < 0f)
        {
            reasonCode = "harmful";
            return false;
        }
        // Needs some satiety or some health; intoxication or psychedelic value alone is not
        // enough.
        if (result.TotalSatiety <= 0.0001f && result.TotalHealth <= 0.0001f)
        {
            reasonCode = "no-nutrition";
            return false;
        }

        contribution = result;
        reasonCode = "ok";
        return true;
    }

    /// <summary>
    /// Returns false on any exception or any non-finite level. Contents without a perish state are
    /// skipped and count as fresh. The levels read are clamped at zero before taking the maximum.
    /// </summary>
    private static bool TryGetHighestPerishTransitionLevel(
        IWorldAccessor world,
        InventoryBase inventory,
        ItemStack[] contents,
        out float highestLevel)
    {
        highestLevel = 0f;
        if (world == null || contents == null) return false;

        try
        {
            for (var i = 0; i < contents.Length; i++)
            {
                var content = contents[i];
                if (content?.Collectible == null) continue;

                // A non-finite transition level is reported as invalid data
                // instead of being treated as fresh.
                var state = content.Collectible.UpdateAndGetTransitionState(
                    world,
                    new DummySlot(content, inventory),
                    EnumTransitionType.Perish);
                if (state == null) continue;
                if (!float.IsFinite(state.TransitionLevel)) return false;
                highestLevel = Math.Max(highestLevel, Math.Max(0f, state.TransitionLevel));
            }
        }
        catch
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Nutrition from all solids is added scaled by the transfer fraction. Solid units are then
    /// counted per stack and filed under the category of a single item. An empty list succeeds
    /// without changing anything.
    /// </summary>
    private static bool TryAddSolidContribution(
        IWorldAccessor world,
        ItemSlot mealSlot,
        EntityAgent eater,
        List<ItemStack> contents,
        float transferFraction,
        bool multiplyWithStackSize,
        float nutritionMul,
        float healthMul,
        EsPreparedMealContribution contribution,
        out string reasonCode)
    {
        reasonCode = "ok";
        if (contents.Count == 0) return true;

        FoodNutritionProperties[] props;
        try
        {
            props = BlockMeal.GetContentNutritionProperties(
                world,
                mealSlot,
                contents.ToArray(),
                eater,
                multiplyWithStackSize,
                nutritionMul,
                healthMul) ?? Array.Empty<FoodNutritionProperties>();
        }
        catch { reasonCode = "invalid-nutrition"; return false; }
        for (var i = 0; i < props.Length; i++)
        {
            var p = props[i];
            if (p == null) continue;
            if (!HasFiniteNutrition(p)) { reasonCode = "invalid-nutrition"; return false; }
            if (p.Health < 0f) { reasonCode = "harmful"; return false; }
            // The transfer fraction is the nutrition multiplier here, and no solid units are
            // added; those come from the loop below.
            contribution.SolidNutrition.AddNutritionMass(p, transferFraction);
        }

        for (var i = 0; i < contents.Count; i++)
        {
            var content = contents[i];
            // Stack size times the transfer fraction; a stack of 4 taken at 0.25 gives 1 unit.
            var effectiveUnits = Math.Max(0f, content.StackSize * transferFraction);
            if (!float.IsFinite(effectiveUnits) || effectiveUnits <= 0.0001f) continue;

            var representative = content.Clone();
            representative.StackSize = 1;

            FoodNutritionProperties nutrition = null;
            try
            {
                // Lookup failures are swallowed, so the units then go to the Unknown pool instead
                // of failing the meal.
                nutrition = BlockMeal.GetIngredientStackNutritionProperties(world, representative, eater);
            }
            catch
            {
            }

            var category = EsNutrientPoolSet.NormalizeCategory(nutrition?.FoodCategory ?? EnumFoodCategory.Unknown);
            contribution.SolidNutrition.Get(category).SolidContentUnits += effectiveUnits;

            EsResolvedIngredient resolved;
            try { resolved = EsIngredientResolver.Current.Resolve(content); }
            catch { resolved = null; }
            // Pie slices get a crust visual when the ingredient resolver does not accept the
            // content.
            if (resolved?.Accepted != true && contribution.Kind == EsPreparedMealKind.PieSlice)
            {
                resolved = TryResolvePieCrustVisual(content);
            }
            if (resolved?.Accepted == true)
            {
                var visual = content.Clone();
                visual.StackSize = 1;
                EsStewBalance.ApplyResolvedMetadata(visual, resolved);
                EsStewServingMath.StripSpoilageMetadata(visual);
                // Each accepted visual is a one-item stack with spoilage data stripped, weighted
                // by the effective units it stands for.
                EsStewServingMath.SetVisualWeight(visual, effectiveUnits);
                contribution.VisualIngredients.Add(visual);
            }
        }

        return true;
    }

    /// <summary>
    /// Each liquid must be containable with a positive items-per-litre and must resolve through
    /// EsLiquidRules, or the whole meal is refused. Its litres and nutrition are then added to the
    /// broth.
    /// </summary>
    private static bool TryAddLiquidContribution(
        IWorldAccessor world,
        ItemSlot mealSlot,
        EntityAgent eater,
        List<ItemStack> contents,
        float transferFraction,
        bool multiplyWithStackSize,
        float nutritionMul,
        float healthMul,
        EsPreparedMealContribution contribution,
        out string reasonCode)
    {
        reasonCode = "ok";
        for (var i = 0; i < contents.Count; i++)
        {
            var content = contents[i];
            var containable = BlockLiquidContainerBase.GetContainableProps(content);
            if (containable == null || containable.ItemsPerLitre <= 0f) { reasonCode = "unsupported-liquid"; return false; }

            EsResolvedLiquid resolvedLiquid;
            try
            {
                if (!EsLiquidRules.TryResolveContent(world, content, out resolvedLiquid))
                {
                    reasonCode = "unsupported-liquid";
                    return false;
                }
            }
            catch { reasonCode = "unsupported-liquid"; return false; }

            // Example: 100 items at 100 items per litre with fraction 0.5 gives 0.5 litres.
            var litres = content.StackSize / containable.ItemsPerLitre * transferFraction;
            if (!float.IsFinite(litres) || litres <= 0.0001f) continue;
            FoodNutritionProperties[] props;
            try
            {
                props = BlockMeal.GetContentNutritionProperties(
                    world,
                    mealSlot,
                    new[] { content },
                    eater,
                    multiplyWithStackSize,
                    nutritionMul,
                    healthMul) ?? Array.Empty<FoodNutritionProperties>();
            }
            catch { reasonCode = "invalid-nutrition"; return false; }

            var nutrition = new EsNutrientPool
            {
                Category = EsNutrientPoolSet.NormalizeCategory(resolvedLiquid?.NutritionPerLitre?.FoodCategory ?? EnumFoodCategory.Unknown)
            };
            for (var j = 0; j < props.Length; j++)
            {
                var p = props[j];
                if (p == null) continue;
                if (!HasFiniteNutrition(p)) { reasonCode = "invalid-nutrition"; return false; }
                if (p.Health < 0f) { reasonCode = "harmful"; return false; }
                // The category starts from the resolved liquid's per-litre data and is replaced by
                // each props entry, so the last non-null entry decides.
                nutrition.Category = EsNutrientPoolSet.NormalizeCategory(p.FoodCategory);
                nutrition.Satiety += p.Satiety * transferFraction;
                nutrition.Health += p.Health * transferFraction;
                nutrition.Intoxication += p.Intoxication * transferFraction;
                nutrition.Psychedelic += p.Psychedelic * transferFraction;
            }

            // Only when the game reports no nutrition for the liquid is the per-litre nutrition
            // used, multiplied by litres instead of by the transfer fraction.
            if (props.Length == 0 && resolvedLiquid?.NutritionPerLitre != null)
            {
                nutrition.Satiety = resolvedLiquid.NutritionPerLitre.Satiety * litres;
                nutrition.Health = resolvedLiquid.NutritionPerLitre.Health * litres;
                nutrition.Intoxication = resolvedLiquid.NutritionPerLitre.Intoxication * litres;
                nutrition.Psychedelic = resolvedLiquid.NutritionPerLitre.Psychedelic * litres;
            }

            contribution.Broth.AddNutritionMass(content, litres, nutrition);
        }

        return true;
    }

    /// <summary>
    /// Accepts only contents whose "inPieProperties" part type is "Crust" in any letter case. The
    /// result is tagged with fixed rule and source ids.
    /// </summary>
    private static EsResolvedIngredient TryResolvePieCrustVisual(ItemStack content)
    {
        var partType = content?.ItemAttributes?["inPieProperties"]?["partType"]?.AsString(null);
        if (!"Crust".Equals(partType, StringComparison.OrdinalIgnoreCase)) return null;

        var grainType = content.Collectible.Variant?["type"];
        var token = ResolvePieCrustVisualToken(grainType);
        return EsResolvedIngredient.AcceptedMatch(
            "prepared-pie-crust", "grain", token, "pie-crust", "prepared-meal");
    }

    /// <summary>
    /// Builds "grain." plus the trimmed, lower-cased type, so "Rye" gives "grain.rye". The token is
    /// kept only if the registry files it under the broad category grain; otherwise it falls back
    /// to "grain.generic".
    /// </summary>
    private static string ResolvePieCrustVisualToken(string grainType)
    {
        if (!string.IsNullOrWhiteSpace(grainType))
        {
            var candidate = "grain." + grainType.Trim().ToLowerInvariant();
            if (EsVisualTokenRegistry.Current.TryGetBroadCategory(candidate, out var broad) &&
                broad.Equals("grain", StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }
        return "grain.generic";
    }

    private static bool HasFiniteNutrition(FoodNutritionProperties props)
    {
        return props != null
               && float.IsFinite(props.Satiety)
               && float.IsFinite(props.Health)
               && float.IsFinite(props.Intoxication)
               && float.IsFinite(props.Psychedelic);
    }

    /// <summary>
    /// Matches items in the "eternalstew" domain whose path starts with "bowl-" and ends with
    /// "-meal", such as "bowl-fired-meal", in any letter case.
    /// </summary>
    public static bool IsEternalStewBowl(ItemStack stack)
    {
        var code = stack?.Collectible?.Code;
        if (code == null || !code.Domain.Equals("eternalstew", StringComparison.OrdinalIgnoreCase)) return false;
        return code.Path.StartsWith("bowl-", StringComparison.OrdinalIgnoreCase) &&
               code.Path.EndsWith("-meal", StringComparison.OrdinalIgnoreCase);
    }
}
