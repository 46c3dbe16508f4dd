/*
 * Holds the full state of one stew vessel and stores it as an "esStew" subtree in an item stack's
 * attributes. Callers load it with FromItem or ReadFromTree, change it through the mutation
 * methods, and write it back with SaveToItem or WriteToTree. Reading takes one of two paths. If a
 * nutrientPools subtree exists, the current format is used; otherwise an older flat layout is
 * migrated into pools, visuals and broth. Solid nutrition lives in NutrientPools and liquid
 * nutrition in BrothMixture. The bowl, infusion and perish methods keep those two, the visual
 * catalog and State consistent whenever solids run out.
 */
using System;
using EternalStew.Recipes;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace EternalStew;

/// <summary>
/// Authoritative stew state plus safe stack-tree serialization.
/// </summary>
public class EsStewData
{
    /// <summary>
    /// The subtree key that FromItem and SaveToItem both use, so every field below lives under this
    /// single attribute of the stack.
    /// </summary>
    public const string AttributeKey = "esStew";
    /// <summary>
    /// Written on every save, but ReadFromTree never checks it. The format is chosen by whether the
    /// nutrientPools subtree is present.
    /// </summary>
    private const int CurrentSchemaVersion = 4;
    private const string NutrientPoolsKey = "nutrientPools";
    private const string VisualIngredientsKey = "visualIngredients";
    private const string BrothMixtureKey = "brothMixture";
    /// <summary>
    /// Read only during legacy migration, and removed from the tree on every write.
    /// </summary>
    private const string LegacyServingContentsKey = "servingContents";
    private const string PortionKey = "es_portion";
    /// <summary>
    /// One threshold serves litres, satiety and content units alike. Any amount at or below it
    /// counts as empty.
    /// </summary>
    public const float LiquidEpsilon = 0.0001f;

    public string StewCode { get; set; } = "eternalstew.basic";

    /// <summary>
    /// Per-category nutrition pools of the solid stew content.
    /// </summary>
    public EsNutrientPoolSet NutrientPools { get; set; } = new();

    /// <summary>
    /// Visual catalog used for ingredient icons.  These stacks do not determine
    /// bowl nutrition.
    /// </summary>
    public ItemStack[] VisualIngredients { get; set; } = Array.Empty<ItemStack>();

    /// <summary>
    /// Carries both the liquid volume and the nutrition infused into it. BaseLiquidLitres,
    /// LiquidSatietyMass and part of TotalHealthMass are derived from it.
    /// </summary>
    public EsBrothMixture BrothMixture { get; set; } = new();

    /// <summary>Seconds of active simmer.</summary>
    public float SimmerTimeSeconds { get; set; } = 0f;

    /// <summary>Required simmer time in seconds.</summary>
    public float RequiredSimmerTimeSeconds { get; set; } = 10f;

    /// <summary>Accumulated warm-holding hours.</summary>
    public float WarmAgeHours { get; set; } = 0f;

    /// <summary>Accumulated cooling hours.</summary>
    public float CoolingHours { get; set; } = 0f;

    /// <summary>Fuel-burn seconds remaining.</summary>
    public float BurnTimeSeconds { get; set; } = 0f;

    public float CurrentTempF { get; set; } = 0f;

    public float TargetTempF { get; set; } = 0f;
    public bool IsHot { get; set; } = false;
    public bool IsLit { get; set; } = false;
    public bool HasBaseLiquid { get; set; } = false;
    public bool IsRotten { get; set; } = false;
    public EsStewState State { get; set; } = EsStewState.Empty;

    /// <summary>True once a simmer has completed.</summary>
    public bool HasCookedOnce { get; set; } = false;

    /// <summary>
    /// Hour accumulator for cooling perish.
    /// </summary>
    public float CoolingPerishHoursAccum { get; set; } = 0f;

    /// <summary>
    /// Counts only solid content units, so a vessel holding nothing but nutritious broth reports
    /// false here.
    /// </summary>
    public bool HasServings => TotalSolidContentUnits > LiquidEpsilon;

