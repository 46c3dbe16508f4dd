/*
 * Decides whether a cast request may go ahead by running a fixed chain of checks and returning at
 * the first failure with a status, plus a retry delay for time-based rejections. The order is:
 * request shape, caster availability, parsing, source policy and profile, a trust check specific
 * to the source kind, token knowledge, component semantics, cost limits, lockouts and cooldowns,
 * reagent requirements, the family burst limit, and finally target resolution. Cooldown state is
 * only read here. On success, the parsed spell, targets, cost, cooldown keys and durations are
 * bundled for the caller to apply.
 */
using System;
using RunicMagic.Casting.Configuration;
using RunicMagic.Casting.Model;
using RunicMagic.Core.Configuration;
using RunicMagic.Discovery.Services;
using RunicMagic.Inscription.Model;
using RunicMagic.Language.SpellSyntax;
using RunicMagic.Magic.Model;
using RunicMagic.WrittenSpells.Services;
using Vintagestory.API.Common;

namespace RunicMagic.Casting.Services;

public sealed class CastValidator
{
    /// <summary>
    /// Request ids longer than this are rejected as InvalidRequest; token text has its own
    /// 4096-character limit in the first check of Validate.
    /// </summary>
    private const int MaximumRequestIdLength = 80;
    private readonly SpellCodec spellCodec;
    private readonly CharacterKnowledgeService knowledge;
    private readonly CastSemanticRegistry castSemantics;
    private readonly CastCostCalculator costCalculator;
    private readonly CastSourcePolicyRegistry castPolicies;
    private readonly CastCooldownTracker cooldowns;
    private readonly ICastWorldAdapter world;
    private readonly MagicAssetCatalog catalog;
    private readonly WrittenSpellBindingRegistry writtenSpells;
    private readonly CastRequirementService requirements;

    public CastValidator(SpellCodec spellCodec, CharacterKnowledgeService knowledge,
        CastSemanticRegistry castSemantics, CastCostCalculator costCalculator,
        CastSourcePolicyRegistry castPolicies,
        CastCooldownTracker cooldowns, ICastWorldAdapter world,
        MagicAssetCatalog catalog, WrittenSpellBindingRegistry writtenSpells,
        CastRequirementService requirements)
    {
        this.spellCodec = spellCodec;
        this.knowledge = knowledge;
        this.castSemantics = castSemantics;
        this.costCalculator = costCalculator;
        this.castPolicies = castPolicies;
        this.cooldowns = cooldowns;
        this.world = world;
        this.catalog = catalog;
        this.writtenSpells = writtenSpells;
        this.requirements = requirements;
    }

    /// <summary>
    /// Passes no reserved presence credits, so requirement evaluation receives null for them.
    /// </summary>
    public CastValidationResult Validate(CastRequest request)
    {
        return Validate(request, null);
    }

    /// <summary>
    /// The extra list is forwarded unchanged to the requirement service and is not otherwise
    /// inspected here.
    /// </summary>
    internal CastValidationResult Validate(CastRequest request,
        System.Collections.Generic.IReadOnlyList<ItemStack>? serverReservedPresenceCredits)
    {
        // A null id becomes empty so that Reject can still echo an id, and an empty id then fails
        // the whitespace check.
        string requestId = request.RequestId ?? string.Empty;
        if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > MaximumRequestIdLength ||
            string.IsNullOrWhiteSpace(request.CharacterId) ||
            string.IsNullOrWhiteSpace(request.TokenText) || request.TokenText.Length > 4096)
        {
            return Reject(requestId, CastAttemptStatus.InvalidRequest);
        }

        if (!world.IsCasterAvailable(request.CharacterId))
        {
            return Reject(requestId, CastAttemptStatus.CasterUnavailable);
        }

        // Parsing comes before the source checks because the written-spell binding check needs the
        // parsed spell; on failure the parser's error code is carried into the rejection.
        SpellParseResult parse = spellCodec.Parse(request.TokenText);
        if (!parse.Success || parse.Spell is null)
        {
            return Reject(requestId, CastAttemptStatus.ParseRejected, 0, parse.ErrorCode);
        }

        // The source kind must be enabled in the policy registry and also have a static profile;
        // if either is missing, the request is treated as an untrusted source.
        if (!castPolicies.TryGetEnabled(request.SourceKind, out CastSourcePolicyDefinition? sourcePolicy) ||
            sourcePolicy is null)
        {
            return Reject(requestId, CastAttemptStatus.UntrustedSource);
        }

