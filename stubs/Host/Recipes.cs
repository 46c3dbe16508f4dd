// Stand-in for the engine's grid recipes: a recipe turns the held stack into its output (recipes/grid/*.json).
using Vintagestory.API.Common;
using Vintagestory.API.Util;

namespace Host
{
    public class GridRecipe : IRecipeBase
    {
        public AssetLocation Name { get; set; }
        public string Ingredient;
        public string Output;
        public bool CopyAttributes;

        public static IEnumerable<GridRecipe> All(AssetManager assets) => assets.GetMany("recipes/grid/").Select(asset =>
        {
            var recipe = asset.ToObject<GridRecipe>();
            recipe.Name = asset.Location;
            return recipe;
        });

        public bool Matches(ItemStack stack) => stack != null && WildcardUtil.Match(Ingredient, stack.Collectible.Code);
    }
}