    /// <summary>
    /// Litres of base liquid in the broth mixture.
    /// </summary>
    public float BaseLiquidLitres => Math.Max(0f, BrothMixture?.TotalLitres ?? 0f);

    /// <summary>Satiety held in the solid nutrient pools.</summary>
    public float SolidSatietyMass => Math.Max(0f, NutrientPools?.TotalSatiety ?? 0f);

    /// <summary>Satiety held in the broth.</summary>
    public float LiquidSatietyMass => Math.Max(0f, BrothMixture?.TotalNutrition.TotalSatiety ?? 0f);

    /// <summary>
    /// Whether the broth holds both liquid and nutrition.
    /// </summary>
    public bool HasNutritiousBroth =>
        BaseLiquidLitres > LiquidEpsilon
        && LiquidSatietyMass > LiquidEpsilon;

    /// <summary>
    /// True when the vessel contains any serving-creating mixture: solid content
    /// or nutritious broth.  Plain water remains false.
    /// </summary>
    public bool HasBowlNutrition => HasServings || HasNutritiousBroth;

    /// <summary>True when the stew has solid content or cooked nutritious broth.</summary>
    public bool HasCookedContents =>
        HasServings
        || (HasCookedOnce && HasNutritiousBroth);

    /// <summary>
    /// Both parts are clamped at zero, so the sum is never negative.
    /// </summary>
    public float TotalSatietyMass => SolidSatietyMass + LiquidSatietyMass;
    /// <summary>
    /// Unlike the satiety totals, health is not clamped, so negative health in the pools or the
    /// broth lowers this sum.
    /// </summary>
    public float TotalHealthMass => (NutrientPools?.TotalHealth ?? 0f)
        + (BrothMixture?.TotalNutrition.TotalHealth ?? 0f);

    /// <summary>Sum of all pool contentUnits values — the canonical serving-count driver.</summary>
    public float TotalSolidContentUnits => Math.Max(0f, NutrientPools?.TotalSolidContentUnits ?? 0f);

    // Legacy alias for TotalSolidContentUnits.
    public float TotalIngredientUnits => TotalSolidContentUnits;

    /// <summary>
    /// These three checks read State alone and ignore IsHot, IsLit and the timers.
    /// </summary>
    public bool IsCooking => State == EsStewState.Simmering;
    public bool IsKeptWarm => State == EsStewState.KeptWarm;
    public bool IsCooling => State == EsStewState.Cooling;

    /// <summary>
    /// Pools, broth and visual stacks are cloned, so changing the copy leaves this instance
    /// untouched. A null pool set or broth becomes an empty one in the copy.
    /// </summary>
    public EsStewData Clone()
    {
        return new EsStewData
        {
            StewCode = StewCode,
            NutrientPools = NutrientPools?.Clone() ?? new EsNutrientPoolSet(),
            VisualIngredients = EsStewServingMath.CloneStacks(VisualIngredients),
            BrothMixture = BrothMixture?.Clone() ?? new EsBrothMixture(),
            SimmerTimeSeconds = SimmerTimeSeconds,
            RequiredSimmerTimeSeconds = RequiredSimmerTimeSeconds,
            WarmAgeHours = WarmAgeHours,
            CoolingHours = CoolingHours,
            BurnTimeSeconds = BurnTimeSeconds,
            CurrentTempF = CurrentTempF,
            TargetTempF = TargetTempF,
            IsHot = IsHot,
            IsLit = IsLit,
            HasBaseLiquid = HasBaseLiquid,
            IsRotten = IsRotten,
            State = State,
            HasCookedOnce = HasCookedOnce,
            CoolingPerishHoursAccum = CoolingPerishHoursAccum
        };
    }

