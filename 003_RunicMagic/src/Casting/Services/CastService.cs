/*
 * Runs a spell cast request through an ordered pipeline: per-character request throttling,
 * validation, the source's enabled policy, environment conditions, an optional one-use binding
 * claim, cost payment, execution and finally cooldown and lockout bookkeeping. Costs are
 * checkpointed before payment, so each later failure restores them and releases any claim, except
 * a sacrificed caster. The three public entry points differ only in how they build the
 * `CastRequest`. Separately, projectile impacts re-parse the spell text and apply effects, then
 * thermal and fire side effects at the impact point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using RunicMagic.Casting.Configuration;
using RunicMagic.Casting.Model;
using RunicMagic.Core.Configuration;
using RunicMagic.Discovery.Services;
using RunicMagic.Inscription.Model;
using RunicMagic.Language.SpellSyntax;
using RunicMagic.Magic.Model;
using RunicMagic.WrittenSpells.Model;
using RunicMagic.WrittenSpells.Services;
using Vintagestory.API.Common;

namespace RunicMagic.Casting.Services;

public sealed class CastService
{
    private readonly CastValidator validator;
    private readonly SpellExecutor executor;
    private readonly CastCooldownTracker cooldowns;
    private readonly ICastWorldAdapter world;
    private readonly CastSemanticRegistry castSemantics;
    private readonly SpellCodec spellCodec;
    private readonly CastSourcePolicyRegistry castPolicies;
    private readonly CastRequirementService requirements;
    /// <summary>
    /// Optional hook called once per successful cast, after all cooldowns are started, with the
    /// character id and the cast timestamp.
    /// </summary>
    private readonly Action<string, long>? persistCooldownState;
    private readonly WrittenSpellBindingRegistry writtenBindings;

    public CastService(
        CastValidator validator,
        SpellExecutor executor,
        CastCooldownTracker cooldowns,
        ICastWorldAdapter world,
        CastSemanticRegistry castSemantics,
        CastSourcePolicyRegistry castPolicies,
        SpellCodec spellCodec,
        CastRequirementService requirements,
        WrittenSpellBindingRegistry writtenBindings,
        Action<string, long>? persistCooldownState = null)
    {
        this.validator = validator;
        this.executor = executor;
        this.cooldowns = cooldowns;
        this.world = world;
        this.castSemantics = castSemantics;
        this.castPolicies = castPolicies;
        this.spellCodec = spellCodec;
        this.requirements = requirements;
        // Only the binding registry is null-checked here; a null registry fails at construction
        // instead of on the first one-use cast.
        this.writtenBindings = writtenBindings ?? throw new ArgumentNullException(nameof(writtenBindings));
        this.persistCooldownState = persistCooldownState;
    }

    /// <summary>
    /// Verbal casts carry no trusted source id, so any source profile that consumes a binding on
    /// success would reject them for lacking one.
    /// </summary>
    public CastAttemptResult TryCastVerbal(string requestId, string characterId, string tokenText, long? targetEntityId)
    {
        var request = new CastRequest(requestId, characterId, tokenText, targetEntityId,
            CastSourceProfileKind.Verbal, null);
        return TryCast(request);
    }

    /// <summary>
    /// The token text is the codec's serialization of the spell built from the tome, not
    /// caller-supplied text, and the tome id becomes the trusted source id; reserved presence
    /// credits pass straight to the validator.
    /// </summary>
    internal CastAttemptResult TryCastVerifiedTome(string requestId, string characterId,
        TomeDefinition tome, long? targetEntityId,
        IReadOnlyList<ItemStack>? serverReservedPresenceCredits = null)
    {
        ArgumentNullException.ThrowIfNull(tome);
        var spell = DiscoveryContentSelector.CreateSpell(tome);
        var canonicalTome = spellCodec.Serialize(spell);
        var request = new CastRequest(requestId, characterId, canonicalTome, targetEntityId,
            CastSourceProfileKind.AncientTome, tome.Id);
        return TryCast(request, serverReservedPresenceCredits);
    }

    internal CastAttemptResult TryCastVerifiedInscription(string requestId, string characterId,
        WrittenSpellBindingRecord binding, long? targetEntityId)
    {
        ArgumentNullException.ThrowIfNull(binding);
        // A binding whose source kind has no profile, or whose profile does not use written-spell
        // bindings, is rejected before any throttling or cooldown check.
        if (!CastSourceProfiles.TryGet(binding.SourceKind, out var profile) || profile is not
            { UsesWrittenSpellBinding: true })
            return CastAttemptResult.Rejected(requestId,
                CastAttemptStatus.UntrustedSource);
        var request = new CastRequest(requestId, characterId, binding.InscriptionText,
            targetEntityId, binding.SourceKind, binding.BindingId);
        return TryCast(request);
    }

    private CastAttemptResult TryCast(CastRequest request,
        IReadOnlyList<ItemStack>? serverReservedPresenceCredits = null)
    {
        // One timestamp is reused for the throttle check, every cooldown start and the persistence
        // callback, so all of them line up exactly.
        var now = world.NowMilliseconds;
        if (!cooldowns.TryAcceptRequest(request.CharacterId, now,
                castPolicies.GlobalPolicy.MinimumRequestIntervalMilliseconds,
                out var requestRemaining))
            return CastAttemptResult.Rejected(request.RequestId,
                CastAttemptStatus.RateLimited, requestRemaining);

        var validation = validator.Validate(request, serverReservedPresenceCredits);
        // A failed validation returns the validator's own result unchanged; a success without a
        // parsed spell is treated as failure too.
        if (!validation.Success || validation.Spell is null) return validation.Result;
        if (
            !castPolicies.TryGetEnabled(request.SourceKind, out var policy) ||
            policy is null)
            return CastAttemptResult.Rejected(request.RequestId,
                CastAttemptStatus.UntrustedSource);

        // Environment conditions are checked before any claim or cost, so a rejection here needs
        // no rollback.
        var environmentStatus = world.ValidateDescriptorConditions(request, validation.Spell);
        if (environmentStatus != CastAttemptStatus.Success) return
            CastAttemptResult.Rejected(request.RequestId, environmentStatus);

        string? claimedBindingId = null;
        // For consume-on-success sources, the binding is claimed before any cost is paid; a
        // missing trusted id or a refused claim rejects the cast as an untrusted source.
        if (CastSourceProfiles.TryGet(request.SourceKind, out var profileForClaim) && profileForClaim is
                {
                    ConsumptionPolicy: CastConsumptionPolicyKind
                        .ConsumeOnSuccessfulCast
                })
        {
            var bindingId = request.TrustedSourceId;
            if (bindingId is null ||
                !writtenBindings.TryClaimConsumption(bindingId, request.SourceKind, request.RequestId,
                    world.WorldTotalHours))
                return CastAttemptResult.Rejected(request.RequestId,
                    CastAttemptStatus.UntrustedSource);
            claimedBindingId = bindingId;
        }

        // The checkpoint must be taken before the first cost is applied, since every failure path
        // below except sacrifice restores to it.
        var costCheckpoint = world.CaptureCastCostCheckpoint(request);
        var status = world.ApplyCastCost(request, castPolicies.GlobalPolicy, policy);
        if (status != CastAttemptStatus.Success)
        {
            world.RestoreCastCostCheckpoint(request, costCheckpoint);
            ReleaseOneUseClaim(request, claimedBindingId);
            return CastAttemptResult.Rejected(request.RequestId, status);
        }
        var descriptorCostStatus =
            world.ApplyDescriptorCastCosts(request, validation.Spell, castPolicies.GlobalPolicy);
        // Descriptor costs may report a missing resource or caster; both roll back the base cost
        // and release the claim.
        if (descriptorCostStatus is CastAttemptStatus.ResourceUnavailable or CastAttemptStatus
                .CasterUnavailable)
        {
            world.RestoreCastCostCheckpoint(request, costCheckpoint);
            ReleaseOneUseClaim(request, claimedBindingId);
            return CastAttemptResult.Rejected(request.RequestId, descriptorCostStatus);
        }

        // A sacrificed caster ends the cast; the blood cost already paid is not restored.
        if (descriptorCostStatus == CastAttemptStatus.CasterSacrificed)
        {
            ReleaseOneUseClaim(request, claimedBindingId);
            return CastAttemptResult.Rejected(request.RequestId, descriptorCostStatus);
        }
        else if (descriptorCostStatus != CastAttemptStatus.Success)
        {
            world.RestoreCastCostCheckpoint(request, costCheckpoint);
            ReleaseOneUseClaim(request, claimedBindingId);
            return CastAttemptResult.Rejected(request.RequestId, descriptorCostStatus);
        }

        // Effects run only after all costs are paid; an uncommitted outcome rolls back costs and
        // the claim and reports ExecutionFailed.
        if (!CastExecutionOutcomeExtensions.IsCommitted(
                executor.ExecuteCast(request.CharacterId, request.TokenText,
                    validation.Spell,
                    validation.Targets)))
        {
            world.RestoreCastCostCheckpoint(request, costCheckpoint);
            ReleaseOneUseClaim(request, claimedBindingId);
            return CastAttemptResult.Rejected(request.RequestId,
                CastAttemptStatus.ExecutionFailed);
        }

        // Consumption is committed only after execution commits; the commit's return value does
        // not change the result.
        if (claimedBindingId is not null)
            writtenBindings.TryCommitConsumption(claimedBindingId, request.SourceKind, request.RequestId,
                world.WorldTotalHours);

        // A committed optional-reagent evaluation switches the spell cooldown to the prepared
        // duration; with no evaluation, the normal duration applies.
        var optionalEvaluation = validation.RequirementEvaluation;
        var optionalCast = optionalEvaluation is not null &&
                           requirements.TryCommitOptional(optionalEvaluation);
        var appliedSpellCooldown = optionalCast
            ? validation.PreparedSpellCooldownMilliseconds
            : validation.SpellCooldownMilliseconds;
        var overwhelming = validation.GlobalLockoutMilliseconds > 0;
        // True only when the cast is overwhelming and the full optional reagent set was committed.
        var appliedGlobalLockout = overwhelming && optionalCast &&
                                   optionalEvaluation?.FullOptionalReagentSet == true;
        // A spell cooldown starts only with an exact spell key and a positive duration; the family
        // variant cooldown additionally needs a family key and uses the same duration.
        if (validation.ExactSpellKey is not null && appliedSpellCooldown > 0)
        {
            cooldowns.StartSpell(request.CharacterId, validation.ExactSpellKey, now,
                appliedSpellCooldown);
            if (validation.SpellFamilyKey is not null)
                cooldowns.StartFamilyVariant(request.CharacterId, validation.SpellFamilyKey,
                    validation.ExactSpellKey, now, appliedSpellCooldown);
        }

        // An overwhelming cast always starts the overwhelming lockout, but the global lockout
        // starts only when the full optional reagent set was not committed.
        if (overwhelming)
        {
            cooldowns.StartOverwhelmingLockout(request.CharacterId, now,
                validation.GlobalLockoutMilliseconds);
            if (!appliedGlobalLockout) cooldowns.StartGlobalLockout(request.CharacterId, now,
                validation.GlobalLockoutMilliseconds);
        }

        persistCooldownState?.Invoke(request.CharacterId, now);
        // Example: prepared cooldown 3000 ms and lockout 10000 ms give a retry of 3000 ms with the
        // full optional set, otherwise max(3000, 10000) = 10000 ms.
        var retryRemaining = appliedGlobalLockout
            ? appliedSpellCooldown
            : Math.Max(appliedSpellCooldown, validation.GlobalLockoutMilliseconds);
        // The success result carries the validated spell cost and the retry delay computed above.
        return new CastAttemptResult(request.RequestId, CastAttemptStatus.Success,
            validation.SpellCost, retryRemaining, 0, null);
    }

    /// <summary>
    /// Does nothing when no claim was made, so every rollback path can call it unconditionally.
    /// </summary>
    private void ReleaseOneUseClaim(CastRequest request, string? bindingId)
    {
        if (bindingId is null) return;
        writtenBindings.TryReleaseConsumptionClaim(bindingId, request.SourceKind, request.RequestId);
    }

    /// <summary>
    /// Resolves a landed projectile without cost or cooldown handling: returns false when the text
    /// is not a valid projectile spell, no targets resolve, or execution does not commit.
    /// </summary>
    internal bool TryResolveProjectileImpact(string characterId, string tokenText,
        long? directTargetEntityId,
        double impactX, double impactY, double impactZ, int dimension, long projectileEntityId)
    {
        if (!TryParseProjectileSpell(tokenText, out var spell)) return false;
        var definition = castSemantics.GetRequired(spell.SubjectId);
        // The net temperature delta decides whether a targetless direct projectile still counts
        // and whether a thermal field is applied.
        var netTemperatureDeltaCelsius =
            EnvironmentalThermalResolver.ResolveNetTemperatureDeltaCelsius(spell, castSemantics);
        var environmentalFire =
            EnvironmentalFireIgnitionResolver.Resolve(spell, castSemantics);
        CastTargetResolution targets;
        var impactAreaRadius = 0.0;
        // Direct projectiles hit only the entity they struck; with none, a non-negligible
        // temperature delta (magnitude above 0.0001) still proceeds with an empty target set so
        // the thermal field applies, otherwise the impact is ignored.
        if (definition.Handler is "subject.projectile" or
            "subject.piercing_projectile")
        {
            if (directTargetEntityId is { } targetEntityId) targets =
                CastTargetResolution.Resolved([targetEntityId]);
            else if (Math.Abs(netTemperatureDeltaCelsius) > 0.0001)
                targets = CastTargetResolution.Resolved([]);
            else return false;
        }
        else if (definition.Handler == "subject.area_projectile")
        {
            var areaRadius =
                world.ResolveAreaRadius(spell, definition);
            impactAreaRadius = areaRadius;
            // The definition must supply includeCaster as 0 or 1, or this throws.
            var includeCaster = GetBooleanParameter(definition, "includeCaster");
            targets = world.ResolveAreaTargets(characterId, spell, impactX, impactY, impactZ,
                dimension,
                areaRadius, includeCaster);
            if (!targets.Success) return false;
            world.SpawnAreaImpactVisual(characterId, spell, impactX, impactY, impactZ, dimension,
                areaRadius);
        }
        else return false;

        // The projectile entity is passed as the effect source; the environmental side effects
        // below happen only after the effects commit.
        if (!CastExecutionOutcomeExtensions.IsCommitted(
                executor.ExecuteEffects(characterId, spell, targets,
                    sourceEntityId: projectileEntityId)))
            return false;
        // Direct projectiles leave the radius at 0, so thermal and fire effects act at the point
        // of impact only.
        if (Math.Abs(netTemperatureDeltaCelsius) > 0.0001)
            world.ApplyEnvironmentalThermalField(characterId, impactX, impactY, impactZ, dimension,
                impactAreaRadius, netTemperatureDeltaCelsius);
        if (environmentalFire.IgniteObjects)
            world.ApplyEnvironmentalFireIgnition(characterId, impactX, impactY, impactZ, dimension,
                impactAreaRadius, environmentalFire.FirePower, environmentalFire.SeedWildfire);
        return true;
    }

    /// <summary>
    /// Succeeds only when parsing succeeds, the components validate and the subject's handler is a
    /// projectile subject; `spell` may still be non-null when this returns false.
    /// </summary>
    private bool TryParseProjectileSpell(string tokenText, [NotNullWhen(true)] out Spell? spell)
    {
        var parsed = spellCodec.Parse(tokenText);
        spell = parsed.Spell;
        return parsed.Success && spell is not null &&
               castSemantics.ValidateComponents(spell) == CastAttemptStatus.Success
               && CastHandlerIds.IsProjectileSubject(castSemantics.GetRequired(spell.SubjectId)
                   .Handler);
    }

    private static bool GetBooleanParameter(CastSemanticDefinition definition, string key)
    {
        // The parameter must be present and exactly 0 or 1; any other value throws with the
        // definition's semantic id, and 1 maps to true.
        if (!definition.Parameters.TryGetValue(key, out var value) || value is not (0 or 1)) throw
            new InvalidOperationException($"RunicMagic casting definition '{definition.SemanticId}' is missing boolean parameter '{key}'.");
        return value == 1;
    }
}
