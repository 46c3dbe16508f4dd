// Stand-in for the engine's crafting grid recipes: an output resolved to a stack when the recipes are loaded.
namespace Vintagestory.API.Common
{
    public class CraftingRecipeIngredient
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public int Quantity = 1;
        public ItemStack ResolvedItemStack;

        /// <summary>Looks the code up in the world; false if no such block or item.</summary>
        public bool Resolve(IWorldAccessor resolver, string sourceForErrorLogging)
        {
            if (Type == EnumItemClass.Block)
            {
                var block = resolver.GetBlock(Code);
                ResolvedItemStack = block == null ? null : new ItemStack(block, Quantity);
            }
            else
            {
                var item = resolver.GetItem(Code);
                ResolvedItemStack = item == null ? null : new ItemStack(item, Quantity);
            }
            if (ResolvedItemStack == null) resolver.Logger.Warning("{0}: no such {1} {2}", sourceForErrorLogging, Type.ToString().ToLowerInvariant(), Code);
            return ResolvedItemStack != null;
        }
    }

    public class GridRecipe
    {
        public AssetLocation Name;
        public string IngredientPattern;
        public int Width = 3, Height = 3;
        public CraftingRecipeIngredient Output;
    }
}
