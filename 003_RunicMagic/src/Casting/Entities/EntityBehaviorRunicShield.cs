/*
 * Runs a temporary damage-absorbing ward on an entity, and all of its state lives on the server.
 * TryActivate or RestorePersistentState starts the ward. After that, OnEntityReceiveDamage and
 * TryBlockExecute each use up one hit, and OnGameTick expires the ward and draws a ring of
 * particles around the entity. Every change goes through SyncState into watched attributes, so
 * clients see the ward but never decide anything about it. Time the server spends suspended is
 * added back to the expiry, so a pause does not eat into the ward's duration.
 */
using System;
using RunicMagic.Casting.Persistence;
using RunicMagic.Casting.Services;
using RunicMagic.Core;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace RunicMagic.Casting.Entities;

public sealed class EntityBehaviorRunicShield : EntityBehavior
{
    private const string ActiveAttribute = "runicmagic:shieldActive";
    private const string AbsorptionAttribute = "runicmagic:shieldAbsorption";
    private const string HitsAttribute = "runicmagic:shieldHits";
    private const string ExpiresAttribute = "runicmagic:shieldExpiresAtMs";
    private const string ColorAttribute = "runicmagic:shieldColorRgb";
    private const int VisualIntervalMilliseconds = 65;
    /// <summary>
    /// These fields hold the real state only on the server; clients read the mirrored watched
    /// attributes instead.
    /// </summary>
    private bool active;
    private float absorption;
    private int remainingHits;
    private long expiresAtMilliseconds;
    private long lastVisualMilliseconds;
    private long lastServerTickWorldMilliseconds;
    private int visualRgb = 0x62B6FF;

    public EntityBehaviorRunicShield(Entity entity) : base(entity) { }

