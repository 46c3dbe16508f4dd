/*
 * Extends the vanilla meal bowl so that its look, tooltip text and eating effects follow data
 * stored on the bowl stack. The three render entry points (OnBeforeRender, GenMesh,
 * GetMeshCacheKey) share one descriptor lookup: rotten contents get a fresh descriptor with the
 * rotten flag, and otherwise the stored descriptor is preferred. That descriptor goes to the mesh
 * builder mod system, and base rendering is used whenever no mesh comes back. On the server,
 * eating a bite that leaves servings reads bonus values from the bowl and applies warmth and a
 * timed hunger-rate modifier. Each effect is mirrored into the player's watched attributes with a
 * wall-clock expiry, and a delayed callback clears them only once the latest expiry has passed.
 */
using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace EternalStew
{
    /// <summary>
    /// Stew bowl block: custom meal mesh, servings text and on-eat warmth/hunger bonuses.
    /// All vanilla MealBlock behaviours are preserved by deriving from it.
    /// </summary>
    public class BlockMealStewBonus : BlockMeal
    {
        /// <summary>
        /// Mesh builder mod system; OnLoaded fills it only on the client and the render methods
        /// fetch it lazily if it is still null, so on the server rendering falls back to base.
        /// </summary>
        private EsMealMeshBuilder mealMeshBuilder;
        /// <summary>
        /// The first three keys are read from the bowl stack's attributes when a bite is eaten; a
        /// missing key reads as zero and disables that bonus.
        /// </summary>
        private const string WarmBonusAttrKey = "esWarmBonusC";
        private const string HungerRateBonusAttrKey = "esHungerRateBonus";
        private const string HungerRateDurationAttrKey = "esHungerRateDurationSec";
        /// <summary>
        /// Stat category and modifier code for the hunger bonus; because one fixed code is used,
        /// each new meal overwrites the earlier value instead of adding to it.
        /// </summary>
        private const string HungerRateStatKey = "hungerrate";
        private const string HungerRateModKey = "eternalstew";
        /// <summary>
        /// Keys written to the eating player's watched attributes: the active bonus plus an expiry
        /// as Unix milliseconds, checked by the clearing callbacks.
        /// </summary>
        private const string WarmHudBonusAttrKey = "esStewWarmBonusC";
        private const string WarmHudExpiryAttrKey = "esStewWarmExpiryMs";
        private const string HungerHudBonusAttrKey = "esStewHungerRateBonus";
        private const string HungerHudExpiryAttrKey = "esStewHungerRateExpiryMs";
        /// <summary>
        /// The warm indicator lasts a fixed 30 seconds regardless of the size of the warmth bonus.
        /// </summary>
        private const int WarmHudDurationSec = 30;
        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            if (api.Side == EnumAppSide.Client)
            {
                mealMeshBuilder = api.ModLoader.GetModSystem<EsMealMeshBuilder>(true);
            }
        }

        /// <summary>
        /// Servings line built from the recipe's output name; returns null without a recipe or
        /// world. Values that round to 0.0 switch to percent: 0.04 servings gives "4% serving of
        /// …", while 1.26 gives "1.3 serving of …".
        /// </summary>
        private static string BuildServingsLine(IWorldAccessor world, CookingRecipe recipe, ItemStack[] stacks, float servings)
        {
            if (recipe == null || world == null) return null;
            // A null contents array is swapped for an empty one so GetOutputName always receives
            // an array.
            ItemStack[] safeStacks = stacks ?? Array.Empty<ItemStack>();
            if (Math.Round(servings, 1) < 0.05)
            {
                return Lang.Get("{1}% serving of {0}", StringUtil.UcFirst(recipe.GetOutputName(world, safeStacks)), Math.Round(servings * 100f, 0));
            }
            return Lang.Get("{0} serving of {1}", Math.Round(servings, 1), StringUtil.UcFirst(recipe.GetOutputName(world, safeStacks)));
        }

        /// <summary>
        /// Same rounding rules as above, but using a given display name; a blank name returns null,
        /// which makes GetHeldItemInfo skip its replacement.
        /// </summary>
        private static string BuildServingsLine(string mealName, float servings)
        {
            if (string.IsNullOrWhiteSpace(mealName))
            {
                return null;
            }

            mealName = StringUtil.UcFirst(mealName);
            if (Math.Round(servings, 1) < 0.05)
            {
                return Lang.Get("{1}% serving of {0}", mealName, Math.Round(servings * 100f, 0));
            }

            return Lang.Get("{0} serving of {1}", Math.Round(servings, 1), mealName);
        }

        /// <summary>
        /// Used when the bowl has no recipe, so the line that GetHeldItemInfo searches for uses the
        /// vanilla language keys.
        /// </summary>
        private static string BuildVanillaFallbackServingsLine(float servings)
        {
            if (Math.Round(servings, 1) < 0.05)
            {
                return Lang.Get("meal-servingsleft-percent", Math.Round(servings * 100f, 0));
            }

            return Lang.Get("{0} servings left", Math.Round(servings, 1));
        }

        private static EsVisualDescriptor ReadVisualDescriptor(ItemStack bowl)
        {
            return EsVisualDescriptor.FromAttributes(bowl?.Attributes);
        }

        /// <summary>
        /// Rotten contents always yield a freshly built descriptor with the rotten flag set;
        /// otherwise the descriptor stored on the bowl wins, and one is built from contents only
        /// when none is stored.
        /// </summary>
        private static EsVisualDescriptor ResolveVisualDescriptor(ItemStack bowl, ItemStack[] contents)
        {
            return MealMeshCache.ContentsRotten(contents)
                ? EsVisualSelector.BuildDescriptor(contents, true, true)
                : ReadVisualDescriptor(bowl) ?? EsVisualSelector.BuildDescriptor(contents, true, false);
        }

        /// <summary>
        /// Takes the base nutrition text unchanged except for the health figure, which is
        /// reformatted below.
        /// </summary>
        public override string GetContentNutritionFacts(IWorldAccessor world, ItemSlot inSlotorFirstSlot, ItemStack[] contentStacks, EntityAgent forEntity, bool mulWithStacksize = false, float nutritionMul = 1, float healthMul = 1)
        {
            string facts = base.GetContentNutritionFacts(world, inSlotorFirstSlot, contentStacks, forEntity, mulWithStacksize, nutritionMul, healthMul);
            return FormatHealthToTwoDecimals(facts);
        }

        /// <summary>
        /// Fills the localized health template with a marker in place of the number, both with and
        /// without the plus sign, so the surrounding text can be located whatever the language.
        /// </summary>
        private static string FormatHealthToTwoDecimals(string facts)
        {
            if (string.IsNullOrEmpty(facts)) return facts;
            return FormatHealthToTwoDecimals(facts, "__ETERNALSTEW_HEALTH__", Lang.Get("Health: {0}{1} hp", "+", "__ETERNALSTEW_HEALTH__"), Lang.Get("Health: {0}{1} hp", string.Empty, "__ETERNALSTEW_HEALTH__"));
        }

        /// <summary>
        /// For each template, the text before the marker is searched for in facts. The number runs
        /// from there to the text after the marker, or to the line end when nothing follows it. The
        /// first parseable match is reformatted and returned, and only that first occurrence
        /// changes. Example: "Health: +0.3333333 hp" becomes "Health: +0.33 hp", and 2.50 becomes
        /// "2.5". If no template matches, facts is returned untouched.
        /// </summary>
        private static string FormatHealthToTwoDecimals(string facts, string valueMarker, params string[] templates)
        {
            if (string.IsNullOrEmpty(facts)) return facts;

            for (int i = 0; i < templates.Length; i++)
            {
                string template = templates[i];
                int markerIndex = template.IndexOf(valueMarker, StringComparison.Ordinal);
                if (markerIndex < 0)
                {
                    continue;
                }

                string prefix = template.Substring(0, markerIndex);
                string suffix = template.Substring(markerIndex + valueMarker.Length);
                int prefixIndex = facts.IndexOf(prefix, StringComparison.Ordinal);
                if (prefixIndex < 0) continue;

                int valueStart = prefixIndex + prefix.Length;
                // When the suffix is not found, IndexOf returns -1, which fails the check below
                // and moves on to the next template.
                int valueEnd = suffix.Length == 0 ? FindLineEnd(facts, valueStart) : facts.IndexOf(suffix, valueStart, StringComparison.Ordinal);
                if (valueEnd < valueStart) continue;

                string healthValue = facts.Substring(valueStart, valueEnd - valueStart);
                // Current culture is tried first, then invariant culture, so both "0,5" and "0.5"
                // style decimals parse.
                if (!float.TryParse(healthValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out float health)
                    && !float.TryParse(healthValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out health))
                {
                    continue;
                }

                string formatted = health.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
                return facts.Remove(valueStart, healthValue.Length).Insert(valueStart, formatted);
            }

            return facts;
        }

        /// <summary>
        /// Index of the first CR or LF at or after startIndex, or the text length when the value
        /// ends the string.
        /// </summary>
        private static int FindLineEnd(string text, int startIndex)
        {
            int next = text.IndexOfAny(new[] { '\r', '\n' }, startIndex);
            return next >= 0 ? next : text.Length;
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            ItemStack bowl = inSlot?.Itemstack;
            if (bowl == null || dsc == null || world == null) return;

            CookingRecipe recipe = GetCookingRecipe(world, bowl);
            ItemStack[] pieces = GetNonEmptyContents(world, bowl) ?? Array.Empty<ItemStack>();
            float servings = GetQuantityServings(world, bowl);

            // The vanilla line is computed before base runs so it can be located in the text base
            // appends.
            EsVisualDescriptor ingredients = ReadVisualDescriptor(bowl);
            string vanillaServingsLine = recipe != null
                ? BuildServingsLine(world, recipe, pieces, servings)
                : BuildVanillaFallbackServingsLine(servings);

            // Without a stored descriptor that renders contents, the tooltip is exactly the
            // vanilla one.
            if (ingredients?.HasRenderableContents != true)
            {
                base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
                return;
            }

            string customServingsLine = BuildServingsLine(GetHeldItemName(bowl), servings);
            // Remembering the length before base appends limits the search to this item's own
            // text, not earlier content already in the builder.
            int start = dsc.Length;
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);

            // Replacement happens only when both lines exist and differ; only the first match is
            // swapped, and nothing changes if base wrote the line differently.
            if (!string.IsNullOrEmpty(vanillaServingsLine)
                && !string.IsNullOrEmpty(customServingsLine)
                && !vanillaServingsLine.Equals(customServingsLine, StringComparison.Ordinal))
            {
                string section = dsc.ToString(start, dsc.Length - start);
                int localIndex = section.IndexOf(vanillaServingsLine, StringComparison.Ordinal);
                if (localIndex >= 0)
                {
                    dsc.Remove(start + localIndex, vanillaServingsLine.Length);
                    dsc.Insert(start + localIndex, customServingsLine);
                }
            }
        }

        /// <summary>
        /// Uses the builder's cached mesh reference for the resolved descriptor; a null reference
        /// falls back to the vanilla bowl model.
        /// </summary>
        public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
        {
            if (mealMeshBuilder == null) mealMeshBuilder = capi.ModLoader.GetModSystem<EsMealMeshBuilder>(true);
            ItemStack[] contents = GetNonEmptyContents(capi.World, itemstack);
            EsVisualDescriptor ingredients = ResolveVisualDescriptor(itemstack, contents);
            MultiTextureMeshRef meshRef = mealMeshBuilder?.GetOrCreateMealInContainerMeshRef(this, ingredients);
            if (meshRef != null) { renderinfo.ModelRef = meshRef; return; }
            base.OnBeforeRender(capi, itemstack, target, ref renderinfo);
        }

        /// <summary>
        /// Returns null off the client or for an empty slot; otherwise the builder's mesh, or base
        /// when the builder gives none.
        /// </summary>
        public override MeshData GenMesh(ItemSlot slot, ITextureAtlasAPI targetAtlas, BlockPos forBlockPos = null)
        {
            ICoreClientAPI capi = api as ICoreClientAPI;
            if (capi == null || slot?.Itemstack == null) return null;
            ItemStack stack = slot.Itemstack;
            if (mealMeshBuilder == null) mealMeshBuilder = capi.ModLoader.GetModSystem<EsMealMeshBuilder>(true);
            ItemStack[] contents = GetNonEmptyContents(capi.World, stack);
            EsVisualDescriptor ingredients = ResolveVisualDescriptor(stack, contents);
            MeshData mesh = mealMeshBuilder?.GenMealInContainerMesh(this, ingredients);
            return mesh ?? base.GenMesh(slot, targetAtlas, forBlockPos);
        }

        /// <summary>
        /// Bowls whose descriptors give the same cache key share one cached mesh; stacks without
        /// renderable contents keep the vanilla key.
        /// </summary>
        public override string GetMeshCacheKey(ItemSlot slot)
        {
            ItemStack stack = slot?.Itemstack;
            if (api?.World == null || stack == null) return base.GetMeshCacheKey(slot);
            ItemStack[] contents = GetNonEmptyContents(api.World, stack);
            EsVisualDescriptor ingredients = ResolveVisualDescriptor(stack, contents);
            if (ingredients?.HasRenderableContents != true) return base.GetMeshCacheKey(slot);
            // The block code keeps keys distinct between bowl types; a literal fallback name is
            // used if the code is null.
            return (stack.Collectible?.Code?.ToShortString() ?? "eternalstew:bowl") + "|" + ingredients.GetCacheKey();
        }

        /// <summary>
        /// The base result is treated as servings eaten: with 2 remaining and 1 eaten, 1 is left
        /// and bonuses apply; with 1 remaining and 1 eaten, 0 is left and no bonus is applied for
        /// the final bite.
        /// </summary>
        public override float Consume(IWorldAccessor world, IPlayer eatingPlayer, ItemSlot inSlot, ItemStack[] contentStacks, float remainingServings, bool mulwithStackSize)
        {
            float nutrition = base.Consume(world, eatingPlayer, inSlot, contentStacks, remainingServings, mulwithStackSize);
            float servingsAfter = Math.Max(0f, remainingServings - nutrition);
            if (servingsAfter <= 0f)
            {
                return nutrition;
            }

            ApplyStewBonusesOnConsume(eatingPlayer, inSlot?.Itemstack);
            return nutrition;
        }

        private void ApplyStewBonusesOnConsume(IPlayer eatingPlayer, ItemStack bowlStack)
        {
            // Bonuses are applied only on the server; client calls return at once.
            if (api?.Side != EnumAppSide.Server) return;
            if (eatingPlayer?.Entity == null || bowlStack?.Attributes == null) return;

            ITreeAttribute attrs = bowlStack.Attributes;
            float warmBonus = attrs.GetFloat(WarmBonusAttrKey, 0f);
            float hungerBonus = attrs.GetFloat(HungerRateBonusAttrKey, 0f);
            int hungerDurationSec = attrs.GetInt(HungerRateDurationAttrKey, 0);

            // A hunger bonus within 0.0001 of zero counts as none, and negative bonuses are
            // allowed; with neither bonus there is nothing to do.
            if (warmBonus <= 0f && Math.Abs(hungerBonus) <= 0.0001f) return;

            EntityPlayer player = eatingPlayer.Entity;
            if (player == null) return;

            if (warmBonus > 0f)
            {
                EntityBehaviorBodyTemperature bodyTemp = player.GetBehavior<EntityBehaviorBodyTemperature>();
                if (bodyTemp != null)
                {
                    // Warmth is added straight to the current body temperature on every qualifying
                    // bite, with no cap in this code.
                    bodyTemp.CurBodyTemperature += warmBonus;
                }

                ApplyWarmHudIndicator(player, warmBonus);
            }

            // A hunger bonus needs a positive duration too; without one it is ignored.
            if (Math.Abs(hungerBonus) > 0.0001f && hungerDurationSec > 0)
            {
                ApplyHungerRateBonus(player, hungerBonus, hungerDurationSec);
            }
        }

        /// <summary>
        /// Stores the bonus with an expiry 30000 ms from now, then checks after the same delay. If
        /// a later meal pushed the expiry forward, the older callback sees it still in the future
        /// and leaves the attributes, so only the last callback clears them.
        /// </summary>
        private void ApplyWarmHudIndicator(EntityPlayer entity, float warmBonus)
        {
            if (entity?.WatchedAttributes == null) return;
            ICoreServerAPI sapi = api as ICoreServerAPI;
            if (sapi == null) return;

            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long expiryMs = nowMs + (WarmHudDurationSec * 1000L);
            entity.WatchedAttributes.SetFloat(WarmHudBonusAttrKey, warmBonus);
            entity.WatchedAttributes.SetLong(WarmHudExpiryAttrKey, expiryMs);

            sapi.World.RegisterCallback((float _) =>
            {
                if (entity?.WatchedAttributes == null)
                {
                    return;
                }

                long curExpiry = entity.WatchedAttributes.GetLong(WarmHudExpiryAttrKey, 0L);
                if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < curExpiry) return;

                entity.WatchedAttributes.RemoveAttribute(WarmHudBonusAttrKey);
                entity.WatchedAttributes.RemoveAttribute(WarmHudExpiryAttrKey);
            }, WarmHudDurationSec * 1000);
        }

        /// <summary>
        /// Sets the hungerrate modifier non-persistently and records it with an expiry, e.g. 120 s
        /// gives 120000 ms; Max(1, …) keeps the delay at least one second for any caller.
        /// </summary>
        private void ApplyHungerRateBonus(EntityPlayer entity, float hungerBonus, int durationSec)
        {
            if (entity?.Stats == null || entity.WatchedAttributes == null) return;
            ICoreServerAPI sapi = api as ICoreServerAPI;
            if (sapi == null) return;

            entity.Stats.Set(HungerRateStatKey, HungerRateModKey, hungerBonus, false);

            int durationMs = Math.Max(1, durationSec) * 1000;
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long expiryMs = nowMs + durationMs;
            entity.WatchedAttributes.SetFloat(HungerHudBonusAttrKey, hungerBonus);
            entity.WatchedAttributes.SetLong(HungerHudExpiryAttrKey, expiryMs);

            sapi.World.RegisterCallback((float _) =>
            {
                if (entity?.Stats == null || entity.WatchedAttributes == null) return;
                long curExpiry = entity.WatchedAttributes.GetLong(HungerHudExpiryAttrKey, 0L);
                if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < curExpiry) return;
                // The modifier is removed only once the newest expiry has passed, so an earlier
                // meal's callback cannot end a bonus renewed by a later one.
                entity.Stats.Remove(HungerRateStatKey, HungerRateModKey);
                entity.WatchedAttributes.RemoveAttribute(HungerHudBonusAttrKey);
                entity.WatchedAttributes.RemoveAttribute(HungerHudExpiryAttrKey);
            }, durationMs);
        }
    }
}
