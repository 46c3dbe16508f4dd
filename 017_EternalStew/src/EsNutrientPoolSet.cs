/*
 * Keeps one nutrient pool per supported food category in a fixed-order array and does the
 * bookkeeping on that group. It can add food nutrition, carve out a proportional share by satiety,
 * scale, subtract and remove fractions, and save to or load from a tree attribute. Every lookup
 * goes through NormalizeCategory and CategoryIndex, so unexpected categories fold into the Unknown
 * pool. Methods that produce a share, such as AllocateProportional and RemoveFraction, return a
 * new set whose pools line up index for index with this one, which is what Subtract and CopyPool
 * rely on.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace EternalStew;

public sealed class EsNutrientPoolSet
{
    /// <summary>
    /// CategoryIndex uses the numeric enum value as the array index, so the first six entries must
    /// stay in the enum's numeric order 0 to 5, and NoNutrition must stay last.
    /// </summary>
    public static readonly EnumFoodCategory[] SupportedCategories = new EnumFoodCategory[]
    {
        EnumFoodCategory.Fruit,
        EnumFoodCategory.Vegetable,
        EnumFoodCategory.Protein,
        EnumFoodCategory.Grain,
        EnumFoodCategory.Dairy,
        EnumFoodCategory.Unknown,
        EnumFoodCategory.NoNutrition
    };

    /// <summary>
    /// Created once in the constructor with one pool per entry of SupportedCategories. The array is
    /// never replaced, and Pools exposes it directly, so callers can change the pools in place.
    /// </summary>
    private readonly EsNutrientPool[] pools;

    public EsNutrientPoolSet()
    {
        pools = new EsNutrientPool[SupportedCategories.Length];
        for (var i = 0; i < SupportedCategories.Length; i++)
        {
            pools[i] = new EsNutrientPool { Category = SupportedCategories[i] };
        }
    }

    public EsNutrientPool[] Pools => pools;
    public float TotalSatiety => Sum(pool => pool.Satiety);
    public float TotalHealth => Sum(pool => pool.Health);
    public float TotalIntoxication => Sum(pool => pool.Intoxication);
    public float TotalPsychedelic => Sum(pool => pool.Psychedelic);
    public float TotalSolidContentUnits => Sum(pool => pool.SolidContentUnits);
    public float TotalIngredientUnits => TotalSolidContentUnits;
    public bool HasContents => Array.Exists(pools, pool => !pool.IsEmpty);

    public EsNutrientPoolSet Clone()
    {
        var clone = new EsNutrientPoolSet();
        for (var i = 0; i < pools.Length; i++) CopyPool(pools[i], clone.pools[i]);
        return clone;
    }

    /// <summary>
    /// Normalizes first, so any category outside the supported range lands in the Unknown pool.
    /// </summary>
    public EsNutrientPool Get(EnumFoodCategory category) => pools[CategoryIndex(NormalizeCategory(category))];

    public void Add(FoodNutritionProperties props, float solidContentUnits)
    {
        AddNutritionMass(props, solidContentUnits, solidContentUnits);
    }

    /// <summary>
    /// The multiplier scales the nutrition values, and solidContentUnits is added separately,
    /// clamped at zero. The whole call is skipped on null props or a multiplier of zero or less.
    /// Add(props, units) passes the same number for both.
    /// </summary>
    public void AddNutritionMass(FoodNutritionProperties props, float multiplier, float solidContentUnits = 0f)
    {
        if (props == null || multiplier <= 0f) return;
        var pool = Get(props.FoodCategory);
        pool.Satiety += props.Satiety * multiplier;
        pool.Health += props.Health * multiplier;
        pool.Intoxication += props.Intoxication * multiplier;
        pool.Psychedelic += props.Psychedelic * multiplier;
        pool.SolidContentUnits += Math.Max(0f, solidContentUnits);
    }

    public void Add(EsNutrientPool amount)
    {
        // Empty amounts are ignored; otherwise every field is added into the pool for the amount's
        // normalized category.
        if (amount == null || amount.IsEmpty) return;
        var pool = Get(amount.Category);
        pool.Satiety += amount.Satiety;
        pool.Health += amount.Health;
        pool.Intoxication += amount.Intoxication;
        pool.Psychedelic += amount.Psychedelic;
        pool.SolidContentUnits += amount.SolidContentUnits;
    }

    /// <summary>
    /// Returns a new set scaled so its total satiety equals targetSatiety, capped at what is
    /// available. Example: Fruit 30 and Grain 70 with target 50 gives factor 0.5, so 15 and 35.
    /// Health, intoxication, psychedelic and solid units are scaled by the same factor. This set is
    /// not reduced; callers pass the result to Subtract.
    /// </summary>
    public EsNutrientPoolSet AllocateProportional(float targetSatiety)
    {
        var allocation = new EsNutrientPoolSet();
        var source = Math.Max(0f, TotalSatiety);
        // With no positive satiety to draw from, or a non-positive target, the result is an empty
        // set.
        if (source <= 0.0001f || targetSatiety <= 0f) return allocation;
        // Capped at 1, so a target of 200 against 100 available copies everything once and never
        // inflates it.
        var factor = Math.Min(1f, targetSatiety / source);
        for (var i = 0; i < pools.Length; i++) CopyPool(pools[i].Scaled(factor), allocation.pools[i]);

        // Finish the proportional remainder in the already-used dominant pool so
        // floating-point scaling never silently creates or destroys satiety.
        var remainder = Math.Min(targetSatiety, source) - allocation.TotalSatiety;
        // The remainder goes to the pool that already holds the most satiety. With a strict
        // comparison, the first such pool in array order wins a tie.
        if (Math.Abs(remainder) > 0.00001f)
        {
            EsNutrientPool best = null;
            for (var i = 0; i < allocation.pools.Length; i++)
            {
                if (best == null || allocation.pools[i].Satiety > best.Satiety) best = allocation.pools[i];
            }
            if (best != null) best.Satiety += remainder;
        }
        return allocation;
    }

    public EsNutrientPoolSet Scaled(float factor)
    {
        factor = Math.Max(0f, factor);
        var scaled = new EsNutrientPoolSet();
        for (var i = 0; i < pools.Length; i++) CopyPool(pools[i].Scaled(factor), scaled.pools[i]);
        return scaled;
    }

    /// <summary>
    /// Unlike Scaled, the new set carries only the scaled nutrition values. Its solid content units
    /// stay at zero.
    /// </summary>
    public EsNutrientPoolSet NutritionScaled(float factor)
    {
        factor = Math.Max(0f, factor);
        var scaled = new EsNutrientPoolSet();
        for (var i = 0; i < pools.Length; i++)
        {
            var source = pools[i];
            var target = scaled.pools[i];
            target.Satiety = source.Satiety * factor;
            target.Health = source.Health * factor;
            target.Intoxication = source.Intoxication * factor;
            target.Psychedelic = source.Psychedelic * factor;
        }
        return scaled;
    }

    /// <summary>
    /// Scales nutrition in place and leaves solid content units untouched.
    /// </summary>
    public void ScaleNutrition(float factor)
    {
        factor = Math.Max(0f, factor);
        for (var i = 0; i < pools.Length; i++)
        {
            pools[i].Satiety *= factor;
            pools[i].Health *= factor;
            pools[i].Intoxication *= factor;
            pools[i].Psychedelic *= factor;
        }
    }

    /// <summary>
    /// Matches pools by category rather than by index. Nutrition values are clamped so they never
    /// cross zero, and solid units never go below zero. Example: satiety 5 minus 8 leaves 0.
    /// </summary>
    public void Subtract(EsNutrientPoolSet allocation)
    {
        if (allocation == null) return;
        for (var i = 0; i < pools.Length; i++)
        {
            var pool = pools[i];
            var used = allocation.Get(pool.Category);
            pool.Satiety = SubtractTowardZero(pool.Satiety, used.Satiety);
            pool.Health = SubtractTowardZero(pool.Health, used.Health);
            pool.Intoxication = SubtractTowardZero(pool.Intoxication, used.Intoxication);
            pool.Psychedelic = SubtractTowardZero(pool.Psychedelic, used.Psychedelic);
            pool.SolidContentUnits = Math.Max(0f, pool.SolidContentUnits - Math.Max(0f, used.SolidContentUnits));
        }
    }

    /// <summary>
    /// Fraction is clamped to 0..1, then that share of every field is taken out of this set and
    /// returned. Example: 0.25 of satiety 40 returns 10 and leaves 30.
    /// </summary>
    public EsNutrientPoolSet RemoveFraction(float fraction)
    {
        fraction = Math.Max(0f, Math.Min(1f, fraction));
        var removed = new EsNutrientPoolSet();
        for (var i = 0; i < pools.Length; i++) CopyPool(pools[i].Scaled(fraction), removed.pools[i]);
        Subtract(removed);
        return removed;
    }

    /// <summary>
    /// Stores "len" plus one child per pool under "pool0", "pool1" and so on. Solid units are
    /// written under the "ingredientUnits" key.
    /// </summary>
    public void WriteToTree(ITreeAttribute tree)
    {
        if (tree == null) return;
        tree.SetInt("len", pools.Length);
        for (var i = 0; i < pools.Length; i++)
        {
            var pool = pools[i];
            var child = new TreeAttribute();
            child.SetInt("category", (int)pool.Category);
            child.SetFloat("satiety", pool.Satiety);
            child.SetFloat("health", pool.Health);
            child.SetFloat("intoxication", pool.Intoxication);
            child.SetFloat("psychedelic", pool.Psychedelic);
            child.SetFloat("ingredientUnits", pool.SolidContentUnits);
            tree["pool" + i] = child;
        }
    }

    /// <summary>
    /// Each child is added into the pool for its normalized category, so duplicate or out-of-range
    /// categories merge instead of overwriting. Missing children are skipped, a missing category
    /// reads as Unknown, and negative solid units read as zero.
    /// </summary>
    public static EsNutrientPoolSet ReadFromTree(ITreeAttribute tree)
    {
        var set = new EsNutrientPoolSet();
        if (tree == null) return set;
        var length = Math.Max(0, tree.GetInt("len", 0));
        for (var i = 0; i < length; i++)
        {
            var child = tree.GetTreeAttribute("pool" + i);
            if (child == null) continue;
            var category = NormalizeCategory((EnumFoodCategory)child.GetInt("category", (int)EnumFoodCategory.Unknown));
            var pool = set.Get(category);
            pool.Satiety += child.GetFloat("satiety");
            pool.Health += child.GetFloat("health");
            pool.Intoxication += child.GetFloat("intoxication");
            pool.Psychedelic += child.GetFloat("psychedelic");
            pool.SolidContentUnits += Math.Max(0f, child.GetFloat("ingredientUnits"));
        }
        return set;
    }

    /// <summary>
    /// Keeps NoNutrition and values 0 to 5 as they are. Every other value becomes Unknown.
    /// </summary>
    public static EnumFoodCategory NormalizeCategory(EnumFoodCategory category)
    {
        return category != EnumFoodCategory.NoNutrition && ((int)category < 0 || (int)category > 5)
            ? EnumFoodCategory.Unknown
            : category;
    }

    /// <summary>
    /// NoNutrition maps to the last slot. Any other value outside 0..5 falls back to index 5, the
    /// Unknown pool.
    /// </summary>
    private static int CategoryIndex(EnumFoodCategory category)
    {
        if (category == EnumFoodCategory.NoNutrition) return SupportedCategories.Length - 1;
        var index = (int)category;
        return index >= 0 && index <= 5 ? index : 5;
    }

    private float Sum(Func<EsNutrientPool, float> selector)
    {
        var total = 0f;
        for (var i = 0; i < pools.Length; i++) total += selector(pools[i]);
        return total;
    }

    private static void CopyPool(EsNutrientPool source, EsNutrientPool target)
    {
        target.Category = source.Category;
        target.Satiety = source.Satiety;
        target.Health = source.Health;
        target.Intoxication = source.Intoxication;
        target.Psychedelic = source.Psychedelic;
        target.SolidContentUnits = source.SolidContentUnits;
    }

    /// <summary>
    /// Clamps the result to the sign side of the current value. Example: -3 minus -5 would be 2,
    /// but it returns 0.
    /// </summary>
    private static float SubtractTowardZero(float current, float removed)
    {
        var value = current - removed;
        return current >= 0f ? Math.Max(0f, value) : Math.Min(0f, value);
    }
}