        if (!CastSourceProfiles.TryGet(request.SourceKind, out CastSourceProfile? sourceProfile) || sourceProfile is null)
        {
            return Reject(requestId, CastAttemptStatus.UntrustedSource);
        }

        if (request.SourceKind == CastSourceProfileKind.Verbal)
        {
            // Verbal casts must carry no source id. Supplying one is treated as an untrusted
            // source.
            if (!string.IsNullOrWhiteSpace(request.TrustedSourceId))
            {
                return Reject(requestId, CastAttemptStatus.UntrustedSource);
            }
        }
        else if (request.SourceKind == CastSourceProfileKind.AncientTome)
        {
            // The id must match an enabled tome exactly, with case sensitivity. The tome's own
            // spell is then serialized and must equal the submitted text character for character,
            // so a valid tome id cannot vouch for altered text.
            var tome = System.Linq.Enumerable.FirstOrDefault(catalog.Tomes, item => item.Enabled &&
                string.Equals(item.Id, request.TrustedSourceId, StringComparison.Ordinal));
            string? serializedTomeSpell = tome is null ? null :
                spellCodec.Serialize(DiscoveryContentSelector.CreateSpell(tome));
            if (serializedTomeSpell is null ||
                !string.Equals(serializedTomeSpell, request.TokenText, StringComparison.Ordinal))
            {
                return Reject(requestId, CastAttemptStatus.UntrustedSource);
            }
        }
        else if (sourceProfile.UsesWrittenSpellBinding)
        {
            if (string.IsNullOrWhiteSpace(request.TrustedSourceId) ||
                !writtenSpells.IsTrustedSource(request.TrustedSourceId, request.SourceKind,
                    request.TokenText, parse.Spell))
            {
                return Reject(requestId, CastAttemptStatus.UntrustedSource);
            }
        }
        else
        {
            return Reject(requestId, CastAttemptStatus.UntrustedSource);
        }

        // Only profiles that demand it check that the caster knows every written token.
        if (sourceProfile.KnowledgePolicy == CastKnowledgePolicyKind.RequireAllWrittenTokensKnown &&
            !knowledge.CheckKnownTokens(request.CharacterId, request.TokenText).Allowed)
        {
            return Reject(requestId, CastAttemptStatus.KnowledgeRejected);
        }

        CastAttemptStatus semanticError = castSemantics.ValidateComponents(parse.Spell);
        if (semanticError != CastAttemptStatus.Success)
        {
            return Reject(requestId, semanticError);
        }

        // Cost is computed once and reused for the policy check, the cooldown length and both
        // results.
        double cost = costCalculator.Calculate(parse.Spell);
        CastAttemptStatus policyError = castPolicies.ValidateSpell(parse.Spell, cost, sourcePolicy);
        if (policyError != CastAttemptStatus.Success) return Reject(requestId, policyError);

        // When true, the global, overwhelming and per-spell checks all see zero and the raw
        // cooldown is zero. Because of that zero, the family burst check is skipped too, so such
        // casters are neither blocked by nor charged a cooldown.
        bool bypassesSurvivalCosts = world.BypassesSurvivalCosts(
            request.CharacterId, castPolicies.GlobalPolicy);

        // The exact key identifies this precise spell for its own cooldown; the family key groups
        // related variants for the burst limit.
        string exactKey = SpellCooldownIdentity.CreateExact(parse.Spell);
        string familyKey = SpellCooldownIdentity.CreateFamily(parse.Spell, castSemantics);
        int globalRemaining = bypassesSurvivalCosts ? 0 : cooldowns.GetGlobalRemaining(request.CharacterId, world.NowMilliseconds);
        if (globalRemaining > 0)
        {
            return Reject(requestId, CastAttemptStatus.GlobalLockoutActive, globalRemaining);
        }

        // A running overwhelming lockout blocks only spells that would themselves impose one,
        // because the remaining time is fetched only when this spell's lockout is positive.
        int overwhelmingCooldown = bypassesSurvivalCosts ? 0 :
            castSemantics.GetPostCastLockoutMilliseconds(parse.Spell);
        int overwhelmingRemaining = overwhelmingCooldown <= 0 ? 0 : cooldowns.GetOverwhelmingRemaining(
            request.CharacterId, world.NowMilliseconds);
        if (overwhelmingRemaining > 0)
        {
            return Reject(requestId, CastAttemptStatus.OverwhelmingLockoutActive, overwhelmingRemaining);
        }