    /// <summary>
    /// Restores exactly the property initializer defaults. ReadFromTree calls it when handed a null
    /// tree.
    /// </summary>
    public void Reset()
    {
        StewCode = "eternalstew.basic";
        NutrientPools = new EsNutrientPoolSet();
        VisualIngredients = Array.Empty<ItemStack>();
        BrothMixture = new EsBrothMixture();
        SimmerTimeSeconds = 0f;
        RequiredSimmerTimeSeconds = 10f;
        WarmAgeHours = 0f;
        CoolingHours = 0f;
        BurnTimeSeconds = 0f;
        CurrentTempF = 0f;
        TargetTempF = 0f;
        IsHot = false;
        IsLit = false;
        HasBaseLiquid = false;
        IsRotten = false;
        State = EsStewState.Empty;
        HasCookedOnce = false;
        CoolingPerishHoursAccum = 0f;
    }

    /// <summary>
    /// Reading has a side effect. When the stack has no "esStew" subtree, an empty one is attached,
    /// so the stack carries the subtree afterwards even though nothing was saved.
    /// </summary>
    public static EsStewData FromItem(ItemStack? stack, ICoreAPI? api)
    {
        var data = new EsStewData();
        if (stack == null) return data;

        var tree = stack.Attributes.GetTreeAttribute(AttributeKey)
            as TreeAttribute ?? new TreeAttribute();

        if (stack.Attributes.GetTreeAttribute(AttributeKey) == null)
            stack.Attributes[AttributeKey] = tree;

        data.ReadFromTree(tree, api?.World);
        return data;
    }

    /// <summary>
    /// Writes into the existing subtree rather than a fresh one, so keys in it that WriteToTree
    /// does not touch are kept. It then reassigns the subtree to the stack.
    /// </summary>
    public void SaveToItem(ItemStack? stack)
    {
        if (stack == null) return;

        var tree = stack.Attributes.GetTreeAttribute(AttributeKey)
            as TreeAttribute ?? new TreeAttribute();

        WriteToTree(tree);
        stack.Attributes[AttributeKey] = tree;
    }

    /// <summary>
    /// Each scalar falls back to the instance's current value when its key is missing, so reading
    /// onto a new instance gives the initializer defaults. Burn time and isHot fall back to older
    /// keys without the "2" suffix.
    /// </summary>
    public void ReadFromTree(ITreeAttribute? tree, IWorldAccessor? world)
    {
        if (tree == null)
        {
            Reset();
            return;
        }

        StewCode = tree.GetString("stewCode", StewCode);
        // Used only when the tree has no broth subtree; it becomes the plain-water volume of the
        // legacy broth.
        float legacyBrothLitres = Math.Max(0f, tree.GetFloat("baseLiquidLitres2", 0f));
        SimmerTimeSeconds = tree.GetFloat("simmerTime", SimmerTimeSeconds);
        RequiredSimmerTimeSeconds = tree.GetFloat("requiredSimmerTime", RequiredSimmerTimeSeconds);
        WarmAgeHours = tree.GetFloat("warmAgeHours2", WarmAgeHours);
        CoolingHours = tree.GetFloat("coolingHours2", CoolingHours);
        BurnTimeSeconds = tree.GetFloat("burnTimeRemaining2", tree.GetFloat("burnTimeRemaining", BurnTimeSeconds));
        CurrentTempF = tree.GetFloat("currentTemp2", CurrentTempF);
        TargetTempF = tree.GetFloat("targetTemp2", TargetTempF);
        IsHot = tree.GetBool("isHot2", tree.GetBool("isHot", IsHot));
        IsLit = tree.GetBool("isLit2", IsLit);
        HasBaseLiquid = tree.GetBool("hasBaseLiquid2", HasBaseLiquid);
        IsRotten = tree.GetBool("isRotten2", IsRotten);
        // Clamped to the enum's range so a corrupt stored integer still maps onto an enum value.
        State = (EsStewState)GameMath.Clamp(tree.GetInt("state2", (int)State), 0, (int)EsStewState.FilledWater);
        HasCookedOnce = tree.GetBool("hasCookedOnce", HasCookedOnce);
        CoolingPerishHoursAccum = tree.GetFloat("coolingPerishAccum", CoolingPerishHoursAccum);

        // A stored broth subtree wins. Without one, the broth is rebuilt from the legacy litre
        // count, and zero litres is a valid result.
        var brothTree = tree.GetTreeAttribute(BrothMixtureKey);
        BrothMixture = brothTree != null
            ? EsBrothMixture.ReadFromTree(brothTree, world)
            : EsBrothMixture.FromLegacyWater(world, legacyBrothLitres);

        // The presence of this subtree is what separates current saves from legacy ones.
        var poolTree = tree.GetTreeAttribute(NutrientPoolsKey);
        if (poolTree != null)
        {
            NutrientPools = EsNutrientPoolSet.ReadFromTree(poolTree);
            VisualIngredients = EsStewServingMath.DeserializeServingStacks(
                tree.GetTreeAttribute(VisualIngredientsKey),
                world);
        }
        else
        {
            // One-way migration from pre-calibration saved trees.
            int legacyServings = tree.GetInt("servingsRemaining2", tree.GetInt("servingsRemaining", 0));
            // Subtracted from the legacy serving count during migration. For example, 3 servings
            // with 0.5 partial give 2.5 whole servings.
            float legacyPartial = tree.GetFloat("partialServingAccum2", 0f);
            float legacySatiety = Math.Max(0f, tree.GetFloat("totalSatietyMass", 0f));
            float legacyHealth = tree.GetFloat("totalHealthMass", 0f);
            var legacyContents = EsStewServingMath.DeserializeServingStacks(
                tree.GetTreeAttribute(LegacyServingContentsKey),
                world);
            // Replaces NutrientPools and VisualIngredients entirely, from legacy contents and
            // totals.
            MigrateLegacyNutrition(
                world,
                legacyContents,
                legacyServings,
                legacyPartial,
                legacySatiety,
                legacyHealth);
        }

        // This only ever turns the flag on. A stored true flag stays true even when no liquid is
        // present.
        if (!HasBaseLiquid && BaseLiquidLitres > LiquidEpsilon)
            HasBaseLiquid = true;
        // Guards against the readers above returning null, so later code can use these members
        // without null checks.
        NutrientPools ??= new EsNutrientPoolSet();
        VisualIngredients ??= Array.Empty<ItemStack>();
        BrothMixture ??= new EsBrothMixture();
    }

