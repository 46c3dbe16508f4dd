/*
 * Records the outcome of matching an ingredient: whether it was accepted and why. For accepted
 * matches it also gives the broad category, the visual token, and which rule and source matched.
 * Setters are private, so instances come only from the two factory methods.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace EternalStew
{
    public class EsResolvedIngredient
    {
        public bool Accepted { get; private set; }
        public string ReasonCode { get; private set; }
        public string BroadCategory { get; private set; }
        public string VisualToken { get; private set; }
        public string MatchedRuleId { get; private set; }
        public string MatchedSource { get; private set; }

        public bool HasVisual => !string.IsNullOrWhiteSpace(VisualToken);

        public static EsResolvedIngredient AcceptedMatch(
            string reasonCode,
            string broadCategory,
            string visualToken,
            string matchedRuleId,
            string matchedSource)
        {
            return new EsResolvedIngredient
            {
                Accepted = true,
                ReasonCode = reasonCode,
                BroadCategory = broadCategory,
                VisualToken = visualToken,
                MatchedRuleId = matchedRuleId,
                MatchedSource = matchedSource
            };
        }

        /// <summary>
        /// Rejections leave BroadCategory and VisualToken null, so HasVisual is always false for
        /// them.
        /// </summary>
        public static EsResolvedIngredient Rejected(string reasonCode, string matchedRuleId = null, string matchedSource = null)
        {
            return new EsResolvedIngredient
            {
                Accepted = false,
                ReasonCode = reasonCode,
                MatchedRuleId = matchedRuleId,
                MatchedSource = matchedSource
            };
        }
    }
}