    public override string PropertyName() => "runicmagic-shield";

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        base.Initialize(properties, attributes);
        // Resets the fields and overwrites any watched attributes left over from an earlier
        // session, so a loaded entity never starts with a ward.
        if (entity.World.Side == EnumAppSide.Server) Deactivate();
    }

    public RunicShieldEffectState? CapturePersistentState()
    {
        if (entity.World.Side != EnumAppSide.Server || !HasActiveWard()) return null;
        // Clamping keeps a saved duration within the hard limit; for example, an expiry that has
        // already passed gives 0 and nothing is saved.
        long remaining = Math.Clamp(expiresAtMilliseconds - entity.World.ElapsedMilliseconds, 0L, RunicHardLimits.MaximumPersistentEffectDurationMilliseconds);
        if (remaining <= 0L || !float.IsFinite(absorption) || absorption <= 0f || remainingHits <= 0) return null;
        return new RunicShieldEffectState
        {
            Absorption = absorption,
            RemainingHits = Math.Min(remainingHits, 128),
            RemainingMilliseconds = remaining,
            VisualRgb = visualRgb
        };
    }

    public bool RestorePersistentState(RunicShieldEffectState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (entity.World.Side != EnumAppSide.Server || state.Absorption <= 0f
            || state.RemainingHits <= 0 || state.RemainingMilliseconds <= 0L) return false;
        // Clearing first makes the HasActiveWard check inside TryActivate pass, so a restore
        // always replaces the current ward instead of returning false.
        Deactivate();
        return TryActivate(state.Absorption, state.RemainingHits,
            checked((int)Math.Min(int.MaxValue, state.RemainingMilliseconds)),
            Math.Clamp(state.VisualRgb, 0, 0xFFFFFF));
    }

    /// <summary>
    /// Throws on out-of-range arguments, but returns false without changing anything if a ward is
    /// already active, so a second cast never stacks or refreshes the first.
    /// </summary>
    public bool TryActivate(float maximumAbsorption, int hits, int durationMilliseconds, int rgb)
    {
        if (entity.World.Side != EnumAppSide.Server || !float.IsFinite(maximumAbsorption)
            || maximumAbsorption <= 0f || hits <= 0 || hits > 128
            || durationMilliseconds <= 0 || durationMilliseconds > RunicHardLimits.MaximumPersistentEffectDurationMilliseconds
            || rgb is < 0 or > 0xFFFFFF)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumAbsorption), "RunicMagic shield activation requires positive absorption, hits and duration.");
        }
        if (HasActiveWard()) return false;
        absorption = maximumAbsorption;
        remainingHits = hits;
        expiresAtMilliseconds = entity.World.ElapsedMilliseconds + durationMilliseconds;
        // Setting the baseline to now stops pause detection from counting the time before
        // activation as suspended time.
        lastServerTickWorldMilliseconds = entity.World.ElapsedMilliseconds;
        visualRgb = rgb;
        active = true;
        SyncState();
        SpawnShieldShellParticles(force: true);
        return true;
    }

    public void CleanseWard()
    {
        if (entity.World.Side != EnumAppSide.Server) return;
        Deactivate();
    }

    /// <summary>
    /// Uses up one hit without reducing any damage, and returns false when there is no ward, so
    /// callers can treat true as "the ward took this".
    /// </summary>
    public bool TryBlockExecute()
    {
        if (entity.World.Side != EnumAppSide.Server || !HasActiveWard()) return false;
        remainingHits--;
        if (remainingHits <= 0) Deactivate();
        else
        {
            SyncState();
            SpawnShieldShellParticles(force: true);
        }
        return true;
    }

    /// <summary>
    /// This check is not a pure query: on the server it may push the expiry forward, and it
    /// deactivates a ward that is out of hits, has bad absorption, or has expired.
    /// </summary>
    public bool HasActiveWard()
    {
        if (active && entity.World.Side == EnumAppSide.Server) CompensateSuspendedTime(0f);
        if (!active) return false;
        if (remainingHits <= 0 || !float.IsFinite(absorption) || absorption <= 0f)
        {
            if (entity.World.Side == EnumAppSide.Server) Deactivate();
            return false;
        }
        if (entity.World.ElapsedMilliseconds >= expiresAtMilliseconds)
        {
            if (entity.World.Side == EnumAppSide.Server) Deactivate();
            return false;
        }
        return true;
    }

    public override void OnGameTick(float deltaTime)
    {
        if (entity.World.Side != EnumAppSide.Server || !active) return;
        CompensateSuspendedTime(deltaTime);
        if (entity.World.ElapsedMilliseconds >= expiresAtMilliseconds) { Deactivate(); return; }
        SpawnShieldShellParticles();
    }

    public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
    {
        if (entity.World.Side == EnumAppSide.Server && active) CompensateSuspendedTime(0f);
        // Zero or negative damage passes through without using up a hit.
        if (entity.World.Side != EnumAppSide.Server || !active || damage <= 0f) return;
        if (entity.World.ElapsedMilliseconds >= expiresAtMilliseconds) { Deactivate(); return; }
        if (!IsBlockableDamage(damageSource)) return;

        // Absorption is a cap per hit and is not used up: with absorption 5, a 7-damage hit lands
        // as 2 and a 3-damage hit lands as 0, and each costs one hit.
        float blocked = Math.Min(damage, absorption);
        damage = Math.Max(0f, damage - blocked);
        remainingHits--;
        if (remainingHits <= 0) Deactivate();
        else SyncState();
    }

    /// <summary>
    /// Pass 0 for deltaTime when calling outside a tick.
    /// </summary>
    private void CompensateSuspendedTime(float deltaTime)
    {
        long suspended = RunicPauseCompensation.DetectSuspendedMilliseconds(
            ref lastServerTickWorldMilliseconds, entity.World.ElapsedMilliseconds, deltaTime);
        // Returns early when the expiry is zero, so a deactivated ward is not revived by being
        // shifted forward.
        if (suspended <= 0L || expiresAtMilliseconds <= 0L) return;
        expiresAtMilliseconds = checked(expiresAtMilliseconds + suspended);
        SyncState();
    }

    /// <summary>
    /// Ignores suffocation, healing, hunger and damage applied over several ticks (TicksPerDuration
    /// of 2 or more), so only single hits from the listed sources use up the ward.
    /// </summary>
    private static bool IsBlockableDamage(DamageSource damageSource) =>
        damageSource.Type is not (EnumDamageType.Suffocation or EnumDamageType.Heal or EnumDamageType.Hunger)
        && damageSource.TicksPerDuration < 2
        && damageSource.Source is EnumDamageSource.Block or EnumDamageSource.Player or EnumDamageSource.Entity or
            EnumDamageSource.Explosion or EnumDamageSource.Machine or EnumDamageSource.Unknown;

    private void Deactivate()
    {
        active = false;
        absorption = 0f;
        remainingHits = 0;
        expiresAtMilliseconds = 0L;
        visualRgb = 0x62B6FF;
        // Resetting the tick baseline makes the next activation start pause detection fresh.
        lastServerTickWorldMilliseconds = 0L;
        SyncState();
    }

    private void SyncState()
    {
        entity.WatchedAttributes.SetBool(ActiveAttribute, active);
        entity.WatchedAttributes.SetFloat(AbsorptionAttribute, absorption);
        entity.WatchedAttributes.SetInt(HitsAttribute, remainingHits);
        // Expiry is in server elapsed milliseconds and is stored as a double in the attribute
        // tree.
        entity.WatchedAttributes.SetDouble(ExpiresAttribute, expiresAtMilliseconds);
        entity.WatchedAttributes.SetInt(ColorAttribute, visualRgb);
        // Marking each path dirty is what sends the new values to clients.
        entity.WatchedAttributes.MarkPathDirty(ActiveAttribute);
        entity.WatchedAttributes.MarkPathDirty(AbsorptionAttribute);
        entity.WatchedAttributes.MarkPathDirty(HitsAttribute);
        entity.WatchedAttributes.MarkPathDirty(ExpiresAttribute);
        entity.WatchedAttributes.MarkPathDirty(ColorAttribute);
    }

    private void SpawnShieldShellParticles(bool force = false)
    {
        long now = entity.World.ElapsedMilliseconds;
        // Throttles the ambient shimmer to once every 65 ms; a forced call (activation, or a hit
        // taken through TryBlockExecute) always draws.
        if (!force && now - lastVisualMilliseconds < VisualIntervalMilliseconds) return;
        lastVisualMilliseconds = now;

        int glow = visualRgb;
        // Splits the packed RGB into channels at alpha 125; the default 0x62B6FF gives r=0x62,
        // g=0xB6, b=0xFF.
        int wallRgba = ColorUtil.ToRgba(125, (glow >> 16) & 255, (glow >> 8) & 255, glow & 255);

        Cuboidf collision = entity.CollisionBox;
        double width = Math.Max(0.5, collision.X2 - collision.X1);
        double depth = Math.Max(0.5, collision.Z2 - collision.Z1);
        double height = Math.Max(1.0, collision.Y2 - collision.Y1);

        // For a collision box 0.6 wide, the radius is 0.6*0.66+0.20 = 0.596, so particles sit just
        // outside the body; the minimum sizes keep tiny boxes visible.
        double horizontalRadius = width * 0.66 + 0.20;
        double depthRadius = depth * 0.66 + 0.20;
        for (int i = 0; i < 3; i++)
        {
            double theta = entity.World.Rand.NextDouble() * Math.PI * 2.0;
            // Keeps particles between 12% and 88% of the height above the bottom of the box, so
            // they form a wall and not caps.
            double yNormalized = 0.12 + entity.World.Rand.NextDouble() * 0.76;
            Vec3d pos = new(
                entity.Pos.X + Math.Cos(theta) * horizontalRadius,
                entity.Pos.InternalY + collision.Y1 + height * yNormalized,
                entity.Pos.Z + Math.Sin(theta) * depthRadius);
            entity.World.SpawnParticles(new SimpleParticleProperties(1f, 1f,
                wallRgba, pos.AddCopy(-0.025, -0.025, -0.025), pos.AddCopy(0.025, 0.025, 0.025),
                new Vec3f(-0.01f, -0.005f, -0.01f), new Vec3f(0.01f, 0.01f, 0.01f),
                0.34f, 0f, 0.055f, 0.11f, EnumParticleModel.Quad)
            { WithTerrainCollision = false, VertexFlags = 0xFF, LightEmission = wallRgba });
        }
    }
}