    /// <summary>
    /// The pools, visuals and broth subtrees are rebuilt from scratch on every save, so stale child
    /// keys from an earlier save do not survive under them.
    /// </summary>
    public void WriteToTree(ITreeAttribute tree)
    {
        if (tree == null) return;

        tree.SetInt("schemaVersion", CurrentSchemaVersion);
        tree.SetString("stewCode", StewCode ?? string.Empty);
        // A derived value. ReadFromTree uses it only as the legacy fallback when the broth subtree
        // is missing.
        tree.SetFloat("baseLiquidLitres2", BaseLiquidLitres);
        tree.SetFloat("simmerTime", SimmerTimeSeconds);
        tree.SetFloat("requiredSimmerTime", RequiredSimmerTimeSeconds);
        tree.SetFloat("warmAgeHours2", WarmAgeHours);
        tree.SetFloat("coolingHours2", CoolingHours);
        tree.SetFloat("burnTimeRemaining2", BurnTimeSeconds);
        tree.SetFloat("currentTemp2", CurrentTempF);
        tree.SetFloat("targetTemp2", TargetTempF);
        tree.SetBool("isHot2", IsHot);
        tree.SetBool("isLit2", IsLit);
        // Stored as true whenever liquid is present, even if the in-memory flag is false.
        tree.SetBool("hasBaseLiquid2", HasBaseLiquid || BaseLiquidLitres > LiquidEpsilon);
        tree.SetBool("isRotten2", IsRotten);
        tree.SetInt("state2", (int)State);
        tree.SetBool("hasCookedOnce", HasCookedOnce);
        tree.SetFloat("coolingPerishAccum", CoolingPerishHoursAccum);
        var pools = new TreeAttribute();
        (NutrientPools ?? new EsNutrientPoolSet()).WriteToTree(pools);
        tree[NutrientPoolsKey] = pools;
        var visuals = new TreeAttribute();
        EsStewServingMath.WriteServingStacks(visuals, VisualIngredients);
        tree[VisualIngredientsKey] = visuals;
        var broth = new TreeAttribute();
        (BrothMixture ?? new EsBrothMixture()).WriteToTree(broth);
        tree[BrothMixtureKey] = broth;

        // Remove the legacy servings/nutrition fields.
        tree.RemoveAttribute("servingsRemaining");
        tree.RemoveAttribute("servingsRemaining2");
        tree.RemoveAttribute("totalSatietyMass");
        tree.RemoveAttribute("totalHealthMass");
        tree.RemoveAttribute("partialServingAccum2");
        tree.RemoveAttribute("partialSatietyMass2");
        tree.RemoveAttribute("partialHealthMass2");
        tree.RemoveAttribute(LegacyServingContentsKey);
    }

