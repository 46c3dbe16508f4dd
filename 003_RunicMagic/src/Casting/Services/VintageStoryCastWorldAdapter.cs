/*
 * Implements the cast world adapter on a Vintage Story server. The constructor builds one shared
 * CastWorldContext and wires helper services to it and to each other. Most interface members
 * forward straight to those helpers: targeting, visuals, effects, item actions, thermal and
 * ignition fields, and cost checkpoints. The members written out here are the pre-cast checks and
 * costs: caster availability, the creative and spectator bypass, solar and lunar time-of-day
 * conditions, a saturation cost that can add verbal overdraw stacks, and a blood-descriptor health
 * sacrifice. Dispose releases only the effect service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RunicMagic.Casting.Configuration;
using RunicMagic.Casting.Model;
using RunicMagic.Casting.Presentation;
using RunicMagic.Color;
using RunicMagic.Core.Configuration;
using RunicMagic.Magic.Model;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RunicMagic.Casting.Services
{
    public sealed class VintageStoryCastWorldAdapter : ICastWorldAdapter, IDisposable
    {
        /// <summary>
        /// Holds the server API, the semantic registry and the color targets. Every helper service
        /// receives this same instance, so player lookup and registry access are shared across
        /// them.
        /// </summary>
        private readonly CastWorldContext context;
        private readonly CastCombatTargetRules combatRules;
        private readonly CastEffectService effects;
        private readonly CastItemActionService itemActions;
        private readonly CastTargetingService targeting;
        private readonly CastVisualService visuals;
        private readonly CastEnvironmentalThermalService environmentalThermal;
        private readonly CastEnvironmentalIgnitionService environmentalIgnition;
        private readonly CastCostStateService costState;

        /// <summary>
        /// Shorthand accessors that read through the shared context rather than keeping separate
        /// copies.
        /// </summary>
        private ICoreServerAPI api => context.Api;
        private CastSemanticRegistry castSemantics => context.CastSemantics;

        /// <summary>
        /// The construction order follows the constructor dependencies. combatRules must exist
        /// before effects and targeting, effects and itemActions before targeting, and targeting
        /// before visuals.
        /// </summary>
        public VintageStoryCastWorldAdapter(ICoreServerAPI api, CastSemanticRegistry castSemantics, RunicColorTargetRegistry colorTargets)
        {
            context = new CastWorldContext(api, castSemantics, colorTargets);
            combatRules = new CastCombatTargetRules(context);
            effects = new CastEffectService(context, combatRules);
            itemActions = new CastItemActionService(context);
            targeting = new CastTargetingService(context, combatRules, effects, itemActions);
            visuals = new CastVisualService(context, targeting);
            environmentalThermal = new CastEnvironmentalThermalService(context);
            environmentalIgnition = new CastEnvironmentalIgnitionService(context);
            costState = new CastCostStateService(context);
        }

        /// <summary>
        /// Only the effect service is disposed; the other services are held for the adapter's
        /// lifetime without any disposal call.
        /// </summary>
        public void Dispose()
        {
            effects.Dispose();
        }

        /// <summary>
        /// Wall-clock UTC time in Unix milliseconds, unrelated to the game calendar.
        /// WorldTotalHours is the in-game calendar time instead.
        /// </summary>
        public long NowMilliseconds => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        public double WorldTotalHours => api.World.Calendar.TotalHours;

        /// <summary>
        /// Returns false when no player matches the character id or when the player's entity is
        /// dead.
        /// </summary>
        public bool IsCasterAvailable(string characterId)
        {
            return context.TryGetPlayer(characterId, out IServerPlayer player) && player.Entity.Alive;
        }

        public bool IsEntityAlive(long entityId)
        {
            // The null-conditional yields null for a missing entity, and null == true is false, so
            // an unknown id reads as not alive.
            return api.World.GetEntityById(entityId)?.Alive == true;
        }

        /// <summary>
        /// Returns false when the policy flag is off or the player can't be found, so an unknown
        /// character never bypasses costs.
        /// </summary>
        public bool BypassesSurvivalCosts(string characterId, CastPolicyDefinition policy)
        {
            if (!policy.BypassSurvivalCostsInCreativeAndSpectator ||
                !context.TryGetPlayer(characterId, out IServerPlayer player))
            {
                return false;
            }

            EnumGameMode gameMode = player.WorldData.CurrentGameMode;
            return gameMode == EnumGameMode.Creative || gameMode == EnumGameMode.Spectator;
        }

        /// <summary>
        /// Checks the time-of-day descriptors of every effect in the spell; the first one whose
        /// window excludes the current hour returns ConditionUnavailable. A dead or missing caster
        /// is rejected before any descriptor is read.
        /// </summary>
        public CastAttemptStatus ValidateDescriptorConditions(CastRequest request, Spell spell)
        {
            if (!context.TryGetPlayer(request.CharacterId, out IServerPlayer player) || !player.Entity.Alive)
            {
                return CastAttemptStatus.CasterUnavailable;
            }

            double hour = api.World.Calendar.HourOfDay;
            foreach (string descriptorId in spell.Effects.SelectMany(static effect => effect.DescriptorIds))
            {
                CastSemanticDefinition definition = castSemantics.GetRequired(descriptorId);
                // The solar window is the half-open range [dayStart, dayEnd), taken as a plain
                // range that does not wrap past midnight. For example, with start 6 and end 18, an
                // hour of 18.0 fails.
                if (definition.Handler == "descriptor.strength.solar")
                {
                    double dayStart = CastSemanticParameters.Get(definition, "dayStartHour");
                    double dayEnd = CastSemanticParameters.Get(definition, "dayEndHour");
                    if (hour < dayStart || hour >= dayEnd)
                    {
                        return CastAttemptStatus.ConditionUnavailable;
                    }
                }

                // Any non-lunar descriptor, including a solar one that passed above, skips the
                // lunar check.
                if (definition.Handler != "descriptor.strength.lunar")
                {
                    continue;
                }

                double nightStart = CastSemanticParameters.Get(definition, "nightStartHour");
                double nightEnd = CastSemanticParameters.Get(definition, "nightEndHour");
                // When start < end the window is a plain range. Otherwise it wraps midnight. For
                // example, with start 20 and end 5, hour 22 and hour 3 count as night and hour 12
                // does not.
                bool night = nightStart < nightEnd ? hour >= nightStart && hour < nightEnd : hour >= nightStart || hour < nightEnd;
                if (!night)
                {
                    return CastAttemptStatus.ConditionUnavailable;
                }
            }

            return CastAttemptStatus.Success;
        }

        /// <summary>
        /// Capture and Restore delegate to the cost-state service, which defines what a checkpoint
        /// holds.
        /// </summary>
        public CastCostCheckpoint CaptureCastCostCheckpoint(CastRequest request) => costState.Capture(request);
        public void RestoreCastCostCheckpoint(CastRequest request, CastCostCheckpoint checkpoint) => costState.Restore(request, checkpoint);

        public CastAttemptStatus ApplyCastCost(CastRequest request, CastPolicyDefinition policy, CastSourcePolicyDefinition sourcePolicy)
        {
            // A zero or negative fraction returns Success before the player is even looked up.
            if (BypassesSurvivalCosts(request.CharacterId, policy) || sourcePolicy.SaturationFractionPerCast <= 0d)
            {
                return CastAttemptStatus.Success;
            }

            if (!context.TryGetPlayer(request.CharacterId, out IServerPlayer player) || !player.Entity.Alive)
            {
                return CastAttemptStatus.CasterUnavailable;
            }

            EntityBehaviorHunger hunger = player.Entity.GetBehavior<EntityBehaviorHunger>();
            if (hunger == null)
            {
                return CastAttemptStatus.ResourceUnavailable;
            }

            // The cost is a fraction of maximum saturation, not of current saturation. For
            // example, MaxSaturation 1500 with fraction 0.1 costs 150.
            double costSaturation = (double)hunger.MaxSaturation * sourcePolicy.SaturationFractionPerCast;
            if (costSaturation <= 0d)
            {
                return CastAttemptStatus.Success;
            }

            float availableSaturation = hunger.Saturation;
            // The small tolerance keeps saturation that equals the cost, within float rounding,
            // from counting as an overdraw.
            bool overdrawn = availableSaturation + 0.0001f < costSaturation;
            // Saturation is clamped at zero and the cast still returns Success when overdrawn. An
            // overdraw only adds an exhaustion stack, and only for verbal casts.
            hunger.Saturation = Math.Max(0f, availableSaturation - (float)costSaturation);
            if (overdrawn && request.SourceKind == CastSourceProfileKind.Verbal)
            {
                RunicVerbalExhaustionState.AddOverdrawStack(player.Entity, sourcePolicy);
            }

            return CastAttemptStatus.Success;
        }

        /// <summary>
        /// Adds up a health sacrifice across all effects from their blood descriptors, scaled by
        /// the plain strength descriptors in the same effect, then takes it from the caster's
        /// health.
        /// </summary>
        public CastAttemptStatus ApplyDescriptorCastCosts(CastRequest request, Spell spell, CastPolicyDefinition policy)
        {
            if (BypassesSurvivalCosts(request.CharacterId, policy))
            {
                return CastAttemptStatus.Success;
            }

            if (!context.TryGetPlayer(request.CharacterId, out IServerPlayer player) || !player.Entity.Alive)
            {
                return CastAttemptStatus.CasterUnavailable;
            }

            double healthFraction = 0d;
            foreach (SpellEffect effect in spell.Effects)
            {
                int strongDescriptorCount = 0;
                double baseFraction = 0d;
                double multiplierPerStrongDescriptor = 0d;
                foreach (string descriptorId in effect.DescriptorIds)
                {
                    CastSemanticDefinition definition = castSemantics.GetRequired(descriptorId);
                    // Plain strength descriptors are only counted here; they feed the multiplier
                    // below.
                    if (definition.Handler == "descriptor.strength")
                    {
                        strongDescriptorCount++;
                        continue;
                    }

                    if (definition.Handler != "descriptor.strength.blood")
                    {
                        continue;
                    }

                    // Base fractions add up over several blood descriptors in one effect. The
                    // per-strong multiplier is overwritten instead, so the last blood descriptor's
                    // value is used.
                    baseFraction += CastSemanticParameters.GetPositive(definition, "sacrificeMaxHealthFraction");
                    multiplierPerStrongDescriptor = CastSemanticParameters.GetPositive(definition, "sacrificeMultiplierPerStrongDescriptor");
                }

                // An effect with no blood descriptor adds nothing, even if it has strength
                // descriptors.
                if (baseFraction <= 0d)
                {
                    continue;
                }

                // For example, base 0.1, multiplier 0.5 per strong descriptor and 2 strong
                // descriptors give 1 + 2 × 0.5 = 2, so that effect takes 0.2 of max health. Totals
                // from all effects are summed, and the sum can exceed 1.
                double multiplier = 1d + strongDescriptorCount * multiplierPerStrongDescriptor;
                healthFraction += baseFraction * multiplier;
            }

            if (healthFraction <= 0d)
            {
                return CastAttemptStatus.Success;
            }

            EntityBehaviorHealth health = player.Entity.GetBehavior<EntityBehaviorHealth>();
            // The caster is treated as having no resource when the health behavior is missing or
            // max health is not positive.
            if (health == null || health.MaxHealth <= 0f)
            {
                return CastAttemptStatus.ResourceUnavailable;
            }

            float sacrificeAmount = (float)(health.MaxHealth * healthFraction);
            // This damage source is passed only to Die below. The health loss itself is written
            // directly onto the behavior rather than applied as damage.
            var source = new DamageSource
            {
                Source = EnumDamageSource.Internal,
                SourceEntity = player.Entity,
                CauseEntity = player.Entity,
                Type = EnumDamageType.Injury,
                DamageTier = 0,
                IgnoreInvFrames = true
            };
            float previousHealth = health.Health;
            // Records the pre-sacrifice value on the behavior's PreviousHealth before Health is
            // lowered.
            health.PreviousHealth = previousHealth;
            health.Health = Math.Max(0f, previousHealth - sacrificeAmount);
            // For example, MaxHealth 20 and fraction 0.2 give a sacrifice of 4. A caster at 3
            // health drops to 0, is killed with the caster as the damage source, and the cast
            // reports CasterSacrificed.
            if (health.Health <= 0f)
            {
                player.Entity.Die(EnumDespawnReason.Death, source);
                return CastAttemptStatus.CasterSacrificed;
            }

            return CastAttemptStatus.Success;
        }
        /// <summary>
        /// Targeting and area-radius resolution are delegated to the targeting service unchanged.
        /// </summary>
        public CastTargetResolution ResolveTargets(CastRequest request, Spell spell, CastSemanticDefinition subjectDefinition) =>
            targeting.ResolveTargets(request, spell, subjectDefinition);
        public double ResolveAreaRadius(Spell spell, CastSemanticDefinition subjectDefinition) => targeting.ResolveAreaRadius(spell, subjectDefinition);
        public CastTargetResolution ResolveAreaTargets(string characterId, Spell spell, double centerX, double centerY, double centerZ, int dimension, double radius, bool includeCaster) =>
            targeting.ResolveAreaTargets(characterId, spell, centerX, centerY, centerZ, dimension, radius, includeCaster);
        /// <summary>
        /// The visual members forward to the visual service, which shares the targeting service
        /// given at construction.
        /// </summary>
        public bool SpawnProjectile(string characterId, string tokenText, Spell spell, CastSemanticDefinition subjectDefinition) =>
            visuals.SpawnProjectile(characterId, tokenText, spell, subjectDefinition);
        public void SpawnOverwhelmingCastVisual(string characterId, Spell spell) => visuals.SpawnOverwhelmingCastVisual(characterId, spell);
        public bool SpawnConeVisual(string characterId, Spell spell, CastSemanticDefinition subjectDefinition) => visuals.SpawnConeVisual(characterId, spell, subjectDefinition);
        public bool SpawnAreaSelfVisual(string characterId, Spell spell, CastSemanticDefinition subjectDefinition) => visuals.SpawnAreaSelfVisual(characterId, spell, subjectDefinition);
        public void SpawnAreaImpactVisual(string characterId, Spell spell, double centerX, double centerY, double centerZ, int dimension, double radius) =>
            visuals.SpawnAreaImpactVisual(characterId, spell, centerX, centerY, centerZ, dimension, radius);
        public void SpawnOffensiveTargetVisual(string characterId, long targetEntityId, Spell spell) => visuals.SpawnOffensiveTargetVisual(characterId, targetEntityId, spell);
        /// <summary>
        /// The at-caster thermal and ignition variants return the service's bool result. The point
        /// and target-list variants return nothing.
        /// </summary>
        public bool ApplyEnvironmentalThermalFieldAtCaster(string characterId, double radius, double temperatureDeltaCelsius)
        {
            return environmentalThermal.ApplyAtCaster(characterId, radius, temperatureDeltaCelsius);
        }

        public void ApplyEnvironmentalThermalField(
            string characterId,
            double centerX,
            double centerY,
            double centerZ,
            int dimension,
            double radius,
            double temperatureDeltaCelsius)
        {
            environmentalThermal.ApplyAt(characterId, centerX, centerY, centerZ, dimension, radius, temperatureDeltaCelsius);
        }

        public void ApplyEnvironmentalThermalFieldAtTargets(
            string characterId,
            IReadOnlyList<long> targetEntityIds,
            double temperatureDeltaCelsius)
        {
            environmentalThermal.ApplyAtTargets(characterId, targetEntityIds, temperatureDeltaCelsius);
        }

        public bool ApplyEnvironmentalThermalConeAtCaster(
            string characterId,
            double range,
            double halfAngleDegrees,
            double temperatureDeltaCelsius)
        {
            return environmentalThermal.ApplyConeAtCaster(characterId, range, halfAngleDegrees, temperatureDeltaCelsius);
        }

        /// <summary>
        /// Fire ignition mirrors the thermal members: caster, point, target list and cone variants
        /// forward to the ignition service with their arguments unchanged.
        /// </summary>
        public bool ApplyEnvironmentalFireIgnitionAtCaster(
            string characterId,
            double radius,
            double firePower,
            bool seedWildfire)
        {
            return environmentalIgnition.ApplyAtCaster(characterId, radius, firePower, seedWildfire);
        }

        public void ApplyEnvironmentalFireIgnition(
            string characterId,
            double centerX,
            double centerY,
            double centerZ,
            int dimension,
            double radius,
            double firePower,
            bool seedWildfire)
        {
            environmentalIgnition.ApplyAt(characterId, centerX, centerY, centerZ, dimension, radius, firePower, seedWildfire);
        }

        public void ApplyEnvironmentalFireIgnitionAtTargets(
            string characterId,
            IReadOnlyList<long> targetEntityIds,
            double firePower,
            bool seedWildfire)
        {
            environmentalIgnition.ApplyAtTargets(characterId, targetEntityIds, firePower, seedWildfire);
        }

        public bool ApplyEnvironmentalFireIgnitionConeAtCaster(
            string characterId,
            double range,
            double halfAngleDegrees,
            double firePower,
            bool seedWildfire)
        {
            return environmentalIgnition.ApplyConeAtCaster(
                characterId,
                range,
                halfAngleDegrees,
                firePower,
                seedWildfire);
        }
        /// <summary>
        /// Asks the targeting service whether the resolved targets can receive the spell's effects.
        /// </summary>
        public bool CanApplySpellEffects(string characterId, CastTargetResolution targets, Spell spell) => targeting.CanApplySpellEffects(characterId, targets, spell);

        /// <summary>
        /// Color, mend and smelt actions on dropped items and entities are handled by the
        /// item-action service.
        /// </summary>
        public bool ApplyDroppedItemColor(string characterId, long targetEntityId, ProjectileColorProfile color) =>
            itemActions.ApplyDroppedItemColor(characterId, targetEntityId, color);
        public bool ApplyEntityColor(string characterId, long targetEntityId, ProjectileColorProfile color, bool requireInteractionRange) =>
            itemActions.ApplyEntityColor(characterId, targetEntityId, color, requireInteractionRange);
        public bool ApplyDroppedItemMend(string characterId, long targetEntityId, double repairMaxDurabilityFraction, double maximumResultDurabilityFraction) =>
            itemActions.ApplyDroppedItemMend(characterId, targetEntityId, repairMaxDurabilityFraction, maximumResultDurabilityFraction);
        public bool ApplyDroppedItemSmelt(string characterId, long targetEntityId, int operations) =>
            itemActions.ApplyDroppedItemSmelt(characterId, targetEntityId, operations);
        /// <summary>
        /// ApplyHarm and every Apply member below it forward to the effect service with their
        /// arguments passed through unchanged.
        /// </summary>
        public bool ApplyHarm(
            string characterId,
            long targetEntityId,
            float amount,
            EnumDamageType damageType,
            int damageTier,
            float drainFraction,
            long? sourceEntityId,
            RunicShieldInteraction shieldInteraction) =>
            effects.ApplyHarm(characterId, targetEntityId, amount, damageType, damageTier, drainFraction, sourceEntityId, shieldInteraction);
        public bool ApplyLight(string characterId, long targetEntityId, int durationMilliseconds, byte hue, byte saturation, byte brightness) =>
            effects.ApplyLight(characterId, targetEntityId, durationMilliseconds, hue, saturation, brightness);
        public bool ApplyHaste(string characterId, long targetEntityId, int durationMilliseconds, float movementMultiplier) =>
            effects.ApplyHaste(characterId, targetEntityId, durationMilliseconds, movementMultiplier);
        public bool ApplyCleanse(string characterId, long targetEntityId) => effects.ApplyCleanse(characterId, targetEntityId);
        public bool ApplyDispel(string characterId, long targetEntityId) => effects.ApplyDispel(characterId, targetEntityId);
        public bool ApplyWaterBreathing(string characterId, long targetEntityId, int durationMilliseconds) => effects.ApplyWaterBreathing(characterId, targetEntityId, durationMilliseconds);
        public bool ApplyRoot(string characterId, long targetEntityId, int durationMilliseconds) => effects.ApplyRoot(characterId, targetEntityId, durationMilliseconds);
        public bool ApplyExecute(string characterId, long targetEntityId, double maximumHealthFraction) => effects.ApplyExecute(characterId, targetEntityId, maximumHealthFraction);
        public bool ApplyPoison(string characterId, long targetEntityId, float totalDamage, int durationMilliseconds, int ticks, int damageTier) =>
            effects.ApplyPoison(characterId, targetEntityId, totalDamage, durationMilliseconds, ticks, damageTier);
        public bool ApplyThermoregulate(string characterId, long targetEntityId, float correctionCelsius) => effects.ApplyThermoregulate(characterId, targetEntityId, correctionCelsius);
        public bool ApplyCold(string characterId, long targetEntityId, float temperatureDropCelsius, float minimumBodyTemperatureCelsius, int movementSlowDurationMilliseconds, float movementSlowMultiplier) =>
            effects.ApplyCold(characterId, targetEntityId, temperatureDropCelsius, minimumBodyTemperatureCelsius, movementSlowDurationMilliseconds, movementSlowMultiplier);
        public bool ApplyShield(string characterId, long targetEntityId, float absorption, int hits, int durationMilliseconds, ProjectileColorProfile color) =>
            effects.ApplyShield(characterId, targetEntityId, absorption, hits, durationMilliseconds, color);
        public bool ApplyBlink(string characterId, long targetEntityId, double distance, double collisionStep) => effects.ApplyBlink(characterId, targetEntityId, distance, collisionStep);
        public bool ApplyLevitate(string characterId, long targetEntityId, int durationMilliseconds, float movementMultiplier, float verticalMotionSpeed) =>
            effects.ApplyLevitate(characterId, targetEntityId, durationMilliseconds, movementMultiplier, verticalMotionSpeed);
        public bool ApplyStun(string characterId, long targetEntityId, int durationMilliseconds) => effects.ApplyStun(characterId, targetEntityId, durationMilliseconds);
        public bool ApplyHeal(string characterId, long targetEntityId, float amount, long? sourceEntityId) => effects.ApplyHeal(characterId, targetEntityId, amount, sourceEntityId);
        public bool ApplyIgnite(string characterId, long targetEntityId, int durationMilliseconds) => effects.ApplyIgnite(characterId, targetEntityId, durationMilliseconds);
    }
}
