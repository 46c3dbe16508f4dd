/*
 * Carries a stew serving's exact nutrition in an item stack attribute tree under AttributeKey,
 * holding category, satiety, health, intoxication and psychedelic values. Create writes that tree
 * from an EsNutrientPool, TryReadExact reads it back field by field, and GetNutritionProperties
 * turns it into food properties, dividing satiety by the meal multiplier. SetParticleSource stores
 * a single-item copy of the stew's visual source, which GetRandomColor uses for particle colors.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;

namespace EternalStew;

/// <summary>
/// Centralized proof that a stew serving was consumed.
/// </summary>
public sealed class ItemEternalStewNutritionPortion : Item
{
    public const string ItemCode = "eternalstew:nutritionportion";
    public const string AttributeKey = "esNutritionPortion";
    private const string ParticleSourceKey = "esParticleSource";
    private const float VanillaMealSatietyMultiplier = 1.3f;
    private const string CulinaryArtilleryModId = "aculinaryartillery";
    private const string CulinaryArtilleryVanillaMealHelperVersion = "2.0.0-dev.22";

    /// <summary>
    /// Returns null when the stack has no nutrition tree. For example, a stored satiety of 260 with
    /// the multiplier at 1.3 yields 200. Negative stored satiety is clamped to 0 before dividing.
    /// </summary>
    public override FoodNutritionProperties GetNutritionProperties(
        IWorldAccessor world,
        ItemStack itemstack,
        Entity forEntity)
    {
        ITreeAttribute? attribute = itemstack?.Attributes?.GetTreeAttribute(AttributeKey);
        if (attribute == null)
        {
            return null!;
        }

        EnumFoodCategory category = EsNutrientPoolSet.NormalizeCategory(
            (EnumFoodCategory)attribute.GetInt("category", (int)EnumFoodCategory.Unknown));
        return new FoodNutritionProperties
        {
            FoodCategory = category,
            // Vintage Story vanilla meals add 1.3x their recipe's stored
            // Satiety when the bowl is consumed. We already sum Stew's exact
            // Satiety attribute, so divide that vanilla hook away and let the
            // shared Survival code apply its one normal multiplier.
            Satiety = Math.Max(0f, attribute.GetFloat("satiety", 0f))
                / GetMealSatietyMultiplier(world),
            Health = attribute.GetFloat("health", 0f),
            Intoxication = attribute.GetFloat("intoxication", 0f),
            Psychedelic = attribute.GetFloat("psychedelic", 0f)
        };
    }
    /// <summary>
    /// Returns 1.3 when the mod identified by CulinaryArtilleryModId is absent, reports no version,
    /// or reports a version at least CulinaryArtilleryVanillaMealHelperVersion; only an older
    /// reported version gives 1, which leaves satiety undivided.
    /// </summary>
    internal static float GetMealSatietyMultiplier(IWorldAccessor? world)
    {
        Mod? mod = world?.Api?.ModLoader?.GetMod(CulinaryArtilleryModId);
        if (mod == null)
        {
            return VanillaMealSatietyMultiplier;
        }
        string? version = mod.Info?.Version;
        if (string.IsNullOrWhiteSpace(version))
        {
            return VanillaMealSatietyMultiplier;
        }
        return GameVersion.IsAtLeastVersion(
            version,
            CulinaryArtilleryVanillaMealHelperVersion)
            ? VanillaMealSatietyMultiplier
            : 1f;
    }
    /// <summary>
    /// Returns null when the portion item can't be found in the world or the amount is null or
    /// empty. The category is normalized and satiety clamped at 0 on write, the same treatment the
    /// readers apply, so values round-trip unchanged.
    /// </summary>
    public static ItemStack Create(IWorldAccessor world, EsNutrientPool amount)
    {
        Item? portionItem = world?.GetItem(new AssetLocation(ItemCode));
        if (portionItem == null || amount == null || amount.IsEmpty)
        {
            return null!;
        }
        ItemStack output = new(portionItem);
        TreeAttribute attribute = new();
        attribute.SetInt("category", (int)EsNutrientPoolSet.NormalizeCategory(amount.Category));
        attribute.SetFloat("satiety", Math.Max(0f, amount.Satiety));
        attribute.SetFloat("health", amount.Health);
        attribute.SetFloat("intoxication", amount.Intoxication);
        attribute.SetFloat("psychedelic", amount.Psychedelic);
        output.Attributes[AttributeKey] = attribute;
        return output;
    }
    /// <summary>
    /// Succeeds whenever the tree exists; missing fields read as 0 and a missing category as
    /// Unknown before normalizing. On false, amount is null.
    /// </summary>
    public static bool TryReadExact(ItemStack? stack, out EsNutrientPool amount)
    {
        amount = null!;
        ITreeAttribute? attribute = stack?.Attributes?.GetTreeAttribute(AttributeKey);
        if (attribute == null)
        {
            return false;
        }
        amount = new EsNutrientPool
        {
            Category = EsNutrientPoolSet.NormalizeCategory(
                (EnumFoodCategory)attribute.GetInt("category", (int)EnumFoodCategory.Unknown)),
            Satiety = Math.Max(0f, attribute.GetFloat("satiety", 0f)),
            Health = attribute.GetFloat("health", 0f),
            Intoxication = attribute.GetFloat("intoxication", 0f),
            Psychedelic = attribute.GetFloat("psychedelic", 0f)
        };
        return true;
    }

    /// <summary>
    /// Clones the source so the stored stack is separate from the caller's, sets it to one item,
    /// and strips spoilage metadata before storing it. Does nothing when the portion is null or the
    /// source has no collectible.
    /// </summary>
    public static void SetParticleSource(ItemStack portion, ItemStack visualSource)
    {
        if (portion == null || visualSource?.Collectible == null)
        {
            return;
        }

        ItemStack particleSource = visualSource.Clone();
        particleSource.StackSize = 1;
        EsStewServingMath.StripSpoilageMetadata(particleSource);
        portion.Attributes.SetItemstack(ParticleSourceKey, particleSource);
    }

    /// <summary>
    /// Resolves the stored source against the client world and delegates to its collectible; falls
    /// back to this item's own color when nothing is stored, the source doesn't resolve, or it
    /// resolves to this item.
    /// </summary>
    public override int GetRandomColor(ICoreClientAPI capi, ItemStack stack)
    {
        ItemStack? source = stack?.Attributes?.GetItemstack(ParticleSourceKey, null);
        source?.ResolveBlockOrItem(capi?.World);
        if (source?.Collectible != null && source.Collectible != this)
        {
            return source.Collectible.GetRandomColor(capi, source);
        }

        return base.GetRandomColor(capi, stack);
    }
}