    /// <summary>
    /// Subtracts a specific allocation from the remaining pools and broth.
    /// </summary>
    public void ApplyBowlAllocation(EsNutrientPoolSet allocation, float brothLitres)
    {
        // A null allocation is ignored. Zero or negative broth litres remove no liquid.
        if (allocation == null) return;

        NutrientPools ??= new EsNutrientPoolSet();
        BrothMixture ??= new EsBrothMixture();
        var previousState = State;
        // Captured before subtracting so the visuals can shrink by the ratio remaining. For
        // example, 10 units minus 4 allocated leaves 6, and the visual catalog is scaled to 0.6.
        float unitsBefore = TotalSolidContentUnits;
        NutrientPools.Subtract(allocation);
        ScaleVisualsToRemainingUnits(unitsBefore);
        BrothMixture.RemoveLitres(Math.Max(0f, brothLitres));

        // Once solids are gone, pools and visuals are reset to empty, which drops any leftover
        // rounding residue in them.
        if (!HasServings)
        {
            NutrientPools = new EsNutrientPoolSet();
            VisualIngredients = Array.Empty<ItemStack>();
            // Preserve a previously cooked dish if nutritious broth remains.
            if (HasCookedOnce && HasNutritiousBroth)
                State = IsHot && previousState != EsStewState.Cooling
                    ? EsStewState.KeptWarm
                    : EsStewState.Cooling;
            else
                State = BaseLiquidLitres > LiquidEpsilon ? EsStewState.FilledWater : EsStewState.Empty;

            // Without solids, the flag now follows the remaining liquid alone.
            HasBaseLiquid = BaseLiquidLitres > LiquidEpsilon;
            // The timers are cleared only when the vessel is not hot and has no liquid or is
            // Empty. A hot vessel keeps its accumulated ages.
            if (!IsHot && (BaseLiquidLitres <= LiquidEpsilon || State == EsStewState.Empty))
            {
                WarmAgeHours = 0f;
                CoolingHours = 0f;
            }
        }
        else
        {
            // While solids remain, the flag stays true even when all broth has been drawn off.
            HasBaseLiquid = BaseLiquidLitres > LiquidEpsilon || HasServings;
        }
    }

    /// <summary>
    /// Adds a contribution to the nutrient pools, infusing part of it into the
    /// broth when liquid is present.
    /// </summary>
    public void AddSolidContribution(EsNutrientPoolSet contribution)
    {
        // Null or empty contributions change nothing, including the broth.
        if (contribution == null || !contribution.HasContents) return;

        NutrientPools ??= new EsNutrientPoolSet();
        BrothMixture ??= new EsBrothMixture();

        // Only the infusion fraction passes into the liquid.  The balance
        // becomes the new solid pool contents.
        float infusedFraction = BaseLiquidLitres > LiquidEpsilon
            ? EsStewBalance.SolidNutritionInfusionFraction
            : 0f;
        // The contribution is split by nutrition. With liquid present, 100 satiety puts 90 into
        // the pools and 10 into the broth; without liquid, all 100 stays solid.
        var stayingInSolid = contribution.Clone();
        stayingInSolid.ScaleNutrition(1f - infusedFraction);
        // Each category pool of the scaled copy is merged into the matching live pool. The
        // caller's contribution object is not modified.
        for (int i = 0; i < stayingInSolid.Pools.Length; i++)
            NutrientPools.Add(stayingInSolid.Pools[i]);

        if (infusedFraction > 0f)
        {
            // Scales the original contribution, not the reduced copy, so the two shares add up to
            // the whole.
            BrothMixture.AddInfusedNutrition(contribution.NutritionScaled(infusedFraction));
        }
    }

