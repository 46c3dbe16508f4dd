/*
 * Gathers what one prepared-meal serving or pie slice hands over: solid nutrition by category,
 * broth liquid, and display stacks. Its satiety and health totals add the solid and broth parts
 * together.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace EternalStew;

internal sealed class EsPreparedMealContribution
{
    public EsPreparedMealKind Kind { get; set; }
    public float SourceServings { get; set; }
    public EsNutrientPoolSet SolidNutrition { get; } = new();
    public EsBrothMixture Broth { get; } = new();
    public List<ItemStack> VisualIngredients { get; } = new();

    public float SolidContentUnits => SolidNutrition.TotalSolidContentUnits;
    public float LiquidLitres => Broth.TotalLitres;
    public float TotalSatiety => SolidNutrition.TotalSatiety + Broth.TotalNutrition.TotalSatiety;
    public float TotalHealth => SolidNutrition.TotalHealth + Broth.TotalNutrition.TotalHealth;
}