        int spellRemaining = bypassesSurvivalCosts ? 0 : cooldowns.GetSpellRemaining(request.CharacterId, exactKey, world.NowMilliseconds);
        if (spellRemaining > 0)
        {
            return Reject(requestId, CastAttemptStatus.CooldownActive, spellRemaining);
        }

        CastAttemptStatus requirementError = requirements.Evaluate(
            request.CharacterId, request.SourceKind, request.TokenText,
            serverReservedPresenceCredits, out CastRequirementEvaluation? requirementEvaluation);
        if (requirementError != CastAttemptStatus.Success || requirementEvaluation is null)
        {
            return Reject(requestId, requirementError);
        }

        // The base cooldown comes from the cost, the spell's strength score and the source policy;
        // the reagent reduction from the requirement evaluation is applied afterwards.
        int rawCooldownMilliseconds = bypassesSurvivalCosts ? 0 : castPolicies.ToCooldownMilliseconds(cost,
            castSemantics.GetCooldownStrengthScore(parse.Spell), sourcePolicy);
        int cooldownMilliseconds = ApplyCooldownReduction(rawCooldownMilliseconds,
            requirementEvaluation.CooldownReductionPercent);
        // The burst check uses the unreduced cooldown and the global per-family variant limit, so
        // reagents do not influence whether this check runs.
        int familyBurstRemaining = rawCooldownMilliseconds <= 0 ? 0 : cooldowns.GetFamilyBurstRemaining(
            request.CharacterId, familyKey, exactKey, world.NowMilliseconds,
            castPolicies.GlobalPolicy.MaximumActiveSpellVariantsPerFamily);
        if (familyBurstRemaining > 0)
        {
            return Reject(requestId, CastAttemptStatus.FamilyBurstLimitReached, familyBurstRemaining);
        }

        CastSemanticDefinition subjectSemantics = castSemantics.GetRequired(parse.Spell.SubjectId);
        CastTargetResolution targets = world.ResolveTargets(request, parse.Spell, subjectSemantics);
        if (!targets.Success) return Reject(requestId, targets.Status);

        // The attempt result reports the longer of the base cooldown and the overwhelming lockout,
        // for example 3000 and 8000 gives 8000. The reduced cooldown appears only in the
        // validation result.
        var result = new CastAttemptResult(requestId, CastAttemptStatus.Success, cost,
            Math.Max(rawCooldownMilliseconds, overwhelmingCooldown), 0, null);
        return new CastValidationResult(result, parse.Spell, targets, cost, exactKey, familyKey,
            rawCooldownMilliseconds, overwhelmingCooldown, requirementEvaluation, cooldownMilliseconds);
    }

    /// <summary>
    /// Scales a cooldown down by a percentage capped by server config, or 50 when the config is
    /// absent. For example, 10000 ms at 30% gives 7000 ms, while 80% is clamped to 50% and gives
    /// 5000 ms. A non-positive cooldown comes back as 0 or more.
    /// </summary>
    private static int ApplyCooldownReduction(int cooldownMilliseconds, double reductionPercent)
    {
        if (cooldownMilliseconds <= 0 || reductionPercent <= 0d)
        {
            return Math.Max(0, cooldownMilliseconds);
        }

        double cap = RunicMagic.Core.RunicMagicRuntime.ServerConfig?.Casting
            .OptionalReagentCooldownReductionCapPercent ?? 50d;
        double reduction = Math.Clamp(reductionPercent, 0d, cap);
        // Midpoint values round away from zero, so 1001 ms at 50% gives 500.5, which rounds to
        // 501.
        return Math.Max(0, (int)Math.Round(
            cooldownMilliseconds * (1d - reduction / 100d),
            MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Wraps a failure status in both result types so that every early return in Validate has the
    /// same shape; the retry delay defaults to 0 and the parse code to null.
    /// </summary>
    private static CastValidationResult Reject(string requestId, CastAttemptStatus status,
        int retryAfterMilliseconds = 0, SpellParseErrorCode? parseErrorCode = null)
    {
        return CastValidationResult.Rejected(CastAttemptResult.Rejected(
            requestId, status, retryAfterMilliseconds, parseErrorCode));
    }
}