    /// <summary>
    /// Removes a fraction of every pool equal to the perished units divided by the total, capped at
    /// 1. For example, 2 units from a total of 8 removes 25% of each pool. It returns false only
    /// when nothing could be removed.
    /// </summary>
    public bool ApplyPerishedSolidContentUnits(float solidContentUnits)
    {
        float total = TotalSolidContentUnits;
        if (solidContentUnits <= 0f || total <= LiquidEpsilon) return false;

        var previousState = State;
        float residual = Math.Min(1f, solidContentUnits / total);
        NutrientPools!.RemoveFraction(residual);
        // The pre-removal total is passed so the visuals shrink by the same ratio as the pools.
        ScaleVisualsToRemainingUnits(total);
        if (!HasServings)
        {
            NutrientPools = new EsNutrientPoolSet();
            VisualIngredients = Array.Empty<ItemStack>();
            // Mirrors the state choice in ApplyBowlAllocation. A cooked dish with nutritious broth
            // stays KeptWarm only if it is hot and was not already Cooling.
            if (HasCookedOnce && HasNutritiousBroth)
                State = IsHot && previousState != EsStewState.Cooling
                    ? EsStewState.KeptWarm
                    : EsStewState.Cooling;
            else
                State = BaseLiquidLitres > LiquidEpsilon ? EsStewState.FilledWater : EsStewState.Empty;
            HasBaseLiquid = BaseLiquidLitres > LiquidEpsilon;
        }
        return true;
    }

    /// <summary>
    /// Accumulates <paramref name="hours"/> of cooling and, when enough time has
    /// elapsed to cross one serving-equivalent of perishing, removes that amount
    /// from the pools.
    /// </summary>
    public bool ApplyCoolingPerish(float hours, float hoursPerServing)
    {
        // No time, a near-zero interval or a vessel without solids leaves the accumulator
        // unchanged.
        if (hours <= 0f
            || hoursPerServing <= 0.000001f
            || !HasServings)
            return false;

        CoolingPerishHoursAccum += hours;
        // Each whole interval crossed counts once. For example, an accumulator of 0.5 plus 2.7
        // hours with a 1-hour interval reaches 3.2, crosses 3 thresholds, and removes 6 content
        // units.
        int thresholdsCrossed = (int)(CoolingPerishHoursAccum / hoursPerServing);
        if (thresholdsCrossed <= 0)
            return false;

        // Only the remainder (0.2 in that example) carries forward to the next call.
        CoolingPerishHoursAccum -= thresholdsCrossed * hoursPerServing;
        bool changed = ApplyPerishedSolidContentUnits(
            thresholdsCrossed * EsStewBalance.CoolingLossSolidContentUnits);
        // The rotten flag is set only when units were actually removed, and this method never
        // clears it.
        if (changed)
            IsRotten = true;
        return changed;
    }

    /// <summary>
    /// Clears the remainder so time accumulated during earlier cooling does not count toward the
    /// next threshold.
    /// </summary>
    public void ResetPerishAccumulator()
    {
        CoolingPerishHoursAccum = 0f;
    }

    /// <summary>
    /// The scale is the ratio of units now to units before, clamped between 0 and 1. An empty
    /// catalog or no prior units leaves the visuals as they are.
    /// </summary>
    private void ScaleVisualsToRemainingUnits(float unitsBefore)
    {
        if (unitsBefore <= LiquidEpsilon || VisualIngredients == null || VisualIngredients.Length == 0)
            return;
        float scale = Math.Max(0f, Math.Min(1f, TotalSolidContentUnits / unitsBefore));
        VisualIngredients = EsStewServingMath.ScaleVisualCatalog(VisualIngredients, scale);
    }

