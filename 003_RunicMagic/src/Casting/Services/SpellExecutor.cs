/*
 * Executes a parsed spell in the world. The subject's handler chooses the delivery path.
 * Projectile subjects go to the world adapter whole. Every other path runs ExecuteEffects, which
 * applies each effect action to the resolved targets and folds the per-target results into one
 * outcome. Once that outcome is committed, cone, area-self, self and touch subjects also apply an
 * environmental temperature change and fire ignition. All tunable numbers come from registry
 * definitions by string key, and a missing key throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RunicMagic.Casting.Configuration;
using RunicMagic.Casting.Model;
using RunicMagic.Casting.Presentation;
using RunicMagic.Core.Configuration;
using RunicMagic.Magic.Model;
using Vintagestory.API.Common;

namespace RunicMagic.Casting.Services;

/// <summary>
/// Holds no per-cast state; every value is read from the registry or passed to the call, and world
/// changes go through the adapter.
/// </summary>
public sealed class SpellExecutor
{
    /// <summary>
    /// Looked up by id for the subject, each action and each descriptor. GetRequired is used
    /// throughout, so every id in a spell must resolve.
    /// </summary>
    private readonly CastSemanticRegistry registry;
    /// <summary>
    /// Every visual, effect and liveness check goes through this adapter. Its bool results drive
    /// the committed and partial bookkeeping.
    /// </summary>
    private readonly ICastWorldAdapter world;
    private readonly ProjectileColorResolver colors;

    public SpellExecutor(CastSemanticRegistry registry, ICastWorldAdapter world)
    {
        this.registry = registry;
        this.world = world;
        // Built over the same registry, so colours resolve from the same descriptor definitions as
        // the effects.
        colors = new ProjectileColorResolver(registry);
    }

    /// <summary>
    /// Returns FailedBeforeCommit when nothing happened, CommittedPartial when something happened
    /// but a later step failed, and CommittedSuccess otherwise. Environmental steps run only after
    /// the effects outcome is committed.
    /// </summary>
    public CastExecutionOutcome ExecuteCast(
        string characterId,
        string tokenText,
        Spell spell,
        CastTargetResolution targets)
    {
        CastSemanticDefinition subject = registry.GetRequired(spell.SubjectId);
        // Runs before the subject branches, so the overwhelming visual appears even if the
        // projectile spawn or cone visual then fails.
        if (SpellIsOverwhelming(spell)) world.SpawnOverwhelmingCastVisual(characterId, spell);
        // Projectile casts skip ExecuteEffects and the environmental steps here, and the spawn
        // result alone decides the outcome.
        if (CastHandlerIds.IsProjectileSubject(subject.Handler))
        {
            return world.SpawnProjectile(characterId, tokenText, spell, subject)
                ? CastExecutionOutcome.CommittedSuccess
                : CastExecutionOutcome.FailedBeforeCommit;
        }

        if (subject.Handler == CastHandlerIds.SubjectCone)
        {
            // A failed visual stops the cast before any effect is applied.
            if (!world.SpawnConeVisual(characterId, spell, subject))
                return CastExecutionOutcome.FailedBeforeCommit;
            // A cone with no entities inside still counts as committed success, so heat and fire
            // can still reach the environment.
            CastExecutionOutcome coneOutcome = targets.TargetEntityIds.Count > 0
                ? ExecuteEffects(characterId, spell, targets)
                : CastExecutionOutcome.CommittedSuccess;
            // A failed effects pass skips the environmental steps.
            if (!coneOutcome.IsCommitted()) return coneOutcome;
            double coneTemperatureDelta = EnvironmentalThermalResolver
                .ResolveNetTemperatureDeltaCelsius(spell, registry);
            EnvironmentalFireIgnitionProfile coneFire = EnvironmentalFireIgnitionResolver
                .Resolve(spell, registry);
            // Range and half-angle are read with GetPositive, so the cone's shape comes from the
            // subject's own parameters rather than the spell's effects.
            double coneRange = CastSemanticParameters.GetPositive(subject, "range");
            double coneHalfAngle = CastSemanticParameters.GetPositive(subject, "halfAngleDegrees");
            // Deltas with an absolute value of 0.0001 °C or less count as zero, so no thermal call
            // is made. If the thermal call fails, the result is CommittedPartial and the fire step
            // is skipped.
            if (Math.Abs(coneTemperatureDelta) > .0001 &&
                !world.ApplyEnvironmentalThermalConeAtCaster(characterId, coneRange,
                    coneHalfAngle, coneTemperatureDelta))
                return CastExecutionOutcome.CommittedPartial;
            // Ignition runs only when the resolved profile asks for it, and it uses the same cone
            // geometry as the thermal step.
            if (coneFire.IgniteObjects && !world.ApplyEnvironmentalFireIgnitionConeAtCaster(
                characterId, coneRange, coneHalfAngle, coneFire.FirePower,
                coneFire.SeedWildfire))
                return CastExecutionOutcome.CommittedPartial;
            return coneOutcome;
        }
        if (subject.Handler == CastHandlerIds.SubjectAreaSelf)
        {
            if (!world.SpawnAreaSelfVisual(characterId, spell, subject))
                return CastExecutionOutcome.FailedBeforeCommit;
            // This is called even with no targets. ExecuteEffects returns CommittedSuccess for an
            // empty target list, so the environmental steps still run.
            CastExecutionOutcome selfOutcome = ExecuteEffects(characterId, spell, targets);
            if (!selfOutcome.IsCommitted()) return selfOutcome;
            double areaSelfTemperatureDelta = EnvironmentalThermalResolver
                .ResolveNetTemperatureDeltaCelsius(spell, registry);
            EnvironmentalFireIgnitionProfile areaSelfFire = EnvironmentalFireIgnitionResolver
                .Resolve(spell, registry);
            // The radius comes from the adapter, using the spell and the subject, not from a fixed
            // parameter.
            double areaSelfRadius = world.ResolveAreaRadius(spell, subject);
            if (Math.Abs(areaSelfTemperatureDelta) > .0001 &&
                !world.ApplyEnvironmentalThermalFieldAtCaster(characterId, areaSelfRadius,
                    areaSelfTemperatureDelta))
                return CastExecutionOutcome.CommittedPartial;
            if (areaSelfFire.IgniteObjects &&
                !world.ApplyEnvironmentalFireIgnitionAtCaster(characterId, areaSelfRadius,
                    areaSelfFire.FirePower, areaSelfFire.SeedWildfire))
                return CastExecutionOutcome.CommittedPartial;
            return selfOutcome;
        }
        // Self, touch and any other subject go through the effects first. Self and touch then add
        // environmental steps.
        CastExecutionOutcome outcome = ExecuteEffects(characterId, spell, targets);
        if (!outcome.IsCommitted()) return outcome;
        double temperatureDelta = EnvironmentalThermalResolver
            .ResolveNetTemperatureDeltaCelsius(spell, registry);
        EnvironmentalFireIgnitionProfile environmentalFire = EnvironmentalFireIgnitionResolver
            .Resolve(spell, registry);
        // Self uses radius 0.0, so the thermal field and ignition are centred on the caster with
        // no spread.
        if (subject.Handler == CastHandlerIds.SubjectSelf)
        {
            if (Math.Abs(temperatureDelta) > .0001 &&
                !world.ApplyEnvironmentalThermalFieldAtCaster(characterId, 0.0,
                    temperatureDelta))
                return CastExecutionOutcome.CommittedPartial;
            if (environmentalFire.IgniteObjects &&
                !world.ApplyEnvironmentalFireIgnitionAtCaster(
                    characterId, 0.0, environmentalFire.FirePower,
                    environmentalFire.SeedWildfire))
                return CastExecutionOutcome.CommittedPartial;
            return outcome;
        }
        // For touch, the environmental results are not checked, so a failure here never downgrades
        // the outcome.
        if (subject.Handler == CastHandlerIds.SubjectTouch)
        {
            if (Math.Abs(temperatureDelta) > .0001)
                world.ApplyEnvironmentalThermalFieldAtTargets(
                    characterId, targets.TargetEntityIds, temperatureDelta);
            if (environmentalFire.IgniteObjects)
                world.ApplyEnvironmentalFireIgnitionAtTargets(
                    characterId, targets.TargetEntityIds,
                    environmentalFire.FirePower, environmentalFire.SeedWildfire);
        }
        return outcome;
    }

    /// <summary>
    /// Applies every effect in order to each target that is alive at that moment. sourceEntityId is
    /// only passed on to harm and heal.
    /// </summary>
    internal CastExecutionOutcome ExecuteEffects(
        string characterId,
        Spell spell,
        CastTargetResolution targets,
        long? sourceEntityId = null)
    {
        CastSemanticDefinition subject = registry.GetRequired(spell.SubjectId);
        // The adapter can refuse the whole spell before anything is applied, which counts as not
        // committed.
        if (!world.CanApplySpellEffects(characterId, targets, spell))
            return CastExecutionOutcome.FailedBeforeCommit;
        // committed becomes true once any target takes any effect, and partial becomes true once
        // any application fails. Both stay set for the rest of the pass.
        bool committed = false;
        bool partial = false;
        // This is a set, so a target hit by several harm or poison effects gets a single impact
        // visual.
        HashSet<long> offensiveVisualTargetIds = [];
        // Marks that the merged shield has already been applied, so later shield effects in the
        // same spell are skipped.
        bool protectiveSpell = false;
        foreach (SpellEffect effect in spell.Effects)
        {
            CastSemanticDefinition action = registry.GetRequired(effect.ActionId);
            // All shield effects in the spell become one shield. Absorption is the largest clamped
            // value, hits are summed, and duration is the longest. For example, two shields with
            // baseHits 2 give 4 hits.
            if (action.Handler == CastHandlerIds.ActionShield)
            {
                // Grouped protection configures one shared defensive envelope once.
                if (protectiveSpell) continue;
                SpellEffect[] shieldEffects = spell.Effects.Where(candidate =>
                    registry.GetRequired(candidate.ActionId).Handler
                        == CastHandlerIds.ActionShield).ToArray();
                // Each candidate is clamped to between 0 and its own maximumAbsorption. For
                // example, base 0.2 plus modifier 2 times 0.1 gives 0.4, and a maximum of 0.3
                // clamps it to 0.3.
                float absorption = shieldEffects.Select(candidate =>
                {
                    CastSemanticDefinition parameters = registry.GetRequired(candidate.ActionId);
                    double modifier = ResolvePowerModifier(candidate.DescriptorIds);
                    return (float)Math.Clamp(
                        GetParameter(parameters, "baseAbsorption")
                            + (modifier * GetParameter(parameters, "absorptionPerStrength")),
                        0.0,
                        GetParameter(parameters, "maximumAbsorption"));
                }).Max();
                // A checked cast throws OverflowException if a configured value falls outside int
                // range. The same holds for the other checked conversions below.
                int hitCount = shieldEffects.Sum(candidate => checked((int)GetParameter(
                    registry.GetRequired(candidate.ActionId), "baseHits")));
                int shieldDuration = shieldEffects.Max(candidate => checked((int)GetParameter(
                    registry.GetRequired(candidate.ActionId), "durationMilliseconds")));
                // Shield colour is resolved from the whole spell, not from one effect's
                // descriptors.
                ProjectileColorProfile shieldColor = colors.Resolve(spell);
                foreach (long targetEntityId in GetAliveTargets())
                    ApplyEffectResult(world.ApplyShield(
                        characterId,
                        targetEntityId,
                        absorption,
                        hitCount,
                        shieldDuration,
                        shieldColor));
                protectiveSpell = true;
            }
            else if (action.Handler == CastHandlerIds.ActionBlink)
            {
                double powerModifier = ResolvePowerModifier(effect.DescriptorIds);
                // Distance is base plus modifier times the per-strength value, clamped to between
                // 0 and the maximum. For example, 4 + 1.5 × 2 = 7, which a maximum of 6 caps at 6.
                // A negative modifier can lower it to 0.
                double distance = Math.Clamp(
                    GetParameter(action, "baseDistance")
                        + (powerModifier * GetParameter(action, "distancePerStrength")),
                    0.0, GetParameter(action, "maximumDistance"));
                // collisionStep is passed on unchanged to the adapter's blink.
                double stepLength = GetParameter(action, "collisionStep");
                foreach (long targetEntityId in GetAliveTargets())
                    ApplyEffectResult(world.ApplyBlink(
                        characterId, targetEntityId, distance, stepLength));
            }
            else if (action.Handler == CastHandlerIds.ActionLevitate)
            {
                double powerModifier = ResolvePowerModifier(effect.DescriptorIds);
                // Levitation lasts at least 1 ms, even when a negative modifier drives the sum
                // below that.
                int durationMilliseconds = checked((int)Math.Clamp(
                    GetParameter(action, "baseDurationMilliseconds")
                        + (powerModifier * GetParameter(action,
                            "durationPerStrengthMilliseconds")),
                    1.0, GetParameter(action, "maximumDurationMilliseconds")));
                float movementMultiplier = (float)GetParameter(action, "movementMultiplier");
                float verticalSpeed = (float)GetParameter(action, "verticalMotionSpeed");
                foreach (long targetEntityId in GetAliveTargets())
                    ApplyEffectResult(world.ApplyLevitate(
                        characterId, targetEntityId, durationMilliseconds,
                        movementMultiplier, verticalSpeed));
            }
            else if (action.Handler == CastHandlerIds.ActionLight)
            {
                // Light ignores strength descriptors; all values are fixed per action. Hue,
                // saturation and brightness must fit 0–255, or the checked byte cast throws.
                int durationMilliseconds = checked((int)GetParameter(action, "durationMilliseconds"));
                byte hue = checked((byte)GetParameter(action, "hue"));
                byte saturation = checked((byte)GetParameter(action, "saturation"));
                byte brightness = checked((byte)GetParameter(action, "brightness"));
                foreach (long targetEntityId in GetAliveTargets())
                    ApplyEffectResult(world.ApplyLight(
                        characterId,
                        targetEntityId,
                        durationMilliseconds,
                        hue,
                        saturation,
                        brightness));
            }
            else if (action.Handler == CastHandlerIds.ActionHaste)
            {
                double powerModifier = ResolvePowerModifier(effect.DescriptorIds);
                // A negative modifier is treated as 0 here, so weakening descriptors never lower
                // the bonus below its base.
                double movementBonus = Math.Clamp(
                    GetParameter(action, "baseMovementBonusFraction")
                        + (Math.Max(0.0, powerModifier)
                            * GetParameter(action, "movementBonusFractionPerStrength")),
                    0.0, GetParameter(action, "maximumMovementBonusFraction"));
                // Duration is not scaled by strength.
                int durationMilliseconds = checked((int)GetParameter(action,
                    "baseDurationMilliseconds"));
                // The bonus becomes a multiplier. For example, 0.25 is passed as 1.25.
                foreach (long targetEntityId in GetAliveTargets())
                    ApplyEffectResult(world.ApplyHaste(
                        characterId, targetEntityId, durationMilliseconds,
                        (float)(1.0 + movementBonus)));
            }
            else if (action.Handler == CastHandlerIds.ActionCleanse)
            {
                // Cleanse and dispel take no parameters; only each target's result counts.
                foreach (long targetEntityId in GetAliveTargets())
                    ApplyEffectResult(world.ApplyCleanse(characterId, targetEntityId));
            }
            else if (action.Handler == CastHandlerIds.ActionDispel)
            {
                foreach (long targetEntityId in GetAliveTargets())
                    ApplyEffectResult(world.ApplyDispel(characterId, targetEntityId));
            }
            else if (action.Handler == CastHandlerIds.ActionWaterBreathing)
            {
                // A fixed duration that strength descriptors do not change.
                int durationMilliseconds = checked((int)GetParameter(action,
                    "durationMilliseconds"));
                foreach (long targetEntityId in GetAliveTargets())
                    ApplyEffectResult(world.ApplyWaterBreathing(
                        characterId, targetEntityId, durationMilliseconds));
            }
            else if (action.Handler == CastHandlerIds.ActionRoot)
            {
                double powerModifier = ResolvePowerModifier(effect.DescriptorIds);
                // Same shape as levitate, but a negative modifier is ignored, and the floor is 1
                // ms.
                int durationMilliseconds = checked((int)Math.Clamp(
                    GetParameter(action, "baseDurationMilliseconds")
                        + (Math.Max(0.0, powerModifier) * GetParameter(action,
                            "durationPerStrengthMilliseconds")),
                    1.0, GetParameter(action, "maximumDurationMilliseconds")));
                foreach (long targetEntityId in GetAliveTargets())
                    ApplyEffectResult(world.ApplyRoot(
                        characterId, targetEntityId, durationMilliseconds));
            }
            else if (action.Handler == CastHandlerIds.ActionExecute)
            {
                // The fraction is passed unchanged. The adapter decides which targets qualify, and
                // a refusal counts as partial.
                double maximumHealthFraction = GetParameter(action, "maximumHealthFraction");
                foreach (long targetEntityId in GetAliveTargets())
                    ApplyEffectResult(world.ApplyExecute(
                        characterId, targetEntityId, maximumHealthFraction));
            }
            else if (action.Handler == CastHandlerIds.ActionMendItem)
            {
                // Both fractions are passed unchanged to the dropped-item mend.
                double repairFraction = GetParameter(action, "repairMaxDurabilityFraction");
                double maximumResultFraction = GetParameter(action, "maximumResultDurabilityFraction");
                foreach (long targetEntityId in GetAliveTargets())
                    ApplyEffectResult(world.ApplyDroppedItemMend(
                        characterId, targetEntityId, repairFraction, maximumResultFraction));
            }
            else if (action.Handler == CastHandlerIds.ActionPoison)
            {
                double powerModifier = ResolvePowerModifier(effect.DescriptorIds);
                // Total damage is never negative. A negative modifier is ignored, and the sum is
                // floored at 0.
                float totalDamage = (float)Math.Max(0.0, GetParameter(action, "baseTotalDamage")
                    + Math.Max(0.0, powerModifier)
                        * GetParameter(action, "damagePerStrength"));
                int durationMilliseconds = checked((int)GetParameter(action, "durationMilliseconds"));
                int ticks = checked((int)GetParameter(action, "ticks"));
                int damageTier = checked((int)GetParameter(action, "damageTier"));
                foreach (long targetEntityId in GetAliveTargets())
                {
                    bool applied = world.ApplyPoison(
                        characterId, targetEntityId, totalDamage,
                        durationMilliseconds, ticks, damageTier);
                    ApplyEffectResult(applied);
                    // Only poisoned targets get the offensive visual; failed ones are left out.
                    if (applied) offensiveVisualTargetIds.Add(targetEntityId);
                }
            }
            else if (action.Handler == CastHandlerIds.ActionThermoregulate)
            {
                double powerModifier = ResolvePowerModifier(effect.DescriptorIds);
                // Correction in °C is clamped to between 0 and the maximum, and a negative
                // modifier counts as 0.
                float correction = (float)Math.Clamp(
                    GetParameter(action, "baseCorrectionCelsius")
                        + (Math.Max(0.0, powerModifier)
                            * GetParameter(action, "correctionPerStrengthCelsius")),
                    0.0, GetParameter(action, "maximumCorrectionCelsius"));
                foreach (long targetEntityId in GetAliveTargets())
                    ApplyEffectResult(world.ApplyThermoregulate(
                        characterId, targetEntityId, correction));
            }
            else if (action.Handler == CastHandlerIds.ActionHeatItem)
            {
                // Impulse is baseStrength plus the summed modifiers, then rounded half up and
                // clamped to between 1 and maximumOperations. For example, 2.5 gives Floor(3.0) =
                // 3, and 0.2 gives 1.
                double impulse = ResolveStrength(action, effect.DescriptorIds);
                int maximumOperations = checked((int)GetParameter(action, "maximumOperations"));
                int operationCount = (int)Math.Clamp(Math.Floor(impulse + .5), 1, maximumOperations);
                foreach (long targetEntityId in GetAliveTargets())
                    ApplyEffectResult(world.ApplyDroppedItemSmelt(
                        characterId, targetEntityId, operationCount));
            }
            else if (action.Handler is CastHandlerIds.ActionDyeItem
                or CastHandlerIds.ActionDyeEntity)
            {
                // Dye colour comes from this effect's descriptors only, unlike the shield, which
                // resolves from the whole spell.
                ProjectileColorProfile color = colors.ResolveDescriptors(effect.DescriptorIds);
                if (action.Handler == CastHandlerIds.ActionDyeItem)
                {
                    foreach (long targetEntityId in GetAliveTargets())
                        ApplyEffectResult(world.ApplyDroppedItemColor(
                            characterId, targetEntityId, color));
                }
                else
                {
                    // Entity dye reports one result for all targets together, and it does not
                    // filter by GetAliveTargets.
                    ApplyEffectResult(ApplyEntityColorEffect(characterId, targets, color, subject.Handler));
                }
            }
            else
            {
                // Harm, heal and any other handler end up here. Any other handler makes the switch
                // below return false, so each live target marks the spell partial.
                double strength = ResolveStrength(action, effect.DescriptorIds);
                int damageTier = action.Handler == CastHandlerIds.ActionHarm
                    ? ResolveDamageTier(action, effect.DescriptorIds)
                    : 0;
                // The drain heal fraction is the largest among drain descriptors, or 0 when there
                // are none.
                float healFraction = effect.DescriptorIds
                    .Select(registry.GetRequired)
                    .Where(descriptor => descriptor.Handler == CastHandlerIds.DescriptorDrain)
                    .Select(descriptor => (float)GetParameter(descriptor, "healFraction"))
                    .DefaultIfEmpty(0.0f)
                    .Max();
                EnumDamageType damageType = EnumDamageType.Injury;
                int? igniteMilliseconds = null;
                float? coldTemperatureDrop = null;
                float coldMinimumTemperature = 0.0f;
                int coldDuration = 0;
                float coldMovementMultiplier = 1.0f;
                int? stunMilliseconds = null;
                // Element descriptors are read in order. A later element overwrites damageType,
                // but each element's secondary data stays set. So fire followed by cold deals
                // frost damage and still ignites.
                foreach (string descriptorId in effect.DescriptorIds)
                {
                    CastSemanticDefinition descriptor = registry.GetRequired(descriptorId);
                    switch (descriptor.Handler)
                    {
                        case CastHandlerIds.DescriptorElementFire:
                            damageType = EnumDamageType.Fire;
                            igniteMilliseconds = checked((int)GetParameter(descriptor, "durationMilliseconds"));
                            break;
                        case CastHandlerIds.DescriptorElementCold:
                            damageType = EnumDamageType.Frost;
                            coldTemperatureDrop = (float)GetParameter(descriptor, "temperatureDropCelsius");
                            coldMinimumTemperature = (float)GetParameter(descriptor, "minimumBodyTemperatureCelsius");
                            // The slow fraction is clamped and then turned into a speed
                            // multiplier. For example, a slow of 0.3 gives a multiplier of 0.7.
                            double slowPowerModifier = ResolvePowerModifier(effect.DescriptorIds);
                            double slowFraction = Math.Clamp(
                                GetParameter(descriptor, "movementSlowFraction")
                                    + (Math.Max(0.0, slowPowerModifier)
                                        * GetParameter(descriptor, "movementSlowFractionPerStrength")),
                                0.0,
                                GetParameter(descriptor, "maximumMovementSlowFraction"));
                            coldMovementMultiplier = (float)(1.0 - slowFraction);
                            coldDuration = checked((int)GetParameter(descriptor, "movementSlowDurationMilliseconds"));
                            break;
                        case CastHandlerIds.DescriptorElementShock:
                            damageType = EnumDamageType.Electricity;
                            double stunPowerModifier = ResolvePowerModifier(effect.DescriptorIds);
                            // Unlike cold, stun uses the raw modifier, so weakening descriptors
                            // can shorten it down to the 1 ms floor.
                            stunMilliseconds = checked((int)Math.Clamp(
                                GetParameter(descriptor, "baseStunMilliseconds")
                                    + (stunPowerModifier
                                        * GetParameter(descriptor, "stunMillisecondsPerStrength")),
                                1.0,
                                GetParameter(descriptor, "maximumStunMilliseconds")));
                            break;
                    }
                }
                // strengthScale turns strength into damage or healing, and a negative product
                // becomes 0.
                float amount = (float)Math.Max(0.0,
                    strength * GetParameter(action, "strengthScale"));
                // Area subjects hit with BypassVanillaShield; all other subjects are Directional.
                RunicShieldInteraction shieldInteraction = CastHandlerIds.IsAreaSubject(subject.Handler)
                    ? RunicShieldInteraction.BypassVanillaShield
                    : RunicShieldInteraction.Directional;
                foreach (long targetEntityId in GetAliveTargets())
                {
                    bool applied = action.Handler switch
                    {
                        CastHandlerIds.ActionHarm => world.ApplyHarm(
                            characterId, targetEntityId, amount, damageType, damageTier,
                            healFraction, sourceEntityId, shieldInteraction),
                        CastHandlerIds.ActionHeal => world.ApplyHeal(
                            characterId, targetEntityId, amount, sourceEntityId),
                        _ => false,
                    };
                    // If the main hit or heal fails, ignite, cold and stun are not tried for that
                    // target.
                    if (!applied)
                    {
                        partial = true;
                        continue;
                    }
                    committed = true;
                    if (action.Handler == CastHandlerIds.ActionHarm)
                        offensiveVisualTargetIds.Add(targetEntityId);
                    // A failed secondary effect only marks partial. The target still counts as
                    // committed.
                    if (igniteMilliseconds is not null &&
                        !world.ApplyIgnite(characterId, targetEntityId,
                            igniteMilliseconds.Value))
                        partial = true;
                    if (coldTemperatureDrop is not null &&
                        !world.ApplyCold(
                            characterId, targetEntityId, coldTemperatureDrop.Value,
                            coldMinimumTemperature, coldDuration, coldMovementMultiplier))
                        partial = true;
                    if (stunMilliseconds is not null &&
                        !world.ApplyStun(characterId, targetEntityId, stunMilliseconds.Value))
                        partial = true;
                }
            }
        }
        // One semantic magical impact belongs to the resolved target. Repeating the
        // procedural flash for every harm or Poison action produces illegible cell
        // fields without adding mechanical information.
        if (spell.Effects.Any(effect => registry.GetRequired(effect.ActionId).Handler
            is CastHandlerIds.ActionHarm or CastHandlerIds.ActionPoison))
            foreach (long offensiveTargetEntityId in offensiveVisualTargetIds)
                world.SpawnOffensiveTargetVisual(
                    characterId, offensiveTargetEntityId, spell);
        // No commit with no targets means CommittedSuccess. No commit with targets, including when
        // all are already dead, means FailedBeforeCommit. Any commit is CommittedPartial if some
        // step failed, and CommittedSuccess otherwise.
        return !committed
            ? targets.TargetEntityIds.Count == 0
                ? CastExecutionOutcome.CommittedSuccess
                : CastExecutionOutcome.FailedBeforeCommit
            : partial
                ? CastExecutionOutcome.CommittedPartial
                : CastExecutionOutcome.CommittedSuccess;

        // This is evaluated lazily on each loop, so a target killed by an earlier effect is
        // skipped by later ones.
        IEnumerable<long> GetAliveTargets() => targets.TargetEntityIds
            .Where(world.IsEntityAlive);

        // Sets committed or partial for one application; flags already set are never cleared.
        void ApplyEffectResult(bool applied)
        {
            committed |= applied;
            partial |= !applied;
        }
    }

    /// <summary>
    /// True if any descriptor on any effect is the overwhelming-strength descriptor. This decides
    /// whether ExecuteCast spawns the extra visual.
    /// </summary>
    private bool SpellIsOverwhelming(Spell spell) => spell.Effects
        .SelectMany(effect => effect.DescriptorIds)
        .Any(descriptorId => registry.GetRequired(descriptorId).Handler
            == CastHandlerIds.DescriptorStrengthOverwhelming);

    /// <summary>
    /// Starts from baseDamageTier, adds each damage-tier descriptor's modifier, and clamps to
    /// between 0 and maximumDamageTier. For example, base 1 with modifiers +2 and +1 and a maximum
    /// of 3 gives 3. A negative sum gives 0.
    /// </summary>
    private int ResolveDamageTier(CastSemanticDefinition action, IEnumerable<string> descriptorIds)
    {
        int resolved = checked((int)GetParameter(action, "baseDamageTier"));
        int maximum = checked((int)GetParameter(action, "maximumDamageTier"));
        foreach (string descriptorId in descriptorIds)
        {
            CastSemanticDefinition descriptor = registry.GetRequired(descriptorId);
            if (descriptor.Handler == CastHandlerIds.DescriptorDamageTier)
                resolved = checked(resolved + (int)GetParameter(descriptor, "damageTierModifier"));
        }
        return Math.Clamp(resolved, 0, maximum);
    }

    private bool ApplyEntityColorEffect(
        string characterId,
        CastTargetResolution targets,
        ProjectileColorProfile color,
        string subjectHandler)
    {
        // Touch needs at least one target, and every target must accept the colour in interaction
        // range. All stops at the first refusal, so later targets stay uncoloured.
        if (subjectHandler == CastHandlerIds.SubjectTouch)
            return targets.TargetEntityIds.Count > 0
                && targets.TargetEntityIds.All(targetEntityId => world.ApplyEntityColor(
                    characterId, targetEntityId, color, requireInteractionRange: true));
        // Other subjects ignore the per-target results and always report success, even with no
        // targets.
        foreach (long targetEntityId in targets.TargetEntityIds)
            world.ApplyEntityColor(characterId, targetEntityId, color, requireInteractionRange: false);
        return true;
    }

    /// <summary>
    /// Base strength plus the summed modifiers. For example, base 2 with modifiers +1 and −0.5
    /// gives 2.5.
    /// </summary>
    private double ResolveStrength(CastSemanticDefinition action, IEnumerable<string> descriptorIds) =>
        GetParameter(action, "baseStrength") + ResolvePowerModifier(descriptorIds);

    /// <summary>
    /// Adds strengthModifier for every strength descriptor, so a repeated descriptor id counts once
    /// per occurrence. It returns 0 when none are present.
    /// </summary>
    private double ResolvePowerModifier(IEnumerable<string> descriptorIds)
    {
        double modifier = 0;
        foreach (string descriptorId in descriptorIds)
        {
            CastSemanticDefinition descriptor = registry.GetRequired(descriptorId);
            if (CastHandlerIds.IsStrengthDescriptor(descriptor.Handler))
                modifier += GetParameter(descriptor, "strengthModifier");
        }
        return modifier;
    }

    /// <summary>
    /// Every key is required. A missing parameter throws InvalidOperationException naming the
    /// handler and the key, which aborts the rest of the cast.
    /// </summary>
    private static double GetParameter(CastSemanticDefinition definition, string key)
    {
        if (!definition.Parameters.TryGetValue(key, out double value))
            throw new InvalidOperationException(
                $"RunicMagic cast handler '{definition.Handler}' requires parameter '{key}'.");
        return value;
    }
}
