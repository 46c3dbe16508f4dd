/*
 * Holds one food category's running totals of satiety, health, intoxication, psychedelic effect
 * and solid content units. Its copy and scale helpers return new pools and leave the original
 * unchanged, so callers can build allocations from a pool without altering it.
 */
using System;
using Vintagestory.API.Common;

namespace EternalStew;

public sealed class EsNutrientPool
{
    public EnumFoodCategory Category { get; set; }
    public float Satiety { get; set; }
    public float Health { get; set; }
    public float Intoxication { get; set; }
    public float Psychedelic { get; set; }
    public float SolidContentUnits { get; set; }
    /// <summary>
    /// Another name for the same stored value as SolidContentUnits; writing either one changes
    /// both.
    /// </summary>
    public float IngredientUnits
    {
        get => SolidContentUnits;
        set => SolidContentUnits = value;
    }

    /// <summary>
    /// The 0.0001 tolerance treats leftover float drift as zero. A pool holding only solid units
    /// therefore has no nutrition here, yet IsEmpty below still reports it as not empty.
    /// </summary>
    public bool HasNutrition => Math.Abs(Satiety) > 0.0001f || Math.Abs(Health) > 0.0001f || Math.Abs(Intoxication) > 0.0001f || Math.Abs(Psychedelic) > 0.0001f;
    public bool IsEmpty => Math.Abs(Satiety) <= 0.0001f && Math.Abs(Health) <= 0.0001f && Math.Abs(Intoxication) <= 0.0001f && Math.Abs(Psychedelic) <= 0.0001f && SolidContentUnits <= 0.0001f;

    public EsNutrientPool Clone() => new()
    {
        Category = Category,
        Satiety = Satiety,
        Health = Health,
        Intoxication = Intoxication,
        Psychedelic = Psychedelic,
        SolidContentUnits = SolidContentUnits
    };

    public EsNutrientPool Scaled(float factor)
    {
        // Negative factors are clamped to zero, so Scaled(-2) yields a pool of zeros rather than
        // flipping signs; the category is kept by Clone.
        factor = Math.Max(0f, factor);
        var scaled = Clone();
        scaled.Satiety *= factor;
        scaled.Health *= factor;
        scaled.Intoxication *= factor;
        scaled.Psychedelic *= factor;
        scaled.SolidContentUnits *= factor;
        return scaled;
    }
}
