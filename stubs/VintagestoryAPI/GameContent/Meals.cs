// Stand-in for the base game's meals and cooking containers: contents and servings in the stack's attributes, nutrition summed from the contents.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// <summary>
    /// The game's recipe also holds ingredients, cooking and perish settings, and names its output
    /// from language entries; here a name is only the code plus the first ingredient.
    /// </summary>
    public class CookingRecipe
    {
        public string Code;
        public AssetLocation PerishableByCode;
        /// <summary>The meal's name: its recipe code, with the first ingredient.</summary>
        public string GetOutputName(IWorldAccessor worldForResolve, ItemStack[] inputStacks)
            => Code + (inputStacks != null && inputStacks.Length > 0 && inputStacks[0] != null ? " (" + inputStacks[0].GetName() + ")" : "");
    }

    /// <summary>A collectible holding a meal: recipe code, contents and servings in the stack's attributes.</summary>
    public interface IBlockMealContainer
    {
        string GetRecipeCode(IWorldAccessor world, ItemStack containerStack);
        ItemStack[] GetNonEmptyContents(IWorldAccessor world, ItemStack containerStack);
        float GetQuantityServings(IWorldAccessor world, ItemStack containerStack);
        void SetContents(string recipeCode, ItemStack containerStack, ItemStack[] stacks, float quantityServings = 1);
        void SetQuantityServings(IWorldAccessor world, ItemStack containerStack, float quantityServings);
    }

    public class BlockMeal : Block, IBlockMealContainer
    {
        public string GetRecipeCode(IWorldAccessor world, ItemStack containerStack) => containerStack.Attributes.GetString("recipeCode");

        public ItemStack[] GetNonEmptyContents(IWorldAccessor world, ItemStack containerStack)
        {
            var tree = containerStack.Attributes.GetTreeAttribute("contents");
            if (tree == null) return new ItemStack[0];
            var stacks = new List<ItemStack>();
            for (int i = 0; tree.HasAttribute(i.ToString()); i++)
            {
                var stack = tree.GetItemstack(i.ToString());
                if (stack == null) continue;
                if (world != null) stack.ResolveBlockOrItem(world);
                stacks.Add(stack);
            }
            return stacks.ToArray();
        }

        public float GetQuantityServings(IWorldAccessor world, ItemStack containerStack) => (float)containerStack.Attributes.GetDouble("quantityServings");

        public void SetQuantityServings(IWorldAccessor world, ItemStack containerStack, float quantityServings)
            => containerStack.Attributes.SetDouble("quantityServings", quantityServings);

        public void SetContents(string recipeCode, ItemStack containerStack, ItemStack[] stacks, float quantityServings = 1)
        {
            if (recipeCode != null) containerStack.Attributes.SetString("recipeCode", recipeCode);
            else containerStack.Attributes.RemoveAttribute("recipeCode");
            var tree = new TreeAttribute();
            for (int i = 0; i < stacks.Length; i++) tree.SetItemstack(i.ToString(), stacks[i]?.Clone());
            containerStack.Attributes["contents"] = tree;
            containerStack.Attributes.SetDouble("quantityServings", quantityServings);
        }

        public CookingRecipe GetCookingRecipe(IWorldAccessor world, ItemStack containerStack)
        {
            var code = GetRecipeCode(world, containerStack);
            return code == null ? null : new CookingRecipe { Code = code };
        }

        /// <summary>A stack's own nutrition when in a meal: its "nutritionPropsWhenInMeal" attribute, else its nutrition properties.</summary>
        public static FoodNutritionProperties GetIngredientStackNutritionProperties(IWorldAccessor world, ItemStack stack, EntityAgent forEntity)
        {
            if (stack?.Collectible == null) return null;
            var inMeal = stack.Collectible.Attributes?["nutritionPropsWhenInMeal"];
            if (inMeal != null && inMeal.Exists) return inMeal.AsObject<FoodNutritionProperties>();
            return stack.Collectible.GetNutritionProperties(world, stack, forEntity);
        }

        /// <summary>Each content's nutrition, scaled by its stack size when asked, and by the multipliers.</summary>
        public static FoodNutritionProperties[] GetContentNutritionProperties(IWorldAccessor world, ItemSlot inSlot, ItemStack[] contentStacks, EntityAgent forEntity, bool mulWithStacksize = false, float nutritionMul = 1, float healthMul = 1)
        {
            var result = new List<FoodNutritionProperties>();
            foreach (var stack in contentStacks ?? new ItemStack[0])
            {
                var props = GetIngredientStackNutritionProperties(world, stack, forEntity)?.Clone();
                if (props == null) continue;
                float mul = mulWithStacksize ? stack.StackSize : 1;
                props.Satiety *= mul * nutritionMul;
                props.Health *= mul * healthMul;
                result.Add(props);
            }
            return result.ToArray();
        }

        /// <summary>A meal gives this many times its contents' satiety.</summary>
        public const float MealSatietyMultiplier = 1.3f;

        /// <summary>The meal's nutrition as eaten: its contents', satiety times the meal multiplier.</summary>
        public FoodNutritionProperties[] GetContentNutritionProperties(IWorldAccessor world, ItemSlot inSlot, EntityAgent forEntity)
        {
            var mul = GetNutritionHealthMul(world, inSlot, forEntity);
            return GetContentNutritionProperties(world, inSlot, GetNonEmptyContents(world, inSlot.Itemstack), forEntity, true, mul[0] * MealSatietyMultiplier, mul[1]);
        }

        /// <summary>Nutrition and health multipliers: both 1 in the stand-in.</summary>
        public float[] GetNutritionHealthMul(IWorldAccessor world, ItemSlot inSlot, EntityAgent forEntity) => new float[] { 1, 1 };

        public virtual string GetContentNutritionFacts(IWorldAccessor world, ItemSlot inSlotorFirstSlot, ItemStack[] contentStacks, EntityAgent forEntity, bool mulWithStacksize = false, float nutritionMul = 1, float healthMul = 1)
        {
            var props = GetContentNutritionProperties(world, inSlotorFirstSlot, contentStacks, forEntity, mulWithStacksize, nutritionMul, healthMul);
            var sb = new StringBuilder();
            sb.AppendLine("Nutrition facts");
            foreach (var group in props.GroupBy(p => p.FoodCategory)) sb.AppendLine("- " + group.Key + ": " + Math.Round(group.Sum(p => p.Satiety)) + " sat.");
            float health = props.Sum(p => p.Health);
            if (health != 0) sb.AppendLine("- Health: " + health.ToString("0.##") + " hp");
            return sb.ToString();
        }

        /// <summary>Seconds of holding the right mouse button that eating a meal takes.</summary>
        public const float EatSeconds = 1.5f;

        /// <summary>Eats as many of the remaining servings as the player has room for (the "hunger" watched
        /// attributes currentsaturation / maxsaturation); returns the servings eaten.</summary>
        public virtual float Consume(IWorldAccessor world, IPlayer eatingPlayer, ItemSlot inSlot, ItemStack[] contentStacks, float remainingServings, bool mulwithStackSize)
        {
            var props = GetContentNutritionProperties(world, inSlot, eatingPlayer?.Entity);
            float satietyPerServing = props.Sum(p => p.Satiety);
            var hunger = eatingPlayer?.Entity?.WatchedAttributes.GetOrAddTreeAttribute("hunger");
            if (hunger == null) return 0;
            float current = hunger.GetFloat("currentsaturation", 1500), max = hunger.GetFloat("maxsaturation", 1500);
            float eaten = satietyPerServing <= 0 ? remainingServings : Math.Min(remainingServings, Math.Max(0, max - current) / satietyPerServing);
            // Only currentsaturation changes here. In the game, eating also raises the food
            // category's nutrition level and applies the health effect through the entity's hunger
            // behavior.
            hunger.SetFloat("currentsaturation", Math.Min(max, current + eaten * satietyPerServing));
            return eaten;
        }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            // No placing here: in the game, sneaking at a block sets the bowl down instead of
            // starting to eat.
            if (GetQuantityServings(byEntity.World, slot.Itemstack) > 0) handling = EnumHandHandling.PreventDefault;
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
            => secondsUsed < EatSeconds;

        /// <summary>After eating long enough, on the server: eats, and the bowl keeps the servings left; eaten up, it becomes its
        /// emptied block (the "emptiedBlockCode" attribute).</summary>
        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            var world = byEntity.World;
            if (secondsUsed < EatSeconds || world.Side != EnumAppSide.Server || slot.Empty) return;
            float servings = GetQuantityServings(world, slot.Itemstack);
            if (servings <= 0) return;
            float eaten = Consume(world, (byEntity as EntityPlayer)?.Player, slot, GetNonEmptyContents(world, slot.Itemstack), servings, true);
            SetQuantityServings(world, slot.Itemstack, Math.Max(0, servings - eaten));
            var emptied = Attributes?["emptiedBlockCode"].AsString() is string code ? world.GetBlock(AssetLocation.Create(code, Code.Domain)) : null;
            if (servings - eaten <= 0 && emptied != null) slot.Itemstack = new ItemStack(emptied);
            slot.MarkDirty();
        }

        /// <summary>
        /// A plain half-height box named after the block; the game builds the bowl's shape,
        /// textured with its contents.
        /// </summary>
        public virtual MeshData GenMesh(ItemSlot slot, ITextureAtlasAPI targetAtlas, BlockPos forBlockPos = null) => MeshData.Box(Code.ToString(), 0, 0, 0, 1, 0.5f, 1);
        public virtual string GetMeshCacheKey(ItemSlot slot) => Code + "-" + string.Join(",", GetNonEmptyContents(api?.World, slot.Itemstack).Select(s => s.Collectible?.Code));

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            float servings = GetQuantityServings(world, inSlot.Itemstack);
            if (servings > 0) dsc.AppendLine(Math.Round(servings, 1) + " servings");
            var contents = GetNonEmptyContents(world, inSlot.Itemstack);
            if (contents.Length > 0) dsc.Append(GetContentNutritionFacts(world, inSlot, contents, null, true, servings, servings));
        }
    }

    /// <summary>A pie: a meal block whose "pieSize" attribute counts its slices.</summary>
    public class BlockPie : BlockMeal
    {
        public string State => Variant.TryGetValue("state", out var state) ? state : null;

        public static ItemStack TakeSlice(ref ItemStack pieStack)
        {
            int size = pieStack.Attributes.GetInt("pieSize", 4);
            var slice = pieStack.Clone();
            slice.Attributes.SetInt("pieSize", 1);
            if (size <= 1) pieStack = null;
            else pieStack.Attributes.SetInt("pieSize", size - 1);
            return slice;
        }
    }

    public static class MealMeshCache
    {
        /// <summary>True if any content is a rotten item.</summary>
        public static bool ContentsRotten(ItemStack[] contentStacks)
            => contentStacks != null && contentStacks.Any(s => s?.Collectible?.Code?.Path == "rot");
    }

    public enum EnumFirepitModel { Normal, Spit, Wide }

    public interface IInFirepitRenderer : IRenderer
    {
        void OnUpdate(float temperature);
        void OnCookingComplete();
    }

    public interface IInFirepitRendererSupplier
    {
        IInFirepitRenderer GetRendererWhenInFirepit(ItemStack stack, BlockEntityFirepit firepit, bool forOutputSlot);
        EnumFirepitModel GetDesiredFirepitModel(ItemStack stack, BlockEntityFirepit firepit, bool forOutputSlot);
    }

    /// <summary>A pot or cauldron that cooks in a firepit's input slot.</summary>
    public class BlockCookingContainer : Block, IInFirepitRendererSupplier
    {
        /// <summary>
        /// The game's pot works these out from the stacks in its cooking slots; here only the pot's
        /// own combustible properties count.
        /// </summary>
        public virtual float GetMeltingPoint(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot) => CombustibleProps?.MeltingPoint ?? 0;
        public virtual float GetMeltingDuration(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot) => CombustibleProps?.MeltingDuration ?? 30;
        /// <summary>
        /// No renderer here; the game's pot supplies one that draws it and its contents over the
        /// fire.
        /// </summary>
        public IInFirepitRenderer GetRendererWhenInFirepit(ItemStack stack, BlockEntityFirepit firepit, bool forOutputSlot) => null;
        public EnumFirepitModel GetDesiredFirepitModel(ItemStack stack, BlockEntityFirepit firepit, bool forOutputSlot) => EnumFirepitModel.Wide;
    }

    /// <summary>Something that handles interactions while it sits in a container's slot.</summary>
    public interface IContainedInteractable
    {
        bool OnContainedInteractStart(BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel);
        bool OnContainedInteractStep(float secondsUsed, BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel);
        void OnContainedInteractStop(float secondsUsed, BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel);
        WorldInteraction[] GetContainedInteractionHelp(BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel);
    }
}