    /// <summary>
    /// Converts a pre-calibration saved tree into live pools.  Each legacy
    /// ingredient contributes its nutrition for its portion, and the pools are
    /// then scaled to the legacy satiety and health totals.
    /// </summary>
    private void MigrateLegacyNutrition(
        IWorldAccessor? world,
        ItemStack[]? legacyContents,
        int legacyServings,
        float legacyPartialServing,
        float legacySatiety,
        float legacyHealth)
    {
        // Whole servings times 2 becomes the legacy unit count, matching
        // EsStewBalance.LegacyIngredientUnitsPerServing. For example, 3 servings with 0.5 partial
        // give 2.5 whole servings and 5 units.
        NutrientPools = new EsNutrientPoolSet();
        float wholeServings = Math.Max(0f, legacyServings - Math.Max(0f, legacyPartialServing));
        float legacyUnits = wholeServings * 2f;

        if (world != null && legacyContents != null)
        {
            for (int i = 0; i < legacyContents.Length; i++)
            {
                var stack = legacyContents[i];
                if (stack?.Collectible == null) continue;

                var probe = stack.Clone();
                probe.StackSize = 1;
                // Nutrition is looked up for a single item with no eater. Stacks whose nutrition
                // cannot be resolved add nothing to the pools.
                var props = BlockMeal.GetIngredientStackNutritionProperties(world, probe, null);
                if (props == null) continue;

                float legacyPortion = Math.Max(0f, EsStewServingMath.GetLegacyPortion(stack));
                // Each ingredient's units equal its stored portion times the whole servings. A
                // portion of 0.5 over 2.5 servings gives 1.25 units.
                float contentUnits = legacyPortion * wholeServings;
                if (contentUnits <= LiquidEpsilon) continue;

                NutrientPools.Add(props, contentUnits);
            }
        }

        // If no ingredient could be resolved but the legacy totals show food was present,
        // everything goes into the Unknown pool, so the amount is not lost.
        if (!NutrientPools.HasContents
            && (legacySatiety > LiquidEpsilon
                || Math.Abs(legacyHealth) > LiquidEpsilon
                || legacyUnits > LiquidEpsilon))
        {
            // Last-resort compatibility for an otherwise unreadable save: retain
            // the player's food volume as a placeholder pool of unknown category.
            var placeholder = NutrientPools.Get(EnumFoodCategory.Unknown);
            placeholder.Satiety = legacySatiety;
            placeholder.Health = legacyHealth;
            placeholder.SolidContentUnits = legacyUnits;
        }
        else
        {
            // Otherwise the resolved pools keep their relative shares but are rescaled so their
            // sums match the saved legacy totals.
            ScaleLegacyTotal(
                pool => pool.Satiety,
                (pool, value) => pool.Satiety = value,
                legacySatiety);
            ScaleLegacyTotal(
                pool => pool.Health,
                (pool, value) => pool.Health = value,
                legacyHealth);
        }

        // At least one serving is passed, so the catalog is built even when the legacy save had
        // zero whole servings.
        VisualIngredients = EsStewServingMath.CreateVisualCatalogFromLegacy(
            legacyContents,
            Math.Max(1f, wholeServings));
    }

    /// <summary>
    /// Multiplies every pool by target divided by the current sum. For example, pools of 40 and 60
    /// satiety with a target of 50 become 20 and 30.
    /// </summary>
    private void ScaleLegacyTotal(
        Func<EsNutrientPool, float> getter,
        Action<EsNutrientPool, float> setter,
        float target)
    {
        float current = 0f;
        for (int i = 0; i < NutrientPools!.Pools.Length; i++)
            current += getter(NutrientPools.Pools[i]);
        // Abs covers health sums that are negative. A sum near zero cannot be scaled, so the whole
        // target is placed in the Unknown pool instead.
        if (Math.Abs(current) <= LiquidEpsilon)
        {
            setter(NutrientPools.Get(EnumFoodCategory.Unknown), target);
            return;
        }
        float scale = target / current;
        for (int i = 0; i < NutrientPools.Pools.Length; i++)
        {
            var pool = NutrientPools.Pools[i];
            setter(pool, getter(pool) * scale);
        }
    }
}
