/*
 * Holds one served portion of stew as solid nutrient pools, a broth mixture and a small catalog of
 * display stacks, and stores it under one key in an item stack's attribute tree. Clone, Scaled and
 * Merge each return a new payload built through the constructor, which clones the parts it is
 * given. IsStructurallyValid checks a payload read back from attributes against capacity and size
 * limits and reports a reason code. TryApplyNutritionTarget lowers solid, broth-component and
 * infused pools category by category so the combined total reaches a smaller target.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace EternalStew;

/// <summary>
/// Versioned tree stored on the container to preserve ingredient-level serving detail.
/// Legacy rows remain readable; new exact-payload rows use version 2.
/// </summary>
public sealed class EsBowlServingPayload
{
    public const string AttributeKey = "esServingPayload";
    public const int CurrentVersion = 2;

    private const int MinimumSupportedVersion = 1;
    private const int MaxVisualEntries = 16;
    private const int MaxBrothComponents = 64;
    /// <summary>
    /// Also the relative factor in NutritionTolerance, so nutrition comparisons allow 0.1% of the
    /// larger magnitude once that exceeds the 0.02 floor.
    /// </summary>
    private const float StarterLitresTolerance = 0.001f;

    public int Version { get; private set; } = CurrentVersion;

    public bool IsStarterBroth { get; private set; }
    public float StarterMaturityHours { get; private set; }
    public EsNutrientPoolSet SolidNutrition { get; private set; } = new();
    public EsBrothMixture Broth { get; private set; } = new();
    public ItemStack[] VisualCatalog { get; private set; } = Array.Empty<ItemStack>();

    /// <summary>
    /// Null parts count as empty, so these totals read as zero rather than throwing.
    /// </summary>
    public float SolidContentUnits => SolidNutrition?.TotalSolidContentUnits ?? 0f;
    public float LiquidLitres => Broth?.TotalLitres ?? 0f;

    public EsNutrientPoolSet TotalNutrition
    {
        get
        {
            // Starts from the solid pools' NutritionScaled(1f) result and adds every broth
            // nutrition pool into it, giving solid plus broth per category.
            EsNutrientPoolSet result = SolidNutrition?.NutritionScaled(1f) ?? new EsNutrientPoolSet();
            EsNutrientPoolSet brothNutrition = Broth?.TotalNutrition ?? new EsNutrientPoolSet();
            for (int i = 0; i < brothNutrition.Pools.Length; i++)
            {
                result.Add(brothNutrition.Pools[i]);
            }

            return result;
        }
    }

    public EsBowlServingPayload()
    {
    }

    public EsBowlServingPayload(
        EsNutrientPoolSet solidNutrition,
        EsBrothMixture broth,
        ItemStack[] visualCatalog,
        bool isStarterBroth = false,
        float starterMaturityHours = 0f)
    {
        // Null inputs become empty sets, so the other members can use these properties without
        // null checks.
        SolidNutrition = solidNutrition?.Clone() ?? new EsNutrientPoolSet();
        Broth = broth?.Clone() ?? new EsBrothMixture();
        VisualCatalog = EsStewServingMath.CloneStacks(visualCatalog);
        IsStarterBroth = isStarterBroth;
        // Maturity is kept only for starter broth, and negative hours clamp to zero.
        StarterMaturityHours = isStarterBroth ? Math.Max(0f, starterMaturityHours) : 0f;
    }

    public EsBowlServingPayload Clone()
    {
        // The constructor leaves Version at CurrentVersion, so the source version is copied
        // explicitly.
        return new EsBowlServingPayload(SolidNutrition, Broth, VisualCatalog, IsStarterBroth, StarterMaturityHours)
        {
            Version = Version
        };
    }

    public EsBowlServingPayload Scaled(float factor)
    {
        factor = Math.Max(0f, factor);
        // Starter status survives only scaling by 1 within 0.0001; halving a 1 L starter gives 0.5
        // L, which the starter check in IsStructurallyValid would reject, so the flag is dropped.
        bool preserveStarter = IsStarterBroth && Math.Abs(factor - 1f) <= 0.0001f;
        return new EsBowlServingPayload(
            SolidNutrition?.Scaled(factor),
            Broth?.Scaled(factor),
            EsStewServingMath.ScaleVisualCatalog(VisualCatalog, factor),
            preserveStarter,
            preserveStarter ? StarterMaturityHours : 0f)
        {
            Version = Version
        };
    }

    public static EsBowlServingPayload Merge(EsBowlServingPayload existing, EsBowlServingPayload addition)
    {
        // A null existing payload starts from an empty one; the result keeps the version of
        // existing.
        EsBowlServingPayload result = existing?.Clone() ?? new EsBowlServingPayload();
        if (addition == null) return result;

        for (int i = 0; i < addition.SolidNutrition.Pools.Length; i++)
        {
            result.SolidNutrition.Add(addition.SolidNutrition.Pools[i]);
        }

        result.Broth.Add(addition.Broth);
        // Blending is capped at MaxVisualEntries (16), which keeps merged payloads within the size
        // check.
        result.VisualCatalog = EsStewServingMath.BlendVisualCatalog(
            result.VisualCatalog,
            addition.VisualCatalog,
            MaxVisualEntries);
        // Any merge yields a non-starter payload, even when both inputs were starter broth.
        result.IsStarterBroth = false;
        result.StarterMaturityHours = 0f;
        return result;
    }

    public bool IsStructurallyValid(float maxSolidUnits, float maxLiquidLitres, out string reasonCode)
    {
        // Default reason, returned when the version is out of range or a part is null.
        reasonCode = "invalid-payload";
        if (Version < MinimumSupportedVersion || Version > CurrentVersion
            || SolidNutrition == null || Broth == null || VisualCatalog == null)
        {
            return false;
        }

        // The 0.0001 allowance absorbs float rounding; with a cap of 4, 4.00005 units pass and
        // 4.001 fail.
        if (!float.IsFinite(SolidContentUnits) || SolidContentUnits < 0f
            || SolidContentUnits > maxSolidUnits + 0.0001f)
        {
            reasonCode = "invalid-solid-capacity";
            return false;
        }

        if (!float.IsFinite(LiquidLitres) || LiquidLitres < 0f || LiquidLitres > maxLiquidLitres + 0.0001f)
        {
            reasonCode = "invalid-liquid-capacity";
            return false;
        }

        // At most 64 broth components and 16 visual entries are accepted.
        if (Broth.Components.Count > MaxBrothComponents || VisualCatalog.Length > MaxVisualEntries)
        {
            reasonCode = "payload-too-large";
            return false;
        }

        if (!float.IsFinite(StarterMaturityHours) || StarterMaturityHours < 0f)
        {
            reasonCode = "invalid-starter-maturity";
            return false;
        }

        // A starter must be 1 L within 0.001 with no solids and no visuals; a non-starter must
        // carry no maturity above 0.0001 hours.
        if (IsStarterBroth)
        {
            if (Math.Abs(LiquidLitres - 1f) > StarterLitresTolerance
                || SolidNutrition.HasContents
                || VisualCatalog.Length != 0)
            {
                reasonCode = "invalid-starter-payload";
                return false;
            }
        }
        else if (StarterMaturityHours > 0.0001f)
        {
            reasonCode = "unexpected-starter-maturity";
            return false;
        }

        for (int i = 0; i < SolidNutrition.Pools.Length; i++)
        {
            // Solid pools may carry solid units; broth and infused pools pass false, so they fail
            // if they hold more than 0.0001 units.
            if (!IsValidPool(SolidNutrition.Pools[i], true))
            {
                reasonCode = "invalid-solid-nutrition";
                return false;
            }
        }

        for (int i = 0; i < Broth.Components.Count; i++)
        {
            EsBrothComponent component = Broth.Components[i];
            if (component == null || !float.IsFinite(component.Litres) || component.Litres < 0f
                || !IsValidPool(component.NutritionMass, false))
            {
                reasonCode = "invalid-broth-component";
                return false;
            }
        }

        for (int i = 0; i < Broth.InfusedNutrition.Pools.Length; i++)
        {
            if (!IsValidPool(Broth.InfusedNutrition.Pools[i], false))
            {
                reasonCode = "invalid-infused-nutrition";
                return false;
            }
        }

        for (int i = 0; i < VisualCatalog.Length; i++)
        {
            float weight = EsStewServingMath.GetVisualWeight(VisualCatalog[i]);
            if (!float.IsFinite(weight) || weight < 0f)
            {
                reasonCode = "invalid-visual-catalog";
                return false;
            }
        }

        // The summed pools are checked again because adding finite values can still overflow to
        // infinity.
        EsNutrientPoolSet total = TotalNutrition;
        for (int i = 0; i < total.Pools.Length; i++)
        {
            EsNutrientPool pool = total.Pools[i];
            if (!IsFiniteNonNegative(pool.Satiety) || !IsFiniteNonNegative(pool.Health)
                || !IsFiniteNonNegative(pool.Intoxication) || !IsFiniteNonNegative(pool.Psychedelic))
            {
                reasonCode = "invalid-nutrition";
                return false;
            }
        }

        // A serving needs satiety or health above 0.0001; one with only intoxication or
        // psychedelic values fails.
        if (total.TotalSatiety <= 0.0001f && total.TotalHealth <= 0.0001f)
        {
            reasonCode = "no-nutrition";
            return false;
        }

        reasonCode = "ok";
        return true;
    }

    /// <summary>
    /// Walks this payload's pools and looks each category up in expected; each of the four values
    /// must be within NutritionTolerance, so 10 and 10.015 match (tolerance 0.02) and so do 100 and
    /// 100.05 (tolerance 0.1).
    /// </summary>
    public bool NutritionMatches(EsNutrientPoolSet expected)
    {
        if (expected == null) return false;
        EsNutrientPoolSet actual = TotalNutrition;
        for (int i = 0; i < actual.Pools.Length; i++)
        {
            EsNutrientPool actualPool = actual.Pools[i];
            EsNutrientPool expectedPool = expected.Get(actualPool.Category);
            if (!NearlyEqual(actualPool.Satiety, expectedPool.Satiety)
                || !NearlyEqual(actualPool.Health, expectedPool.Health)
                || !NearlyEqual(actualPool.Intoxication, expectedPool.Intoxication)
                || !NearlyEqual(actualPool.Psychedelic, expectedPool.Psychedelic))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Can only reduce nutrition: each value gets its own factor target/current clamped to [0,1],
    /// and any target above the current value plus tolerance fails. For example, satiety 200 with
    /// target 150 gives a factor of 0.75.
    /// </summary>
    public bool TryApplyNutritionTarget(EsNutrientPoolSet target, out string reasonCode)
    {
        reasonCode = "invalid-spoilage-nutrition";
        if (target == null) return false;

        // The total is computed once; each pass scales only its own category, so the pools read
        // for later categories are not affected by earlier passes.
        EsNutrientPoolSet actual = TotalNutrition;
        for (int i = 0; i < actual.Pools.Length; i++)
        {
            EsNutrientPool actualPool = actual.Pools[i];
            EsNutrientPool targetPool = target.Get(actualPool.Category);
            if (!TryGetReductionFactor(actualPool.Satiety, targetPool.Satiety, out float satietyFactor)
                || !TryGetReductionFactor(actualPool.Health, targetPool.Health, out float healthFactor)
                || !TryGetReductionFactor(actualPool.Intoxication, targetPool.Intoxication, out float intoxicationFactor)
                || !TryGetReductionFactor(actualPool.Psychedelic, targetPool.Psychedelic, out float psychedelicFactor))
            {
                // Categories are scaled as the loop runs, so a false result here comes after any
                // earlier categories in the loop have already been reduced.
                return false;
            }

            // Every contributing pool in the category gets the same factors, keeping the split
            // between solids and broth unchanged.
            ScaleCategoryNutrition(actualPool.Category, satietyFactor, healthFactor, intoxicationFactor, psychedelicFactor);
        }

        reasonCode = "ok";
        return true;
    }

    public void WriteToTree(ITreeAttribute tree)
    {
        if (tree == null) return;

        // Stamps CurrentVersion rather than Version, so a payload read as version 1 is saved as
        // version 2.
        tree.SetInt("version", CurrentVersion);
        tree.SetBool("starterBroth", IsStarterBroth);
        tree.SetFloat("starterMaturityHours", IsStarterBroth ? StarterMaturityHours : 0f);
        TreeAttribute solid = new TreeAttribute();
        SolidNutrition.WriteToTree(solid);
        tree["solidNutrition"] = solid;

        TreeAttribute broth = new TreeAttribute();
        Broth.WriteToTree(broth);
        tree["broth"] = broth;

        TreeAttribute catalog = new TreeAttribute();
        EsStewServingMath.WriteServingStacks(catalog, VisualCatalog);
        tree["visualCatalog"] = catalog;
    }

    public static EsBowlServingPayload ReadFromTree(ITreeAttribute tree, IWorldAccessor world)
    {
        if (tree == null) return null;

        // A missing version reads as 0 and is rejected, so the caller gets null.
        int version = tree.GetInt("version", 0);
        if (version < MinimumSupportedVersion || version > CurrentVersion) return null;

        // Starter fields are read only from version 2 rows; version 1 rows load as non-starter
        // with zero maturity.
        bool isStarter = version >= 2 && tree.GetBool("starterBroth", false);
        return new EsBowlServingPayload
        {
            Version = version,
            SolidNutrition = EsNutrientPoolSet.ReadFromTree(tree.GetTreeAttribute("solidNutrition")),
            Broth = EsBrothMixture.ReadFromTree(tree.GetTreeAttribute("broth"), world),
            VisualCatalog = EsStewServingMath.DeserializeServingStacks(tree.GetTreeAttribute("visualCatalog"), world),
            IsStarterBroth = isStarter,
            StarterMaturityHours = isStarter ? Math.Max(0f, tree.GetFloat("starterMaturityHours", 0f)) : 0f
        };
    }

    public static EsBowlServingPayload FromAttributes(ItemStack stack, IWorldAccessor world)
    {
        // A null stack, null attributes or a missing key all reach ReadFromTree as null and yield
        // null.
        return ReadFromTree(stack?.Attributes?.GetTreeAttribute(AttributeKey), world);
    }

    public static void SaveToAttributes(ItemStack stack, EsBowlServingPayload payload)
    {
        if (stack == null) return;
        // Passing a null payload clears the stored key instead of writing an empty tree.
        stack.Attributes ??= new TreeAttribute();
        if (payload == null)
        {
            stack.Attributes.RemoveAttribute(AttributeKey);
            return;
        }

        TreeAttribute tree = new TreeAttribute();
        payload.WriteToTree(tree);
        stack.Attributes[AttributeKey] = tree;
    }

    private void ScaleCategoryNutrition(
        EnumFoodCategory category,
        float satietyFactor,
        float healthFactor,
        float intoxicationFactor,
        float psychedelicFactor)
    {
        ScalePool(SolidNutrition.Get(category), satietyFactor, healthFactor, intoxicationFactor, psychedelicFactor);
        for (int i = 0; i < Broth.Components.Count; i++)
        {
            EsBrothComponent component = Broth.Components[i];
            // Skips components with no nutrition mass; the rest are matched on their normalized
            // category.
            if (component?.NutritionMass == null
                || EsNutrientPoolSet.NormalizeCategory(component.NutritionMass.Category) != category)
            {
                continue;
            }

            ScalePool(component.NutritionMass, satietyFactor, healthFactor, intoxicationFactor, psychedelicFactor);
        }

        // Infused nutrition is scaled last, so all three sources that feed TotalNutrition are
        // covered.
        ScalePool(Broth.InfusedNutrition.Get(category), satietyFactor, healthFactor, intoxicationFactor, psychedelicFactor);
    }

    private static void ScalePool(
        EsNutrientPool pool,
        float satietyFactor,
        float healthFactor,
        float intoxicationFactor,
        float psychedelicFactor)
    {
        if (pool == null) return;
        pool.Satiety *= satietyFactor;
        pool.Health *= healthFactor;
        pool.Intoxication *= intoxicationFactor;
        pool.Psychedelic *= psychedelicFactor;
    }

    private static bool TryGetReductionFactor(float current, float target, out float factor)
    {
        factor = 0f;
        if (!IsFiniteNonNegative(current) || !IsFiniteNonNegative(target)) return false;

        // With current 50 and target 40 the tolerance is 0.05, so the target passes and the factor
        // is 0.8.
        float tolerance = NutritionTolerance(current, target);
        if (target > current + tolerance) return false;
        // Near-zero current values avoid the division; this succeeds only when the target is also
        // within tolerance, leaving the factor at 0.
        if (current <= 0.0001f)
        {
            return target <= tolerance;
        }

        factor = Math.Max(0f, Math.Min(1f, target / current));
        return true;
    }

    private static bool NearlyEqual(float left, float right)
    {
        return float.IsFinite(left) && float.IsFinite(right)
            && Math.Abs(left - right) <= NutritionTolerance(left, right);
    }

    private static float NutritionTolerance(float left, float right)
    {
        // The result is the larger of 0.02 absolute and 0.1% of the larger magnitude; 0.1% reaches
        // 0.02 at a magnitude of 20.
        return Math.Max(0.02f, Math.Max(Math.Abs(left), Math.Abs(right)) * StarterLitresTolerance);
    }

    private static bool IsFiniteNonNegative(float value)
    {
        // Values down to -0.0001 pass, so rounding just below zero is not rejected.
        return float.IsFinite(value) && value >= -0.0001f;
    }

    private static bool IsValidPool(EsNutrientPool pool, bool allowSolidUnits)
    {
        if (pool == null || !IsFiniteNonNegative(pool.Satiety) || !IsFiniteNonNegative(pool.Health)
            || !IsFiniteNonNegative(pool.Intoxication) || !IsFiniteNonNegative(pool.Psychedelic)
            || !float.IsFinite(pool.SolidContentUnits) || pool.SolidContentUnits < 0f)
        {
            return false;
        }

        // When allowSolidUnits is false, a pool holding more than 0.0001 solid units is invalid.
        return allowSolidUnits || pool.SolidContentUnits <= 0.0001f;
    }
}

/// <summary>
/// One liquid source in a broth mixture: its code, source stack, volume in litres and the nutrition
/// it carries.
/// </summary>
public sealed class EsBrothComponent
{
    public string SourceCode { get; set; } = string.Empty;
    public ItemStack SourceStack { get; set; }
    public float Litres { get; set; }
    /// <summary>
    /// A fresh component starts with an Unknown-category pool, so NutritionMass is not null unless
    /// it is set to null.
    /// </summary>
    public EsNutrientPool NutritionMass { get; set; } = new()
    {
        Category = EnumFoodCategory.Unknown
    };

    public EsBrothComponent Clone()
    {
        // Copies each field; a null nutrition mass is replaced by a new Unknown-category pool, so
        // a clone never has a null mass.
        return new EsBrothComponent
        {
            SourceCode = SourceCode,
            SourceStack = EsBrothMixture.CloneSourceStack(SourceStack),
            Litres = Litres,
            NutritionMass = NutritionMass?.Clone() ?? new EsNutrientPool { Category = EnumFoodCategory.Unknown }
        };
    }
}
