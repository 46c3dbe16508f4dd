// Stand-in for the engine's grid recipes: a recipe turns the held stack into its output (recipes/grid/*.json).
using Vintagestory.API.Common;
using Vintagestory.API.Util;

namespace Host
{
    /// <summary>A recipe of the form { "ingredient", "output" (a code), "copyAttributes" }; the engine's own grid recipes are GridRecipe.</summary>
    public class HeldStackRecipe : IRecipeBase
    {
        public AssetLocation Name { get; set; }
        public string Ingredient;
        public string Output;
        public bool CopyAttributes;

        public static IEnumerable<HeldStackRecipe> All(AssetManager assets) => assets.GetMany("recipes/grid/").Where(asset => Newtonsoft.Json.Linq.JToken.Parse(asset.ToText()) is Newtonsoft.Json.Linq.JObject json && json["output"]?.Type == Newtonsoft.Json.Linq.JTokenType.String).Select(asset =>
        {
            var recipe = asset.ToObject<HeldStackRecipe>();
            recipe.Name = asset.Location;
            return recipe;
        });

        public bool Matches(ItemStack stack) => stack != null && WildcardUtil.Match(Ingredient, stack.Collectible.Code);
    }
}
