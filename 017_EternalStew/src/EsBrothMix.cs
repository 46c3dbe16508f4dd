/*
 * Keeps a broth as a list of liquid components plus a separate set of infused nutrient pools, and
 * supports merging, scaling, partial removal and tree-attribute persistence. Additions go through
 * AddNutritionMass, which merges into an existing component when the source key and normalized
 * food category both match, otherwise appending a new one. Scaling, previews and RemoveLitres all
 * work on one fraction of TotalLitres applied evenly to every component and to the infused pools.
 * Infused nutrition only survives while the mixture holds liquid. EsBrothVisuals reads the
 * components to choose a bowl texture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace EternalStew
{
    public sealed class EsBrothMixture
    {
        /// <summary>
        /// Component order is insertion order; GetDominantSourceStack and the texture choice use it
        /// to break ties in litres.
        /// </summary>
        private readonly List<EsBrothComponent> components = new();
        private EsNutrientPoolSet infusedNutrition = new EsNutrientPoolSet();
        private const string ComponentPrefix = "component";
        private const string InfusedNutritionKey = "infusedNutrition";

        public IReadOnlyList<EsBrothComponent> Components { get { return components; } }
        public EsNutrientPoolSet InfusedNutrition { get { return infusedNutrition; } }
        /// <summary>
        /// Negative or null components count as zero, so the total is never negative.
        /// </summary>
        public float TotalLitres { get { return components.Sum(component => Math.Max(0f, component?.Litres ?? 0f)); } }

        public EsNutrientPoolSet TotalNutrition
        {
            get
            {
                EsNutrientPoolSet result = new EsNutrientPoolSet();
                // Component nutrition is summed first, then each infused pool, into a fresh set,
                // so callers can change the result without touching the mixture.
                for (int i = 0; i < components.Count; i++) result.Add(components[i]?.NutritionMass);
                for (int i = 0; i < infusedNutrition.Pools.Length; i++) result.Add(infusedNutrition.Pools[i]);
                return result;
            }
        }

        public EsBrothMixture Clone()
        {
            // A copy through Scaled(1f), so each component is cloned and its nutrition pool
            // rebuilt rather than shared.
            return Scaled(1f);
        }

        public EsBrothMixture Scaled(float factor)
        {
            factor = Math.Max(0f, factor);
            EsBrothMixture result = new EsBrothMixture();
            // A factor at or near zero yields an empty mixture, dropping infused nutrition as
            // well.
            if (factor <= 0.0001f) return result;
            for (int i = 0; i < components.Count; i++)
            {
                if (components[i] == null) continue;
                EsBrothComponent scaled = components[i].Clone();
                scaled.Litres *= factor;
                // A component with no nutrition pool gets an empty Unknown pool, so later code can
                // add into it without a null check.
                scaled.NutritionMass = scaled.NutritionMass?.Scaled(factor) ?? new EsNutrientPool { Category = EnumFoodCategory.Unknown };
                result.components.Add(scaled);
            }
            result.infusedNutrition = infusedNutrition?.Scaled(factor) ?? new EsNutrientPoolSet();
            return result;
        }

        public EsBrothMixture PreviewSlice(float litres)
        {
            float totalLitres = TotalLitres;
            if (totalLitres <= 0.0001f || litres <= 0.0001f) return new EsBrothMixture();
            // The slice is a fraction of the whole, clamped to 0..1: asking for 2 L of an 8 L
            // broth gives a 0.25 copy, and asking for 20 L gives a full copy.
            return Scaled(Math.Min(1f, Math.Max(0f, litres / totalLitres)));
        }

        public void Clear()
        {
            components.Clear();
            infusedNutrition = new EsNutrientPoolSet();
        }

        public void AddInfusedNutrition(EsNutrientPoolSet nutrition)
        {
            // Infused nutrition is ignored while the mixture is empty, keeping it tied to liquid
            // that can carry it.
            if (nutrition == null || TotalLitres <= 0.0001f) return;
            if (infusedNutrition == null) infusedNutrition = new EsNutrientPoolSet();
            for (int i = 0; i < nutrition.Pools.Length; i++)
            {
                EsNutrientPool pool = nutrition.Pools[i];
                if (!pool.HasNutrition) continue;
                EsNutrientPool infused = pool.Clone();
                // Solid content is zeroed so infused pools add nutrients without adding solid
                // content units.
                infused.SolidContentUnits = 0f;
                infusedNutrition.Add(infused);
            }
        }

        /// <summary>
        /// Per-litre values are multiplied by the volume: 100 satiety per litre and 0.5 L store 50
        /// satiety. A null property set still adds the liquid, with zero nutrition and category
        /// Unknown.
        /// </summary>
        public void Add(ItemStack sourceStack, float litres, FoodNutritionProperties nutritionPerLitre)
        {
            if (!float.IsFinite(litres) || litres <= 0.0001f) return;
            EsNutrientPool nutritionMass = new EsNutrientPool { Category = EsNutrientPoolSet.NormalizeCategory(nutritionPerLitre?.FoodCategory ?? EnumFoodCategory.Unknown) };
            if (nutritionPerLitre != null)
            {
                nutritionMass.Satiety = nutritionPerLitre.Satiety * litres;
                nutritionMass.Health = nutritionPerLitre.Health * litres;
                nutritionMass.Intoxication = nutritionPerLitre.Intoxication * litres;
                nutritionMass.Psychedelic = nutritionPerLitre.Psychedelic * litres;
            }
            AddNutritionMass(sourceStack, null, litres, nutritionMass);
        }

        public void AddNutritionMass(ItemStack sourceStack, float litres, EsNutrientPool nutritionMass)
        {
            AddNutritionMass(sourceStack, null, litres, nutritionMass);
        }

        /// <summary>
        /// Source code falls back from the cloned stack's code, to the caller's stack, to the given
        /// fallback, to empty. Because the category is normalized before matching, two sources that
        /// normalize alike merge into one component, and their litres and the four nutrition values
        /// are summed.
        /// </summary>
        private void AddNutritionMass(ItemStack sourceStack, string fallbackSourceCode, float litres, EsNutrientPool nutritionMass)
        {
            if (!float.IsFinite(litres) || litres <= 0.0001f) return;
            ItemStack stockStack = CloneSourceStack(sourceStack);
            string sourceCode = stockStack?.Collectible?.Code?.ToString() ?? sourceStack?.Collectible?.Code?.ToString() ?? fallbackSourceCode ?? string.Empty;
            string key = BuildComponentKey(sourceCode, stockStack);
            EnumFoodCategory category = EsNutrientPoolSet.NormalizeCategory(nutritionMass?.Category ?? EnumFoodCategory.Unknown);

            EsBrothComponent matching = components.FirstOrDefault(existing =>
                existing != null &&
                existing.NutritionMass?.Category == category &&
                string.Equals(BuildComponentKey(existing.SourceCode, existing.SourceStack), key, StringComparison.Ordinal));
            if (matching == null)
            {
                matching = new EsBrothComponent { SourceCode = sourceCode, SourceStack = stockStack, NutritionMass = new EsNutrientPool { Category = category } };
                components.Add(matching);
            }
            matching.Litres += litres;
            if (nutritionMass != null)
            {
                matching.NutritionMass.Satiety += nutritionMass.Satiety;
                matching.NutritionMass.Health += nutritionMass.Health;
                matching.NutritionMass.Intoxication += nutritionMass.Intoxication;
                matching.NutritionMass.Psychedelic += nutritionMass.Psychedelic;
            }
        }

        /// <summary>
        /// Components are merged before the infused pools, so AddInfusedNutrition's empty-mixture
        /// check already counts the newly added liquid.
        /// </summary>
        public void Add(EsBrothMixture addition)
        {
            if (addition == null) return;
            for (int i = 0; i < addition.components.Count; i++)
            {
                EsBrothComponent component = addition.components[i];
                if (component == null) continue;
                AddNutritionMass(component.SourceStack, component.SourceCode, component.Litres, component.NutritionMass);
            }
            AddInfusedNutrition(addition.infusedNutrition);
        }

        public EsNutrientPoolSet PreviewNutrition(float litres)
        {
            float totalLitres = TotalLitres;
            if (totalLitres <= 0.0001f || litres <= 0.0001f) return new EsNutrientPoolSet();
            float fraction = Math.Min(1f, Math.Max(0f, litres / totalLitres));
            // Uses the same clamped fraction as RemoveLitres but leaves the mixture unchanged.
            return TotalNutrition.Scaled(fraction);
        }

        public EsNutrientPoolSet RemoveLitres(float litres)
        {
            float totalLitres = TotalLitres;
            if (totalLitres <= 0.0001f || litres <= 0.0001f) return new EsNutrientPoolSet();
            float fraction = Math.Min(1f, Math.Max(0f, litres / totalLitres));
            // The removed share is taken from the totals before any component is scaled down.
            EsNutrientPoolSet removedNutrition = TotalNutrition.Scaled(fraction);
            float keepFraction = 1f - fraction;
            // Runs backwards so RemoveAt does not skip the next entry. Taking 1 L from 4 L gives
            // fraction 0.25, so every component keeps 0.75 of its litres and nutrition; taking 4 L
            // or more keeps 0 and drops them all.
            for (int i = components.Count - 1; i >= 0; i--)
            {
                EsBrothComponent component = components[i];
                if (component == null)
                {
                    components.RemoveAt(i);
                    continue;
                }
                component.Litres *= keepFraction;
                component.NutritionMass = component.NutritionMass?.Scaled(keepFraction) ?? new EsNutrientPool { Category = EnumFoodCategory.Unknown };
                if (component.Litres <= 0.0001f) components.RemoveAt(i);
            }
            infusedNutrition?.RemoveFraction(fraction);
            // Once no components remain, infused nutrition is reset, as AddInfusedNutrition would
            // refuse it anyway.
            if (components.Count == 0)
            {
                infusedNutrition = new EsNutrientPoolSet();
            }
            return removedNutrition;
        }

        public ItemStack GetDominantSourceStack()
        {
            // OrderByDescending is stable, so among equal volumes the earliest added component
            // wins; the result is a one-item clone, or null when there are no components.
            EsBrothComponent dominant = components.Where(component => component != null).OrderByDescending(component => component.Litres).FirstOrDefault();
            return CloneSourceStack(dominant?.SourceStack);
        }

        public void WriteToTree(ITreeAttribute tree)
        {
            if (tree == null) return;
            // The count includes null components; they are written with zero litres, which
            // ReadFromTree then skips.
            tree.SetInt("len", components.Count);
            for (int i = 0; i < components.Count; i++)
            {
                EsBrothComponent component = components[i];
                var stateTree = new TreeAttribute();
                stateTree.SetString("sourceCode", component?.SourceCode ?? string.Empty);
                stateTree.SetFloat("litres", Math.Max(0f, component?.Litres ?? 0f));
                if (component?.SourceStack != null) stateTree.SetItemstack("sourceStack", component.SourceStack);
                EsNutrientPool pool = component?.NutritionMass;
                stateTree.SetInt("category", (int)EsNutrientPoolSet.NormalizeCategory(pool?.Category ?? EnumFoodCategory.Unknown));
                stateTree.SetFloat("satiety", pool?.Satiety ?? 0f);
                stateTree.SetFloat("health", pool?.Health ?? 0f);
                stateTree.SetFloat("intoxication", pool?.Intoxication ?? 0f);
                stateTree.SetFloat("psychedelic", pool?.Psychedelic ?? 0f);
                tree[$"{ComponentPrefix}{i}"] = stateTree;
            }
            var infusedStateTree = new TreeAttribute();
            (infusedNutrition ?? new EsNutrientPoolSet()).WriteToTree(infusedStateTree);
            tree[InfusedNutritionKey] = infusedStateTree;
        }

        /// <summary>
        /// Entries that are missing or hold 0.0001 L or less are dropped, so indexes need not be
        /// contiguous after reading. Stacks are resolved against the world before cloning, and a
        /// missing source code defaults to the stack's code.
        /// </summary>
        public static EsBrothMixture ReadFromTree(ITreeAttribute tree, IWorldAccessor world)
        {
            EsBrothMixture result = new EsBrothMixture();
            if (tree == null) return result;
            int length = Math.Max(0, tree.GetInt("len", 0));
            for (int i = 0; i < length; i++)
            {
                ITreeAttribute stateTree = tree.GetTreeAttribute($"{ComponentPrefix}{i}");
                if (stateTree == null) continue;
                float litres = Math.Max(0f, stateTree.GetFloat("litres", 0f));
                if (!float.IsFinite(litres) || litres <= 0.0001f) continue;
                ItemStack sourceStack = stateTree.GetItemstack("sourceStack");
                if (sourceStack != null) sourceStack.ResolveBlockOrItem(world);
                sourceStack = CloneSourceStack(sourceStack);
                EsBrothComponent component = new EsBrothComponent
                {
                    SourceCode = stateTree.GetString("sourceCode", sourceStack?.Collectible?.Code?.ToString() ?? string.Empty),
                    SourceStack = sourceStack,
                    Litres = litres,
                    NutritionMass = new EsNutrientPool
                    {
                        Category = EsNutrientPoolSet.NormalizeCategory((EnumFoodCategory)stateTree.GetInt("category", (int)EnumFoodCategory.Unknown)),
                        Satiety = stateTree.GetFloat("satiety", 0f),
                        Health = stateTree.GetFloat("health", 0f),
                        Intoxication = stateTree.GetFloat("intoxication", 0f),
                        Psychedelic = stateTree.GetFloat("psychedelic", 0f)
                    }
                };
                result.components.Add(component);
            }
            result.infusedNutrition = EsNutrientPoolSet.ReadFromTree(tree.GetTreeAttribute(InfusedNutritionKey));
            // Mirrors the runtime rule that infused nutrition cannot exist without liquid.
            if (result.TotalLitres <= 0.0001f)
            {
                result.infusedNutrition = new EsNutrientPoolSet();
            }
            return result;
        }

        /// <summary>
        /// Builds a single plain-water component with no nutrition. If the world or the water item
        /// is unavailable the stack is null and the code would be empty, so the water code is
        /// written in afterwards.
        /// </summary>
        public static EsBrothMixture FromLegacyWater(IWorldAccessor world, float litres)
        {
            EsBrothMixture result = new EsBrothMixture();
            if (litres <= 0.0001f) return result;
            Item item = world?.GetItem(new AssetLocation("game:waterportion"));
            ItemStack stack = item == null ? null : new ItemStack(item, 1);
            result.Add(stack, litres, null);
            if (result.components.Count > 0 && string.IsNullOrEmpty(result.components[0].SourceCode))
            {
                result.components[0].SourceCode = "game:waterportion";
            }
            return result;
        }

        /// <summary>
        /// Components keep their own one-item clone with spoilage metadata stripped through
        /// EsStewServingMath, rather than the caller's stack.
        /// </summary>
        internal static ItemStack CloneSourceStack(ItemStack stack)
        {
            if (stack == null) return null;
            ItemStack clone = stack.Clone();
            clone.StackSize = 1;
            EsStewServingMath.StripSpoilageMetadata(clone);
            return clone;
        }

        /// <summary>
        /// A stack with a resolved collectible is keyed through
        /// EsStewServingMath.GetServingStackKey; an absent or unresolved stack falls back to the
        /// source code, or empty.
        /// </summary>
        private static string BuildComponentKey(string sourceCode, ItemStack sourceStack)
        {
            return sourceStack?.Collectible == null
                ? sourceCode ?? string.Empty
                : EsStewServingMath.GetServingStackKey(sourceStack);
        }
    }

    internal static class EsBrothVisuals
    {
        public static readonly AssetLocation DefaultTexture = new AssetLocation("game:block/liquid/weaktannin");

        /// <summary>
        /// Walks stacked components from largest volume down, skipping accepted water and any
        /// without a containable base texture, and returns a clone of the first texture found; null
        /// when none qualifies.
        /// </summary>
        public static AssetLocation SelectBowlTexture(EsBrothMixture mixture)
        {
            if (mixture?.Components == null) return null;
            foreach (EsBrothComponent component in mixture.Components
                .Where(component => component?.SourceStack != null && component.Litres > 0.0001f)
                .OrderByDescending(component => component.Litres))
            {
                ItemStack stack = component.SourceStack;
                if (EsLiquidRules.IsAcceptedWater(stack)) continue;
                WaterTightContainableProps props = BlockLiquidContainerBase.GetContainableProps(stack);
                if (props?.Texture?.Base != null) return props.Texture.Base.Clone();
            }
            return null;
        }
    }
}
