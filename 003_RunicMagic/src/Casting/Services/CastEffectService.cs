/*
 * Applies single spell effects to game entities on the server: damage, drain, healing, poison,
 * fire, cold, temperature correction, movement and control effects, shields, light,
 * cleanse/dispel, execute and blink teleport. Every public effect first resolves the casting
 * player from a character id and the target from an entity id, then returns false when either is
 * missing or the effect's inputs are out of range. Harmful effects also require the combat rules
 * to allow harming the target. Lasting effects live on the target as behaviors or as expiry times
 * stored in attributes. Delayed cleanup callbacks and light carrier ids are tracked here so
 * Dispose can drop them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using RunicMagic.Api;
using RunicMagic.Casting.Configuration;
using RunicMagic.Casting.Entities;
using RunicMagic.Casting.Presentation;

namespace RunicMagic.Casting.Services;

/// <summary>
/// Holds only two pieces of its own state: pending callback ids and a target-to-light-carrier map.
/// All effect state otherwise lives on the entities.
/// </summary>
internal sealed class CastEffectService : IDisposable
{
    /// <summary>
    /// Effect type code that tags this service's poison damage-over-time, so it can be measured,
    /// replaced and stopped apart from other DoT effects on the same health behavior.
    /// </summary>
    private const int RunicPoisonCode = 1380994889;
    /// <summary>
    /// Watched attribute holding the elapsed-milliseconds time at which runic poison ends; 0 means
    /// no active poison. It is set by ApplyPoison, zeroed by ApplyCleanse and by the poison's
    /// delayed callback.
    /// </summary>
    private const string RunicPoisonExpiresAtAttribute = "runicmagic:poisonExpiresAtMs";
    /// <summary>
    /// Non-watched marker holding when a runic ignite ends. Both ApplyIgnite's delayed callback and
    /// ClearActiveFire reset it to 0.
    /// </summary>
    private const string RunicIgniteExpiresAtAttribute = "runicmagic:persistIgniteExpiresAtMs";
    /// <summary>
    /// Fire length assumed for a burning entity. ApplyIgnite backdates the fire start against this
    /// value so the fire runs the requested time, capped at this length.
    /// </summary>
    private const int IgnitableFireDurationMilliseconds = 12000;

    private readonly CastWorldContext context;
    private readonly CastCombatTargetRules combatRules;
    private bool disposed;
    /// <summary>
    /// Both shortcuts read through the shared context on every access rather than caching.
    /// </summary>
    private ICoreServerAPI api => context.Api;
    private CastSemanticRegistry castSemantics => context.CastSemantics;

    public CastEffectService(CastWorldContext context, CastCombatTargetRules combatRules)
    {
        this.context = context;
        this.combatRules = combatRules;
    }

    /// <summary>
    /// Returns false without any damage when the caster or a living, harmable target is missing;
    /// otherwise returns whether ReceiveDamage reported the hit as applied. A positive
    /// drainFraction heals the caster by that share of the health the target really lost.
    /// </summary>
    public bool ApplyHarm(string characterId, long targetEntityId, float amount, EnumDamageType damageType, int damageTier, float drainFraction, long? sourceEntityId, RunicShieldInteraction shieldInteraction)
    {
        if (context.TryGetPlayer(characterId, out var player) is not true || api.World.GetEntityById(targetEntityId) is not Entity target || target.Alive is not true || combatRules.CanHarm(player, target) is not true) return false;
        // Uses the given source entity (for example a projectile), falling back to the caster when
        // no id is given or that entity no longer exists.
        var sourceEntity = sourceEntityId is long sourceId ? api.World.GetEntityById(sourceId) ?? player.Entity : player.Entity;
        // On the bypass path the damage source carries no SourceEntity and, below, zero knockback;
        // the normal path passes the source entity and knockback 1.
        var shieldedByVanilla = shieldInteraction == RunicShieldInteraction.BypassVanillaShield ? null : sourceEntity;
        var targetHealth = target.GetBehavior<EntityBehaviorHealth>();
        // Health is sampled before the hit so the drain uses the loss left after armor and other
        // reductions; without a health behavior the drain block is skipped entirely.
        var healthBeforeHit = targetHealth?.Health ?? 0f;
        var damageApplied = target.ReceiveDamage(new DamageSource
        {
            Source = EnumDamageSource.Player,
            SourceEntity = shieldedByVanilla,
            CauseEntity = player.Entity,
            Type = damageType,
            DamageTier = damageTier,
            KnockbackStrength = shieldInteraction == RunicShieldInteraction.BypassVanillaShield ? 0f : 1f
        }, amount);
        if (damageApplied && drainFraction > 0f && targetHealth is not null)
        {
            // Example: health 20 before and 14 after gives a loss of 6; a drainFraction of 0.5
            // heals the caster 3, and a fraction of 1.7 is clamped to 1 and heals 6.
            var verifiedHealthLoss = Math.Max(0f, healthBeforeHit - targetHealth.Health);
            // The hit was applied but fully absorbed: it still counts as a success, with nothing
            // to drain.
            if (verifiedHealthLoss <= 0f) return true;
            // Healing is delivered as Heal-type damage on the caster's own entity, with the same
            // source entity as the hit.
            player.Entity.ReceiveDamage(new DamageSource
            {
                Source = EnumDamageSource.Internal,
                SourceEntity = sourceEntity,
                CauseEntity = player.Entity,
                Type = EnumDamageType.Heal,
                DamageTier = 0
            }, verifiedHealthLoss * Math.Clamp(drainFraction, 0f, 1f));
        }
        return damageApplied;
    }

    /// <summary>
    /// Fails on zero duration, zero brightness, a dead or non-agent target, or when the light
    /// entity type cannot be created as EntityRunicLight. On success the target has exactly the one
    /// new carrier, because older ones are expired first.
    /// </summary>
    public bool ApplyLight(string characterId, long targetEntityId, int durationMilliseconds, byte hue, byte saturation, byte brightness)
    {
        if (durationMilliseconds <= 0 || brightness == 0 || context.TryGetPlayer(characterId, out _) is not true || api.World.GetEntityById(targetEntityId) is not EntityAgent target || target.Alive is not true || api.World.GetEntityType(RunicLightSystem.LightEntityCode) is not EntityProperties lightEntityType || api.World.ClassRegistry.CreateEntity(lightEntityType) is not EntityRunicLight lightEntity) return false;
        // This must run before the spawn and before the carrier id attribute is overwritten below.
        // The sweep reads the old stored carrier id and zeroes it, and it would otherwise also
        // find and kill the new carrier.
        ExpireActiveRunicLightCarriers(target);
        lightEntity.World = target.World;
        lightEntity.Configure(
            target.EntityId,
            api.World.ElapsedMilliseconds + durationMilliseconds,
            hue,
            saturation,
            brightness);
        // Attach inside the target — the presentation driver seeds each
        // tick's render quad on `Pos.XYWithDimension` (see
        // RunicProjectilePresentationDriver.ApplyLightStatePresentation).
        // Leaving this at world origin (0,0,0) pinned the glow to the spawn
        // coordinate instead of following the target; mirror the render
        // offset 3rd-person uses (~55% of bounding height, clamped ≥0.5).
        lightEntity.Pos.SetPosWithDimension(
            target.Pos.XYZ.AddCopy(
                0,
                Math.Max(
                    0.5,
                    (target.SelectionBox?.YSize * 0.55) ?? 0.8),
                0));
        // Spawned only after Configure and the offset position are set. A selection box height of
        // 2.0 puts the carrier 1.1 above the target's position; a height of 0.6 gives 0.33, which
        // is raised to 0.5; no box gives 0.8.
        api.World.SpawnEntity(lightEntity);
        var lightExpiresAt =
            api.World.ElapsedMilliseconds + durationMilliseconds;
        // The expiry is a watched attribute and is marked dirty so clients receive it. The
        // persistLight values below are plain attributes that keep the color and carrier id on the
        // entity itself.
        target.WatchedAttributes.SetDouble(
            "runicmagic:lightExpiresAtMs",
            lightExpiresAt);
        target.WatchedAttributes.MarkPathDirty("runicmagic:lightExpiresAtMs");
        target.Attributes.SetInt("runicmagic:persistLightHue", hue);
        target.Attributes.SetInt("runicmagic:persistLightSaturation", saturation);
        target.Attributes.SetInt("runicmagic:persistLightBrightness", brightness);
        target.Attributes.SetLong("runicmagic:persistLightCarrierEntityId", lightEntity.EntityId);
        // In-memory copy of the carrier id; it is lost on Dispose, which is why the attribute copy
        // above is kept too.
        activeLightEntityIds[target.EntityId] = lightEntity.EntityId;
        return true;
    }

    /// <summary>
    /// Multipliers below 1 are rejected, so haste can only speed a target up. There is no CanHarm
    /// check, so any living agent can receive it.
    /// </summary>
    public bool ApplyHaste(string characterId, long targetEntityId, int durationMilliseconds, float movementMultiplier)
    {
        if (durationMilliseconds <= 0 || movementMultiplier < 1f || context.TryGetPlayer(characterId, out _) is not true ||
            api.World.GetEntityById(targetEntityId) is not EntityAgent target || target.Alive is not true) return false;
        GetOrCreateControlEffects(target).ActivateHaste(durationMilliseconds, movementMultiplier);
        return true;
    }

    /// <summary>
    /// Removes negative effects in turn: the runic poison DoT and its expiry, control debuffs,
    /// fire, then the shared negative purge. It returns true for any living agent, even when there
    /// was nothing to remove.
    /// </summary>
    public bool ApplyCleanse(string characterId, long targetEntityId)
    {
        if (context.TryGetPlayer(characterId, out _) is not true ||
            api.World.GetEntityById(targetEntityId) is not EntityAgent target || target.Alive is not true) return false;
        // A stop count of int.MaxValue removes every runic poison instance at once.
        target.GetBehavior<EntityBehaviorHealth>()?.StopDoTEffect(RunicPoisonCode, int.MaxValue);
        target.WatchedAttributes.SetDouble(RunicPoisonExpiresAtAttribute, 0);
        target.WatchedAttributes.MarkPathDirty(RunicPoisonExpiresAtAttribute);
        // Uses Find rather than GetOrCreate, so a target that never had control effects is not
        // given the behavior just to be cleansed.
        FindControlEffects(target)?.CleanseRunicDebuffs();
        ClearActiveFire(target);
        context.PurgeEffects.Apply(
            RunicPurgePolarity.Negative,
            characterId,
            target);
        return true;
    }

    /// <summary>
    /// The positive counterpart of cleanse: it strips runic buffs, the shield ward and the runic
    /// light, then runs the positive purge. It returns true for any living agent.
    /// </summary>
    public bool ApplyDispel(string characterId, long targetEntityId)
    {
        if (context.TryGetPlayer(characterId, out _) is not true ||
            api.World.GetEntityById(targetEntityId) is not EntityAgent target || target.Alive is not true) return false;
        FindControlEffects(target)?.DispelRunicBuffs();
        FindShield(target)?.CleanseWard();
        ClearRunicLight(target);
        context.PurgeEffects.Apply(
            RunicPurgePolarity.Positive,
            characterId,
            target);
        return true;
    }

    /// <summary>
    /// Only targets that have a breathing behavior can receive it; others fail rather than get an
    /// effect that has nothing to act on.
    /// </summary>
    public bool ApplyWaterBreathing(string characterId, long targetEntityId, int durationMilliseconds)
    {
        if (durationMilliseconds <= 0 || context.TryGetPlayer(characterId, out _) is not true ||
            api.World.GetEntityById(targetEntityId) is not EntityAgent target || target.Alive is not true ||
            target.GetBehavior<EntityBehaviorBreathe>() is null) return false;
        GetOrCreateControlEffects(target).ActivateWaterBreathing(durationMilliseconds);
        return true;
    }

    /// <summary>
    /// Unlike haste or levitation, root is gated by CanHarm.
    /// </summary>
    public bool ApplyRoot(string characterId, long targetEntityId, int durationMilliseconds)
    {
        if (durationMilliseconds <= 0 || context.TryGetPlayer(characterId, out var player) is not true ||
            api.World.GetEntityById(targetEntityId) is not EntityAgent target || target.Alive is not true ||
            combatRules.CanHarm(player, target) is not true) return false;
        GetOrCreateControlEffects(target).ActivateRoot(durationMilliseconds);
        return true;
    }

    /// <summary>
    /// Kills outright when the combat rules accept the target's health against
    /// maximumHealthFraction, unless a runic shield blocks it.
    /// </summary>
    public bool ApplyExecute(string characterId, long targetEntityId, double maximumHealthFraction)
    {
        if (context.TryGetPlayer(characterId, out var player) is not true ||
            api.World.GetEntityById(targetEntityId) is not EntityAgent target || target.Alive is not true ||
            combatRules.CanHarm(player, target) is not true || combatRules.CanExecuteTarget(target, maximumHealthFraction) is not true) return false;
        // A blocked execute still reports success, so the cast counts as having landed.
        if (FindShield(target)?.TryBlockExecute() == true) return true;
        var damage = new DamageSource
        {
            Source = EnumDamageSource.Player,
            SourceEntity = player.Entity,
            CauseEntity = player.Entity,
            Type = EnumDamageType.Injury,
            DamageTier = 5,
            IgnoreInvFrames = true
        };
        // Die is called directly instead of going through damage. The result reflects whether the
        // target is actually no longer alive afterwards.
        target.Die(EnumDespawnReason.Death, damage);
        return target.Alive != true;
    }

    /// <summary>
    /// Reapplying does not stack: the existing runic poison is measured, stopped and replaced by
    /// one DoT for the larger of the new total and the damage still pending.
    /// </summary>
    public bool ApplyPoison(string characterId, long targetEntityId, float totalDamage, int durationMilliseconds, int ticks, int damageTier)
    {
        if (totalDamage <= 0f || durationMilliseconds <= 0 || ticks <= 0 || context.TryGetPlayer(characterId, out var player) is not true ||
            api.World.GetEntityById(targetEntityId) is not Entity target || target.Alive is not true ||
            combatRules.CanHarm(player, target) is not true || target.GetBehavior<EntityBehaviorHealth>() is not EntityBehaviorHealth health) return false;
        // Damage times TicksLeft is each instance's remaining damage, and the largest is taken,
        // not the sum. Example: 2 per tick with 4 ticks left is 8 pending; a new total of 6
        // becomes 8 over the new duration, while a new total of 10 stays 10.
        var unclaimedPoisonTotal = health.ActiveDoTEffects
            .Where(effect => effect.EffectType == RunicPoisonCode)
            .Select(effect => Math.Max(0f, effect.Damage * effect.TicksLeft))
            .DefaultIfEmpty(0f)
            .Max();
        var effectiveTotalDamage = Math.Max(totalDamage, unclaimedPoisonTotal);
        // Stopped only after measuring, since stopping removes the instances the measurement
        // reads.
        health.StopDoTEffect(RunicPoisonCode, int.MaxValue);
        health.ApplyDoTEffect(
            EnumDamageSource.Player,
            EnumDamageType.Poison,
            Math.Clamp(damageTier, 0, 5),
            effectiveTotalDamage,
            TimeSpan.FromMilliseconds(durationMilliseconds),
            ticks,
            RunicPoisonCode);
        // This expiry is what the delayed callback compares against, so a later cast's larger
        // value is left alone.
        var poisonExpiresAt = api.World.ElapsedMilliseconds + durationMilliseconds;
        target.WatchedAttributes.SetDouble(RunicPoisonExpiresAtAttribute, poisonExpiresAt);
        target.WatchedAttributes.MarkPathDirty(RunicPoisonExpiresAtAttribute);
        // The callback runs 100 ms after the DoT should end and does nothing if the target is
        // gone.
        RegisterTrackedCallback(() =>
        {
            if (api.World.GetEntityById(targetEntityId) is not Entity poisonedTarget) return;
            var currentExpiration = poisonedTarget.WatchedAttributes.GetDouble(RunicPoisonExpiresAtAttribute, 0);
            // A later remeasured stack owns this attribute. Only clear it
            // when the expiration coordinated with this DoT instance remains
            // in place, preventing an old timer from erasing a new stack.
            if (currentExpiration > 0 && currentExpiration <= poisonExpiresAt)
            {
                poisonedTarget.WatchedAttributes.SetDouble(RunicPoisonExpiresAtAttribute, 0);
                poisonedTarget.WatchedAttributes.MarkPathDirty(RunicPoisonExpiresAtAttribute);
            }
        }, durationMilliseconds + 100);
        return true;
    }

    /// <summary>
    /// Moves body temperature toward normal by at most correctionCelsius without overshooting.
    /// Example: normal 37 and current 33 with a correction of 3 gives 36, while a correction of 6
    /// stops at 37. A target already at normal is unchanged but still returns true.
    /// </summary>
    public bool ApplyThermoregulate(string characterId, long targetEntityId, float correctionCelsius)
    {
        if (correctionCelsius <= 0f || context.TryGetPlayer(characterId, out _) is not true ||
            api.World.GetEntityById(targetEntityId) is not EntityAgent target || target.Alive is not true ||
            target.GetBehavior<EntityBehaviorBodyTemperature>() is not EntityBehaviorBodyTemperature temperature) return false;
        var current = temperature.CurBodyTemperature;
        var normal = temperature.NormalBodyTemperature;
        if (current < normal)
        {
            temperature.CurBodyTemperature = Math.Min(
                normal,
                current + correctionCelsius);
        }
        else if (current > normal)
        {
            temperature.CurBodyTemperature = Math.Max(
                normal,
                current - correctionCelsius);
        }
        return true;
    }

    /// <summary>
    /// Slow multipliers must lie in (0, 1]. A target that is no longer alive counts as a success
    /// with nothing applied.
    /// </summary>
    public bool ApplyCold(string characterId, long targetEntityId, float temperatureDropCelsius, float minimumBodyTemperatureCelsius, int movementSlowDurationMilliseconds, float movementSlowMultiplier)
    {
        if (temperatureDropCelsius <= 0f || movementSlowDurationMilliseconds <= 0 || movementSlowMultiplier <= 0f || movementSlowMultiplier > 1f || context.TryGetPlayer(characterId, out var player) is not true ||
            api.World.GetEntityById(targetEntityId) is not Entity target || combatRules.CanHarm(player, target) is not true)
            return false;
        // A fatal hit can remove the entity between CodeType.Damage and this
        // runtime application. Never re-add temperature or slow to a corpse.
        if (target.Alive is not true)
            return true;
        if (target.GetBehavior<EntityBehaviorBodyTemperature>() is
            EntityBehaviorBodyTemperature temperature)
        {
            // Taking the minimum keeps the floor at or below normal. Example: a minimum of 40 with
            // normal 37 gives a floor of 37, so a target at 38 hit for a drop of 5 ends at 37, not
            // 33.
            var temperatureFloor = Math.Min(
                minimumBodyTemperatureCelsius,
                temperature.NormalBodyTemperature);
            temperature.CurBodyTemperature = Math.Max(
                temperatureFloor,
                temperature.CurBodyTemperature - temperatureDropCelsius);
        }
        // Only agents get the slow; other entities receive just the temperature drop, and the call
        // returns true even when they have neither behavior.
        if (target is EntityAgent agent)
            GetOrCreateControlEffects(agent).ActivateColdSlow(movementSlowDurationMilliseconds, movementSlowMultiplier);
        return true;
    }

    /// <summary>
    /// The shield's color is resolved from the profile at the current elapsed time. Any exception
    /// during activation is logged and reported as failure.
    /// </summary>
    public bool ApplyShield(string characterId, long targetEntityId, float absorption, int hits, int durationMilliseconds, ProjectileColorProfile color)
    {
        if (absorption <= 0f || hits <= 0 || durationMilliseconds <= 0 || context.TryGetPlayer(characterId, out _) is not true ||
            api.World.GetEntityById(targetEntityId) is not EntityAgent target || target.Alive is not true) return false;
        try
        {
            return GetOrCreateShield(target).TryActivate(
                absorption,
                hits,
                durationMilliseconds,
                color.ResolveRgb(api.World.ElapsedMilliseconds));
        }
        catch (Exception exception)
        {
            api.Logger.Error("[runicmagic] Shield activation failed for entity {0}: {1}", targetEntityId, exception);
            return false;
        }
    }

    /// <summary>
    /// Mounted targets are rejected. The teleport uses the same destination search as
    /// CanApplyBlink.
    /// </summary>
    public bool ApplyBlink(string characterId, long targetEntityId, double distance, double collisionStep)
    {
        if (distance <= 0 || collisionStep <= 0 || context.TryGetPlayer(characterId, out _) is not true ||
            api.World.GetEntityById(targetEntityId) is not EntityAgent target || target.Alive is not true ||
            target.MountedOn is not null ||
            TryResolveBlinkDestination(target, distance, collisionStep, out var destination) is not true)
            return false;
        target.TeleportTo(destination);
        // Clearing motion keeps the velocity the entity had before the teleport from carrying over
        // at the destination.
        target.Pos.Motion.Set(0, 0, 0);
        return true;
    }

    /// <summary>
    /// Checks the same conditions as ApplyBlink without moving anything; non-positive distance or
    /// step is rejected inside the destination search.
    /// </summary>
    internal bool CanApplyBlink(EntityAgent target, double distance, double collisionStep) =>
        target.Alive && target.MountedOn is null && TryResolveBlinkDestination(
            target,
            distance,
            collisionStep,
            out _);

    /// <summary>
    /// Walks along the normalized view direction in equal steps and keeps the farthest point whose
    /// collision volume is clear. At a blocked step it tries a level slide, and if that is blocked
    /// too it stops, so the search never passes through a wall. It fails only when the very first
    /// step is blocked.
    /// </summary>
    private bool TryResolveBlinkDestination(
        EntityAgent target,
        double distance,
        double collisionStep,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Vec3d? destination)
    {
        destination = null;
        if (distance <= 0 || collisionStep <= 0) return false;
        var view = target.Pos.GetViewVector();
        var length = Math.Sqrt(
            (double)((view.X * view.X) +
            (view.Y * view.Y) +
            (view.Z * view.Z)));
        // A zero-length or non-finite view vector gives no direction to travel.
        if (double.IsFinite(length) is not true || length <= 0.000001) return false;
        var fullX = view.X / length;
        var fullY = view.Y / length;
        var fullZ = view.Z / length;
        // The horizontal direction is the view with its Y part removed and rescaled to unit
        // length. When aiming straight up or down it is zero, which later disables the slide.
        var horizontalLength = Math.Sqrt((fullX * fullX) + (fullZ * fullZ));
        var horizontalX = horizontalLength <= 0.000001 ? 0 : fullX / horizontalLength;
        var horizontalZ = horizontalLength <= 0.000001 ? 0 : fullZ / horizontalLength;
        var origin = target.Pos.XYZ;
        var result = new Vec3d(origin.X, origin.Y, origin.Z);
        var found = false;
        // The step is capped at the distance, so a collisionStep larger than the distance probes
        // once at the full distance. Example: distance 6 with step 2 probes 2, 4 and 6, and the
        // small tolerance lets 6 pass despite rounding.
        var first = Math.Min(collisionStep, distance);
        for (var step = first; step <= distance + 0.000001; step += first)
        {
            var travel = Math.Min(step, distance);
            var full = new Vec3d(
                origin.X + (fullX * travel),
                origin.Y + (fullY * travel),
                origin.Z + (fullZ * travel));
            if (IsBlinkVolumeClear(target, full) is not true)
            {
                // A level or downward aim may slide horizontally off a step
                // edge. A purely vertical or steep upward aim cannot be
                // corrected safely.
                if (horizontalLength <= 0.000001 || fullY > 0.2) break;
                // The slide keeps the original height and moves the same travel distance along the
                // level direction.
                var horizontal = new Vec3d(
                    origin.X + (horizontalX * travel),
                    origin.Y,
                    origin.Z + (horizontalZ * travel));
                if (IsBlinkVolumeClear(target, horizontal) is not true) break;
                full = horizontal;
            }
            // Each clear probe overwrites the result, so the last clear point before a block wins.
            result.Set(full.X, full.Y, full.Z);
            found = true;
            if (travel >= distance) break;
        }
        if (found is not true) return false;
        destination = result;
        return true;
    }

    /// <summary>
    /// Tests the target's own collision box placed at the candidate against world blocks, returning
    /// true when nothing collides.
    /// </summary>
    private bool IsBlinkVolumeClear(EntityAgent target, Vec3d candidate)
    {
        // Probe 3 cm above the candidate so resting on the ground does not
        // count as a collision.
        var collider = candidate.AddCopy(0, 0.03, 0);
        return api.World.CollisionTester.IsColliding(
            api.World.BlockAccessor,
            target.CollisionBox,
            collider,
            false) is not true;
    }

    /// <summary>
    /// The movement multiplier must lie in (0, 1], so levitation can only slow horizontal movement;
    /// vertical speed may be zero but not negative.
    /// </summary>
    public bool ApplyLevitate(string characterId, long targetEntityId, int durationMilliseconds, float movementMultiplier, float verticalMotionSpeed)
    {
        if (durationMilliseconds <= 0 || movementMultiplier <= 0f || movementMultiplier > 1f || verticalMotionSpeed < 0f ||
            context.TryGetPlayer(characterId, out _) is not true ||
            api.World.GetEntityById(targetEntityId) is not EntityAgent target || target.Alive is not true) return false;
        GetOrCreateControlEffects(target).ActivateLevitation(durationMilliseconds, movementMultiplier, verticalMotionSpeed);
        return true;
    }

    /// <summary>
    /// Gated by CanHarm. Unlike root, it accepts a target that is no longer alive as a successful
    /// hit.
    /// </summary>
    public bool ApplyStun(string characterId, long targetEntityId, int durationMilliseconds)
    {
        if (durationMilliseconds <= 0 || context.TryGetPlayer(characterId, out var player) is not true ||
            api.World.GetEntityById(targetEntityId) is not EntityAgent target ||
            combatRules.CanHarm(player, target) is not true) return false;
        // If this bolt is fatal, the entity may already be removed. The hit
        // has still succeeded, but a corpse must not regain activation.
        if (target.Alive is not true)
            return true;
        GetOrCreateControlEffects(target).ActivateStun(durationMilliseconds);
        return true;
    }

    /// <summary>
    /// Only living agents can be healed, and there is no CanHarm check. The result is whether the
    /// Heal-type damage was applied.
    /// </summary>
    public bool ApplyHeal(string characterId, long targetEntityId, float amount, long? sourceEntityId)
    {
        if (context.TryGetPlayer(characterId, out var player) is not true ||
            api.World.GetEntityById(targetEntityId) is not Entity target ||
            target.Alive is not true || target is not EntityAgent) return false;
        var sourceEntity = sourceEntityId is long sourceId
            ? api.World.GetEntityById(sourceId) ?? player.Entity
            : player.Entity;
        return target.ReceiveDamage(new DamageSource
        {
            Source = EnumDamageSource.Internal,
            SourceEntity = sourceEntity,
            CauseEntity = player.Entity,
            Type = EnumDamageType.Heal,
            DamageTier = 0
        }, amount);
    }

    /// <summary>
    /// A target that is no longer alive counts as a hit without being set on fire.
    /// </summary>
    public bool ApplyIgnite(string characterId, long targetEntityId, int durationMilliseconds)
    {
        if (durationMilliseconds <= 0 || context.TryGetPlayer(characterId, out var player) is not true ||
            api.World.GetEntityById(targetEntityId) is not Entity target ||
            combatRules.CanHarm(player, target) is not true) return false;
        // Accept an already-lethal target as a successful hit, but never
        // extend or re-ignite a corpse.
        if (target.Alive is not true)
            return true;
        target.Ignite();
        // If the engine did not actually set the entity alight, the cast fails and no marker or
        // timer is set.
        if (target.IsOnFire is not true) return false;
        var remaining = Math.Min(durationMilliseconds, IgnitableFireDurationMilliseconds);
        // Example: 5000 ms requested gives a start time 7000 ms in the past, leaving 5000 of the
        // 12000 ms window. A request of 20000 is capped at 12000 and starts now.
        target.OnFireBeginTotalMs = api.World.ElapsedMilliseconds - (IgnitableFireDurationMilliseconds - remaining);
        target.Attributes.SetDouble(RunicIgniteExpiresAtAttribute, api.World.ElapsedMilliseconds + remaining);
        // The marker is cleared only when its time has passed and the entity is no longer burning.
        RegisterTrackedCallback(() =>
        {
            if (api.World.GetEntityById(targetEntityId) is not Entity ignitedTarget) return;
            var currentExpiration = ignitedTarget.Attributes.GetDouble(RunicIgniteExpiresAtAttribute, 0);
            // Ignite is refreshable. Only an expiration that has already
            // passed may clear the marker; a later re-fire owns the same
            // attribute and must not be stripped by an old timer.
            if (currentExpiration > 0 && currentExpiration <= api.World.ElapsedMilliseconds && ignitedTarget.IsOnFire is not true)
                ignitedTarget.Attributes.SetDouble(RunicIgniteExpiresAtAttribute, 0);
        }, remaining + 100);
        return true;
    }

    /// <summary>
    /// Can be called more than once. It cancels pending cleanup callbacks and forgets carrier ids
    /// but does not remove light carriers already in the world.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        foreach (var callbackId in delayedCallbackIds)
            api.Event.UnregisterCallback(callbackId);
        delayedCallbackIds.Clear();
        activeLightEntityIds.Clear();
    }

    /// <summary>
    /// Maps a target entity id to the id of its current light carrier entity.
    /// </summary>
    private readonly Dictionary<long, long> activeLightEntityIds = new();
    /// <summary>
    /// Ids of callbacks that are registered but have not yet run, so Dispose can unregister them.
    /// </summary>
    private readonly HashSet<long> delayedCallbackIds = new();

    private void RegisterTrackedCallback(Action action, int delayMilliseconds)
    {
        if (disposed) return;
        // The lambda reads callbackId only when it runs, by which time the assignment has stored
        // the registered id, so it removes its own entry. The delay is at least 1 ms.
        long callbackId = 0;
        callbackId = api.Event.RegisterCallback(_ =>
        {
            delayedCallbackIds.Remove(callbackId);
            if (!disposed) action();
        }, Math.Max(1, delayMilliseconds));
        delayedCallbackIds.Add(callbackId);
    }

    /// <summary>
    /// Gathers carrier ids from three sources: the in-memory map, the id stored on the target and a
    /// nearby search. Any one of them may be empty after Dispose or a reload. Each id is re-checked
    /// to still point at this target before that carrier is expired.
    /// </summary>
    private void ExpireActiveRunicLightCarriers(EntityAgent target)
    {
        var carrierIds = new HashSet<long>();
        if (activeLightEntityIds.Remove(target.EntityId, out var trackedCarrierId) && trackedCarrierId > 0)
            carrierIds.Add(trackedCarrierId);

        var attributedCarrierId = target.Attributes.GetLong("runicmagic:persistLightCarrierEntityId", 0);
        if (attributedCarrierId > 0) carrierIds.Add(attributedCarrierId);

        // Searches 3 blocks horizontally and vertically around the target for light entities bound
        // to it.
        var carriers = api.World.GetEntitiesAround(
            target.Pos.XYZ,
            3f,
            3f,
            candidate => candidate is EntityRunicLight light && light.TargetEntityId == target.EntityId);
        foreach (var carrier in carriers)
            carrierIds.Add(carrier.EntityId);

        foreach (var carrierId in carrierIds)
        {
            if (api.World.GetEntityById(carrierId) is EntityRunicLight carrier && carrier.TargetEntityId == target.EntityId)
                carrier.Die(EnumDespawnReason.Expire);
        }
        // Zeroed so a later sweep does not look up a carrier that is already expired.
        target.Attributes.SetLong("runicmagic:persistLightCarrierEntityId", 0);
    }

    internal bool HasActiveShield(EntityAgent target)
    {
        return FindShield(target)?.HasActiveWard() == true;
    }

    /// <summary>
    /// Falls back to scanning the sided behavior list when the GetBehavior lookup finds none.
    /// </summary>
    private static EntityBehaviorRunicShield? FindShield(EntityAgent target)
    {
        return target.GetBehavior<EntityBehaviorRunicShield>() ??
            target.SidedProperties.Behaviors.OfType<EntityBehaviorRunicShield>().FirstOrDefault();
    }

    private static EntityBehaviorRunicShield GetOrCreateShield(EntityAgent target)
    {
        var shield = FindShield(target);
        if (shield is not null) return shield;

        shield = new EntityBehaviorRunicShield(target);
        target.AddBehavior(shield);
        // EntityBehaviorHealth must observe HandleDamaged before the ward can
        // learn the evaluated damage. Keep the mutable server registration
        // synchronised rather than relying on implementation details.
        var behaviors = target.SidedProperties.Behaviors;
        behaviors.Remove(shield);
        behaviors.Insert(0, shield);
        // The server behavior cache is rebuilt after the reorder so it follows the list with the
        // shield first.
        target.CacheServerBehaviors();
        return shield;
    }

    private static EntityBehaviorRunicControlEffects? FindControlEffects(EntityAgent target)
    {
        return target.GetBehavior<EntityBehaviorRunicControlEffects>() ??
            target.SidedProperties?.Behaviors.OfType<EntityBehaviorRunicControlEffects>().FirstOrDefault();
    }

    /// <summary>
    /// Control effects are appended normally, with no reordering.
    /// </summary>
    private static EntityBehaviorRunicControlEffects GetOrCreateControlEffects(EntityAgent target)
    {
        var effects = FindControlEffects(target);
        if (effects is not null) return effects;
        effects = new EntityBehaviorRunicControlEffects(target);
        target.AddBehavior(effects);
        return effects;
    }

    /// <summary>
    /// Removes the carriers, zeroes the watched expiry and clears the carrier id and brightness;
    /// hue and saturation are left as they were.
    /// </summary>
    private void ClearRunicLight(EntityAgent target)
    {
        ExpireActiveRunicLightCarriers(target);
        target.WatchedAttributes.SetDouble("runicmagic:lightExpiresAtMs", 0d);
        target.WatchedAttributes.MarkPathDirty("runicmagic:lightExpiresAtMs");
        target.Attributes.SetLong("runicmagic:persistLightCarrierEntityId", 0);
        target.Attributes.SetInt("runicmagic:persistLightBrightness", 0);
    }

    /// <summary>
    /// Puts out the fire by clearing the burning flag and start time, and zeroes the ignite marker
    /// so no stale expiry remains.
    /// </summary>
    private static void ClearActiveFire(EntityAgent target)
    {
        target.IsOnFire = false;
        target.OnFireBeginTotalMs = 0;
        target.Attributes.SetDouble(RunicIgniteExpiresAtAttribute, 0d);
    }
}
