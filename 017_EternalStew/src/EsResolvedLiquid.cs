using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace EternalStew;

/// <summary>
/// A liquid the pot accepts: the content stack, its containable properties, its nutrition per
/// litre, and whether it counts as water.
/// </summary>
public class EsResolvedLiquid
{
    public ItemStack ContentStack { get; set; }
    public WaterTightContainableProps ContainableProps { get; set; }
    public FoodNutritionProperties NutritionPerLitre { get; set; }
    public bool IsWater { get; set; }
}
