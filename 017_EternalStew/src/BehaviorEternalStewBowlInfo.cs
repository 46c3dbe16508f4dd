/*
 * Adds a tooltip line to held stew bowls by reading a warmth bonus, a hunger-rate bonus and that
 * bonus's duration from the stack's attributes, then joining whichever are active into one
 * localized effect line.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace EternalStew
{
    /// <summary>
    /// Читает значения из ItemStack.Attributes и выводит их tooltip'ом:
    ///   - бонус тепла (warm bonus)
    ///   - бонус скорости голода и его длительность
    /// здесь только отображение.
    /// </summary>
    public class BehaviorEternalStewBowlInfo : CollectibleBehavior
    {
        /// <summary>
        /// A missing key reads as zero, which leaves its label out.
        /// </summary>
        private const string WarmBonusAttrKey = "esWarmBonusC";
        private const string HungerRateBonusAttrKey = "esHungerRateBonus";
        private const string HungerRateDurationAttrKey = "esHungerRateDurationSec";

        public BehaviorEternalStewBowlInfo(CollectibleObject collObj) : base(collObj) { }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            ItemStack s = inSlot?.Itemstack;
            if (s?.Attributes == null || dsc == null) return;

            float warmBonus = s.Attributes.GetFloat(WarmBonusAttrKey, 0f);
            float hungerBonus = s.Attributes.GetFloat(HungerRateBonusAttrKey, 0f);
            int hungerDuration = s.Attributes.GetInt(HungerRateDurationAttrKey, 0);

            var labels = new List<string>();
            if (warmBonus > 0f)
            {
                labels.Add(EsLang.FormatWarmth(warmBonus));
            }
            // The hunger bonus may be negative, so its magnitude is tested against a small
            // epsilon; for example, -0.2 over 60 seconds is shown, but any bonus with duration 0
            // is dropped.
            if (System.Math.Abs(hungerBonus) > 0.0001f && hungerDuration > 0)
            {
                labels.Add(EsLang.FormatHungerRate(hungerBonus, hungerDuration));
            }

            // When no effect is active, nothing is appended; two labels become "A; B" inside the
            // localized template.
            if (labels.Count > 0)
            {
                dsc.AppendLine(EsLang.Get("eternalstew:effect-age-bonuses", string.Join("; ", labels)));
            }
        }
    }
}
