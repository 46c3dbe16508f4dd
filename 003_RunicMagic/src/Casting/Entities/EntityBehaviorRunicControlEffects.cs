/*
 * Keeps timed movement effects on an entity (levitation, stun, cold slow, haste, root and water
 * breathing) as absolute expiry times in world elapsed milliseconds, with the server as the only
 * side allowed to start, extend or clear them. Each change is written into watched attributes so
 * clients can read it back, and clients treat any positive expiry as "active until the server
 * writes zero". On every server tick, and before server-side reads, expiries are first shifted
 * forward by any suspended time the pause-compensation service reports. The game tick clears
 * expired effects and enforces stun and root, while a post-physics hook rewrites motion for stun,
 * root and levitation. Persistence captures remaining durations and restores them through the same
 * Activate methods, so the same validation applies.
 */
using System;
using System.Collections.Concurrent;
using RunicMagic.Core;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RunicMagic.Casting.Entities;

/// <summary>
/// Server-authoritative temporary control effects whose state is mirrored to clients
/// through watched attributes.
/// </summary>
public sealed class EntityBehaviorRunicControlEffects : EntityBehavior
{
    /// <summary>
    /// Watched-attribute keys shared by the Sync writers and RefreshClientState; a key changed on
    /// one side only would leave clients reading defaults.
    /// </summary>
    private const string LevitateExpiresAttribute = "runicmagic:levitateExpiresAtMs";
    private const string LevitateMovementAttribute = "runicmagic:levitateMovementMultiplier";
    private const string LevitateVerticalSpeedAttribute = "runicmagic:levitateVerticalMotionSpeed";
    private const string StunExpiresAttribute = "runicmagic:stunExpiresAtMs";
    private const string ColdSlowExpiresAttribute = "runicmagic:coldSlowExpiresAtMs";
    private const string ColdSlowMovementAttribute = "runicmagic:coldSlowMovementMultiplier";
    private const string HasteExpiresAttribute = "runicmagic:hasteExpiresAtMs";
    private const string HasteMovementAttribute = "runicmagic:hasteMovementMultiplier";
    private const string RootExpiresAttribute = "runicmagic:rootExpiresAtMs";
    private const string WaterBreathingExpiresAttribute = "runicmagic:waterBreathingExpiresAtMs";

    /// <summary>
    /// Expiry timestamps are in World.ElapsedMilliseconds; 0 means inactive on both sides, and on
    /// clients long.MaxValue marks an active effect.
    /// </summary>
    private long levitateExpiresAtMilliseconds;
    /// <summary>
    /// Multipliers rest at 1 when no effect is active, so callers multiplying by them see no
    /// change.
    /// </summary>
    private float levitateMovementMultiplier = 1f;
    private float levitateVerticalMotionSpeed;
    private long stunExpiresAtMilliseconds;
    private long coldSlowExpiresAtMilliseconds;
    private float coldSlowMovementMultiplier = 1f;
    private long hasteExpiresAtMilliseconds;
    private float hasteMovementMultiplier = 1f;
    private long rootExpiresAtMilliseconds;
    private long waterBreathingExpiresAtMilliseconds;
    /// <summary>
    /// Time of the last root particle burst, used by SpawnRootVisual to space bursts at least 80 ms
    /// apart.
    /// </summary>
    private long lastRootVisualMilliseconds;
    /// <summary>
    /// Passed by ref to the pause-compensation service, which both reads and updates it to measure
    /// gaps between server ticks.
    /// </summary>
    private long lastServerTickWorldMilliseconds;

    /// <summary>
    /// Hooks the entity's post-physics event; OnEntityDespawn removes the same handler.
    /// </summary>
    public EntityBehaviorRunicControlEffects(Entity entity)
        : base(entity) => entity.AfterPhysicsTick += AfterPhysicsTick;

    public override string PropertyName() => "runicmagic-control-effects";

    /// <summary>
    /// Server-only: clears every effect and syncs zeros to clients; on clients the call does
    /// nothing.
    /// </summary>
    public void ResetRuntimeState()
    {
        if (entity.World.Side == EnumAppSide.Server) ClearAll();
    }

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        base.Initialize(properties, attributes);
        // Clearing here makes the server publish zeroed attributes from the start, so clients
        // never read stale values.
        if (entity.World.Side == EnumAppSide.Server) ClearAll();
    }

    public Casting.Persistence.RunicControlEffectState? CapturePersistentState()
    {
        // Only server state is authoritative; clients hold long.MaxValue placeholders with no real
        // remaining time.
        if (entity.World.Side != EnumAppSide.Server) return null;

        // Applies any pending suspension shift first, so remaining times are measured against the
        // adjusted expiries.
        CompensateSuspendedTime(0);
        long now = entity.World.ElapsedMilliseconds;
        var state = new Casting.Persistence.RunicControlEffectState
        {
            LevitateRemainingMilliseconds = BoundedRemaining(levitateExpiresAtMilliseconds, now),
            LevitateMovementMultiplier = levitateMovementMultiplier,
            LevitateVerticalMotionSpeed = levitateVerticalMotionSpeed,
            StunRemainingMilliseconds = BoundedRemaining(stunExpiresAtMilliseconds, now),
            ColdSlowRemainingMilliseconds = BoundedRemaining(coldSlowExpiresAtMilliseconds, now),
            ColdSlowMovementMultiplier = coldSlowMovementMultiplier,
            HasteRemainingMilliseconds = BoundedRemaining(hasteExpiresAtMilliseconds, now),
            HasteMovementMultiplier = hasteMovementMultiplier,
            RootRemainingMilliseconds = BoundedRemaining(rootExpiresAtMilliseconds, now),
            WaterBreathingRemainingMilliseconds = BoundedRemaining(waterBreathingExpiresAtMilliseconds, now),
        };
        // Returns null rather than a state that IsEmpty reports as empty.
        return state.IsEmpty ? null : state;
    }

    public void RestorePersistentState(Casting.Persistence.RunicControlEffectState state)
    {
        // The null check runs before the side check, so a null state throws even on clients.
        ArgumentNullException.ThrowIfNull(state);
        if (entity.World.Side != EnumAppSide.Server) return;

        // Clearing first ensures effects absent from the saved state do not survive the restore.
        ClearAll();
        if (state.LevitateRemainingMilliseconds > 0)
        {
            // The long remaining time is capped at int.MaxValue, so the checked cast cannot
            // overflow; the multiplier and speed are narrowed toward the ranges ActivateLevitation
            // checks.
            ActivateLevitation(checked((int)Math.Min(int.MaxValue, state.LevitateRemainingMilliseconds)), Math.Clamp(state.LevitateMovementMultiplier, .01f, 1f),
                Math.Max(0, state.LevitateVerticalMotionSpeed));
        }

        if (state.StunRemainingMilliseconds > 0)
            ActivateStun(checked((int)Math.Min(int.MaxValue, state.StunRemainingMilliseconds)));

        if (state.ColdSlowRemainingMilliseconds > 0)
        {
            ActivateColdSlow(checked((int)Math.Min(int.MaxValue, state.ColdSlowRemainingMilliseconds)),
                Math.Clamp(state.ColdSlowMovementMultiplier, .01f, 1f));
        }

        if (state.HasteRemainingMilliseconds > 0)
        {
            // Floors the saved multiplier at 1, matching the lower bound ActivateHaste enforces.
            ActivateHaste(checked((int)Math.Min(int.MaxValue, state.HasteRemainingMilliseconds)), Math.Max(1, state.HasteMovementMultiplier));
        }

        if (state.RootRemainingMilliseconds > 0)
            ActivateRoot(checked((int)Math.Min(int.MaxValue, state.RootRemainingMilliseconds)));

        if (state.WaterBreathingRemainingMilliseconds > 0)
        {
            ActivateWaterBreathing(checked((int)Math.Min(int.MaxValue, state.WaterBreathingRemainingMilliseconds)));
        }
    }


    /// <summary>
    /// Throws on clients and on out-of-range input; the exception names durationMilliseconds even
    /// when the side or another argument caused it.
    /// </summary>
    public void ActivateLevitation(int durationMilliseconds, float movementMultiplier, float verticalMotionSpeed)
    {
        if (entity.World.Side != EnumAppSide.Server
            || durationMilliseconds <= 0 || durationMilliseconds > 86_400_000
            || !float.IsFinite(movementMultiplier) || movementMultiplier <= 0f || movementMultiplier > 1f
            || !float.IsFinite(verticalMotionSpeed) || verticalMotionSpeed < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(durationMilliseconds),
                "RunicMagic levitation requires a positive duration, a movement multiplier in (0, 1], and a non-negative vertical speed.");
        }

        long now = entity.World.ElapsedMilliseconds;
        // Replaces any existing expiry instead of extending it: with 10 s left, a new 1 s
        // levitation ends after 1 s.
        levitateExpiresAtMilliseconds = now + durationMilliseconds;
        levitateMovementMultiplier = movementMultiplier;
        levitateVerticalMotionSpeed = verticalMotionSpeed;
        SyncLevitation();
    }

    public void ActivateStun(int durationMilliseconds)
    {
        if (entity.World.Side != EnumAppSide.Server
            || durationMilliseconds <= 0 || durationMilliseconds > RunicHardLimits.MaximumPersistentEffectDurationMilliseconds)
            throw new ArgumentOutOfRangeException(nameof(durationMilliseconds), "RunicMagic stun requires a positive duration.");

        // Keeps the later expiry: at now 1000, an existing expiry of 5000 and a new duration of
        // 2000 give max(5000, 3000) = 5000.
        stunExpiresAtMilliseconds = Math.Max(
            stunExpiresAtMilliseconds,
            entity.World.ElapsedMilliseconds + durationMilliseconds);
        SyncStun();
    }

    public void ActivateColdSlow(int durationMilliseconds, float movementMultiplier)
    {
        if (entity.World.Side != EnumAppSide.Server
            || durationMilliseconds <= 0 || durationMilliseconds > 86_400_000
            || !float.IsFinite(movementMultiplier) || movementMultiplier <= 0f || movementMultiplier > 1f)
        {
            throw new ArgumentOutOfRangeException(nameof(durationMilliseconds),
                "RunicMagic cold slow requires a positive duration and a movement multiplier in (0, 1].");
        }

        long now = entity.World.ElapsedMilliseconds;
        // While a slow is still active, the new duration replaces the old one but the strongest
        // (lowest) multiplier is kept: an active 0.5 hit by 0.8 stays 0.5 with the new expiry.
        bool extendsExistingSlow = coldSlowExpiresAtMilliseconds > now;
        coldSlowExpiresAtMilliseconds = now + durationMilliseconds;
        coldSlowMovementMultiplier = extendsExistingSlow
            ? Math.Min(coldSlowMovementMultiplier, movementMultiplier)
            : movementMultiplier;
        SyncColdSlow();
    }

    /// <summary>
    /// Returns 1 when no slow is active, otherwise the multiplier clamped to [.01, 1]; on clients
    /// the expiry is 0 or long.MaxValue, so this reflects the synced flag.
    /// </summary>
    public float GetColdSlowMovementMultiplier()
    {
        if (entity.World.Side == EnumAppSide.Server)
            CompensateSuspendedTime(0);

        return coldSlowExpiresAtMilliseconds <= entity.World.ElapsedMilliseconds
            ? 1f
            : Math.Clamp(coldSlowMovementMultiplier, .01f, 1f);
    }

    public void ActivateHaste(int durationMilliseconds, float movementMultiplier)
    {
        if (entity.World.Side != EnumAppSide.Server
            || durationMilliseconds <= 0 || durationMilliseconds > 86_400_000
            || !float.IsFinite(movementMultiplier) || movementMultiplier < 1f)
        {
            throw new ArgumentOutOfRangeException(nameof(durationMilliseconds),
                "RunicMagic haste requires a positive duration and a movement multiplier >= 1.");
        }

        long now = entity.World.ElapsedMilliseconds;
        // Mirrors cold slow in the other direction: an active haste keeps the larger multiplier
        // and takes the new expiry.
        bool extendsExistingHaste = hasteExpiresAtMilliseconds > now;
        hasteExpiresAtMilliseconds = now + durationMilliseconds;
        hasteMovementMultiplier = extendsExistingHaste
            ? Math.Max(hasteMovementMultiplier, movementMultiplier)
            : movementMultiplier;
        SyncHaste();
    }

    public float GetHasteMovementMultiplier()
    {
        if (entity.World.Side == EnumAppSide.Server) CompensateSuspendedTime(0);
        // Returns 1 once expired; otherwise the multiplier is never reported below 1.
        return hasteExpiresAtMilliseconds <= entity.World.ElapsedMilliseconds
            ? 1f
            : Math.Max(1f, hasteMovementMultiplier);
    }

    public void ActivateRoot(int durationMilliseconds)
    {
        if (entity.World.Side != EnumAppSide.Server
            || durationMilliseconds <= 0 || durationMilliseconds > RunicHardLimits.MaximumPersistentEffectDurationMilliseconds)
            throw new ArgumentOutOfRangeException(nameof(durationMilliseconds), "RunicMagic root requires a positive duration.");

        // Like stun, root never shortens an existing expiry.
        rootExpiresAtMilliseconds = Math.Max(rootExpiresAtMilliseconds, entity.World.ElapsedMilliseconds + durationMilliseconds);
        SyncRoot();
    }

    public void ActivateWaterBreathing(int durationMilliseconds)
    {
        if (entity.World.Side != EnumAppSide.Server
            || durationMilliseconds <= 0 || durationMilliseconds > RunicHardLimits.MaximumPersistentEffectDurationMilliseconds)
            throw new ArgumentOutOfRangeException(nameof(durationMilliseconds), "RunicMagic water breathing requires a positive duration.");

        // Replaces the expiry outright and tops up oxygen right away, before the next tick refill.
        waterBreathingExpiresAtMilliseconds = entity.World.ElapsedMilliseconds + durationMilliseconds;
        RefillOxygen();
        SyncWaterBreathing();
    }

    /// <summary>
    /// Converts an expiry to remaining time, capped at the persistent limit: at now 1000, an expiry
    /// of 4000 gives 3000, and an expiry at or before now gives 0.
    /// </summary>
    private static long BoundedRemaining(long expiresAtMilliseconds, long nowMilliseconds)
    {
        return expiresAtMilliseconds <= nowMilliseconds
            ? 0
            : Math.Min(expiresAtMilliseconds - nowMilliseconds, RunicHardLimits.MaximumPersistentEffectDurationMilliseconds);
    }

    /// <summary>Removes RunicMagic's detrimental movement controls.</summary>
    public void CleanseRunicDebuffs()
    {
        // Server-only; levitation, haste and water breathing are left untouched.
        if (entity.World.Side != EnumAppSide.Server) return;

        ClearColdSlow();
        ClearStun();
        ClearRoot();
    }

    /// <summary>
    /// Removes entity-affecting beneficial effects.
    /// </summary>
    public void DispelRunicBuffs()
    {
        // Server-only; stun, cold slow and root are left untouched.
        if (entity.World.Side != EnumAppSide.Server) return;

        ClearHaste();
        ClearLevitation();
        ClearWaterBreathing();
    }

    public override void OnGameTick(float deltaTime)
    {
        // Clients rebuild state from watched attributes each tick; the server instead shifts
        // expiries by any suspended time using the real tick delta.
        if (entity.World.Side == EnumAppSide.Client)
            RefreshClientState();
        else
            CompensateSuspendedTime(deltaTime);

        long now = entity.World.ElapsedMilliseconds;
        // Expiry clearing happens only on the server; client expiries are long.MaxValue, so they
        // never lapse locally and wait for the synced zero.
        if (levitateExpiresAtMilliseconds > 0 && now >= levitateExpiresAtMilliseconds && entity.World.Side == EnumAppSide.Server)
            ClearLevitation();
        if (coldSlowExpiresAtMilliseconds > 0 && now >= coldSlowExpiresAtMilliseconds && entity.World.Side == EnumAppSide.Server)
            ClearColdSlow();
        if (hasteExpiresAtMilliseconds > 0 && now >= hasteExpiresAtMilliseconds && entity.World.Side == EnumAppSide.Server)
            ClearHaste();
        if (rootExpiresAtMilliseconds > 0 && now >= rootExpiresAtMilliseconds && entity.World.Side == EnumAppSide.Server)
            ClearRoot();
        // While active, oxygen is refilled every server tick, not just when the effect starts.
        if (waterBreathingExpiresAtMilliseconds > 0)
        {
            if (now >= waterBreathingExpiresAtMilliseconds)
            {
                if (entity.World.Side == EnumAppSide.Server) ClearWaterBreathing();
            }
            else if (entity.World.Side == EnumAppSide.Server)
            {
                RefillOxygen();
            }
        }
        // Root enforcement runs on both sides so local prediction matches; only horizontal motion
        // is zeroed, so a rooted entity can still fall.
        if (rootExpiresAtMilliseconds > now && entity is EntityAgent anchored)
        {
            anchored.Controls.StopAllMovement();
            if (entity.World.Side == EnumAppSide.Server)
            {
                anchored.ServerControls.StopAllMovement();
                // Particles are spawned only by the server and are throttled inside
                // SpawnRootVisual.
                SpawnRootVisual(now);
            }
            entity.Pos.Motion.X = 0;
            entity.Pos.Motion.Z = 0;
        }

        // Stun is enforced after root, so a stunned and rooted entity is stopped by both blocks in
        // the same tick.
        if (stunExpiresAtMilliseconds > 0)
        {
            if (now >= stunExpiresAtMilliseconds)
            {
                if (entity.World.Side == EnumAppSide.Server) ClearStun();
                return;
            }

            // Only agents have controls to stop; other entities with a stun keep their motion
            // here.
            if (entity is EntityAgent stunned)
            {
                stunned.Controls.StopAllMovement();
                if (entity.World.Side == EnumAppSide.Server)
                    stunned.ServerControls.StopAllMovement();
                entity.Pos.Motion.X = 0;
                entity.Pos.Motion.Z = 0;
            }
        }
    }

    /// <summary>
    /// Shifts every active expiry by the suspended milliseconds the service reports and syncs each
    /// change; inactive (zero) expiries stay zero. The checked additions would throw on
    /// long.MaxValue, which is why callers run this only on the server.
    /// </summary>
    private void CompensateSuspendedTime(float deltaTime)
    {
        long suspended = Services.RunicPauseCompensation.DetectSuspendedMilliseconds(
            ref lastServerTickWorldMilliseconds, entity.World.ElapsedMilliseconds, deltaTime);
        if (suspended <= 0) return;

        if (levitateExpiresAtMilliseconds > 0)
        {
            levitateExpiresAtMilliseconds = checked(levitateExpiresAtMilliseconds + suspended);
            SyncLevitation();
        }
        if (stunExpiresAtMilliseconds > 0)
        {
            stunExpiresAtMilliseconds = checked(stunExpiresAtMilliseconds + suspended);
            SyncStun();
        }
        if (coldSlowExpiresAtMilliseconds > 0)
        {
            coldSlowExpiresAtMilliseconds = checked(coldSlowExpiresAtMilliseconds + suspended);
            SyncColdSlow();
        }
        if (hasteExpiresAtMilliseconds > 0)
        {
            hasteExpiresAtMilliseconds = checked(hasteExpiresAtMilliseconds + suspended);
            SyncHaste();
        }
        if (rootExpiresAtMilliseconds > 0)
        {
            rootExpiresAtMilliseconds = checked(rootExpiresAtMilliseconds + suspended);
            SyncRoot();
        }
        if (waterBreathingExpiresAtMilliseconds > 0)
        {
            waterBreathingExpiresAtMilliseconds = checked(waterBreathingExpiresAtMilliseconds + suspended);
            SyncWaterBreathing();
        }
    }

    /// <summary>
    /// Detaches the physics hook so a despawned entity no longer drives this behavior.
    /// </summary>
    public override void OnEntityDespawn(EntityDespawnData despawn)
    {
        entity.AfterPhysicsTick -= AfterPhysicsTick;
        base.OnEntityDespawn(despawn);
    }

    /// <summary>
    /// Runs after physics so its motion changes override what physics produced. Stun zeroes all
    /// three axes and returns, so levitation cannot lift a stunned entity. Root zeroes only X and Z
    /// and falls through, so a rooted levitator can still rise or sink.
    /// </summary>
    private void AfterPhysicsTick()
    {
        if (entity.World.Side == EnumAppSide.Server) CompensateSuspendedTime(0);
        if (entity is not EntityAgent agent) return;
        long now = entity.World.ElapsedMilliseconds;

        if (stunExpiresAtMilliseconds > now)
        {
            agent.Controls.StopAllMovement();
            if (entity.World.Side == EnumAppSide.Server) agent.ServerControls.StopAllMovement();
            entity.Pos.Motion.Set(0, 0, 0);
            return;
        }
        if (rootExpiresAtMilliseconds > now)
        {
            agent.Controls.StopAllMovement();
            if (entity.World.Side == EnumAppSide.Server) agent.ServerControls.StopAllMovement();
            entity.Pos.Motion.X = 0;
            entity.Pos.Motion.Z = 0;
        }
        // Levitation scales horizontal motion and sets vertical motion from input: with speed 0.1,
        // jump gives Y = 0.1, sneak gives -0.1, and neither gives 0 (hover).
        if (levitateExpiresAtMilliseconds <= now) return;

        entity.Pos.Motion.X *= levitateMovementMultiplier;
        entity.Pos.Motion.Z *= levitateMovementMultiplier;
        entity.Pos.Motion.Y = agent.Controls.Jump
            ? levitateVerticalMotionSpeed
            : agent.Controls.Sneak ? -levitateVerticalMotionSpeed : 0;
    }

    private void RefreshClientState()
    {
        // Server clock values are not compared on clients; any positive synced expiry becomes
        // long.MaxValue, so local "expires > now" checks stay true until the server syncs 0.
        levitateExpiresAtMilliseconds = entity.WatchedAttributes.GetDouble(LevitateExpiresAttribute) > 0 ? long.MaxValue : 0;
        levitateMovementMultiplier = entity.WatchedAttributes.GetFloat(LevitateMovementAttribute, 1f);
        levitateVerticalMotionSpeed = entity.WatchedAttributes.GetFloat(LevitateVerticalSpeedAttribute);
        stunExpiresAtMilliseconds = entity.WatchedAttributes.GetDouble(StunExpiresAttribute) > 0 ? long.MaxValue : 0;
        coldSlowExpiresAtMilliseconds = entity.WatchedAttributes.GetDouble(ColdSlowExpiresAttribute) > 0 ? long.MaxValue : 0;
        coldSlowMovementMultiplier = entity.WatchedAttributes.GetFloat(ColdSlowMovementAttribute, 1f);
        hasteExpiresAtMilliseconds = entity.WatchedAttributes.GetDouble(HasteExpiresAttribute) > 0 ? long.MaxValue : 0;
        hasteMovementMultiplier = entity.WatchedAttributes.GetFloat(HasteMovementAttribute, 1f);
        rootExpiresAtMilliseconds = entity.WatchedAttributes.GetDouble(RootExpiresAttribute) > 0 ? long.MaxValue : 0;
        waterBreathingExpiresAtMilliseconds = entity.WatchedAttributes.GetDouble(WaterBreathingExpiresAttribute) > 0 ? long.MaxValue : 0;
    }

    /// <summary>
    /// Resets every effect and the root particle timer, then syncs all attributes so clients drop
    /// every effect together.
    /// </summary>
    private void ClearAll()
    {
        levitateExpiresAtMilliseconds = 0;
        levitateMovementMultiplier = 1f;
        levitateVerticalMotionSpeed = 0;
        stunExpiresAtMilliseconds = 0;
        coldSlowExpiresAtMilliseconds = 0;
        coldSlowMovementMultiplier = 1f;
        hasteExpiresAtMilliseconds = 0;
        hasteMovementMultiplier = 1f;
        rootExpiresAtMilliseconds = 0;
        waterBreathingExpiresAtMilliseconds = 0;
        lastRootVisualMilliseconds = 0;
        SyncLevitation();
        SyncStun();
        SyncColdSlow();
        SyncHaste();
        SyncRoot();
        SyncWaterBreathing();
    }

    private void ClearLevitation()
    {
        levitateExpiresAtMilliseconds = 0;
        levitateMovementMultiplier = 1f;
        levitateVerticalMotionSpeed = 0;
        SyncLevitation();
    }

    private void ClearStun()
    {
        stunExpiresAtMilliseconds = 0;
        SyncStun();
    }

    private void ClearColdSlow()
    {
        coldSlowExpiresAtMilliseconds = 0;
        coldSlowMovementMultiplier = 1f;
        SyncColdSlow();
    }

    private void ClearHaste()
    {
        hasteExpiresAtMilliseconds = 0;
        hasteMovementMultiplier = 1f;
        SyncHaste();
    }

    private void ClearRoot()
    {
        rootExpiresAtMilliseconds = 0;
        lastRootVisualMilliseconds = 0;
        SyncRoot();
    }

    private void ClearWaterBreathing()
    {
        waterBreathingExpiresAtMilliseconds = 0;
        SyncWaterBreathing();
    }

    private void RefillOxygen()
    {
        // Does nothing for entities without a breathing behavior.
        var oxygen = entity.GetBehavior<EntityBehaviorBreathe>();
        if (oxygen is not null) oxygen.Oxygen = oxygen.MaxOxygen;
    }

    private void SpawnRootVisual(long now)
    {
        // Throttles bursts to one per 80 ms; because the timer starts at 0, the first burst
        // happens as soon as elapsed time reaches 80.
        if (now - lastRootVisualMilliseconds < 80) return;
        lastRootVisualMilliseconds = now;
        // Places the emitter at 32% of the selection box height, at least .25: a 1.8-tall box
        // gives .576, and a missing box uses 1, giving .32.
        double baseHeight = Math.Max(.25, (entity.SelectionBox?.YSize ?? 1) * .32);
        Vec3d root = entity.Pos.XYZ.AddCopy(0, baseHeight, 0);
        // Particles spawn in a box ±.28 wide and ±.18 tall around that point, with small random
        // velocities and no terrain collision.
        entity.World.SpawnParticles(new SimpleParticleProperties(8, 12, -9615574,
            root.AddCopy(-.28, -.18, -.28), root.AddCopy(.28, .18, .28), new Vec3f(-.025f, -.010f, -.025f), new Vec3f(.025f, .035f, .025f), .24f,
            0f, .055f, .11f, EnumParticleModel.Quad)
        {
            WithTerrainCollision = false,
            VertexFlags = 255,
            LightEmission = -9615574
        });
    }

    /// <summary>
    /// Each Sync method stores the expiry as a double and marks its path dirty so the change
    /// reaches clients; clients only test whether it is above 0.
    /// </summary>
    private void SyncRoot()
    {
        entity.WatchedAttributes.SetDouble(RootExpiresAttribute, rootExpiresAtMilliseconds);
        entity.WatchedAttributes.MarkPathDirty(RootExpiresAttribute);
    }

    private void SyncWaterBreathing()
    {
        entity.WatchedAttributes.SetDouble(WaterBreathingExpiresAttribute, waterBreathingExpiresAtMilliseconds);
        entity.WatchedAttributes.MarkPathDirty(WaterBreathingExpiresAttribute);
    }

    /// <summary>
    /// Levitation also syncs its multiplier and vertical speed because the client's
    /// AfterPhysicsTick applies them locally.
    /// </summary>
    private void SyncLevitation()
    {
        entity.WatchedAttributes.SetDouble(LevitateExpiresAttribute, levitateExpiresAtMilliseconds);
        entity.WatchedAttributes.SetFloat(LevitateMovementAttribute, levitateMovementMultiplier);
        entity.WatchedAttributes.SetFloat(LevitateVerticalSpeedAttribute, levitateVerticalMotionSpeed);
        entity.WatchedAttributes.MarkPathDirty(LevitateExpiresAttribute);
        entity.WatchedAttributes.MarkPathDirty(LevitateMovementAttribute);
        entity.WatchedAttributes.MarkPathDirty(LevitateVerticalSpeedAttribute);
    }

    private void SyncStun()
    {
        entity.WatchedAttributes.SetDouble(StunExpiresAttribute, stunExpiresAtMilliseconds);
        entity.WatchedAttributes.MarkPathDirty(StunExpiresAttribute);
    }

    /// <summary>
    /// The cold slow multiplier is synced so clients can report it through
    /// GetColdSlowMovementMultiplier.
    /// </summary>
    private void SyncColdSlow()
    {
        entity.WatchedAttributes.SetDouble(ColdSlowExpiresAttribute, coldSlowExpiresAtMilliseconds);
        entity.WatchedAttributes.SetFloat(ColdSlowMovementAttribute, coldSlowMovementMultiplier);
        entity.WatchedAttributes.MarkPathDirty(ColdSlowExpiresAttribute);
        entity.WatchedAttributes.MarkPathDirty(ColdSlowMovementAttribute);
    }

    /// <summary>
    /// The haste multiplier is synced for the same reason as cold slow, for
    /// GetHasteMovementMultiplier on clients.
    /// </summary>
    private void SyncHaste()
    {
        entity.WatchedAttributes.SetDouble(HasteExpiresAttribute, hasteExpiresAtMilliseconds);
        entity.WatchedAttributes.SetFloat(HasteMovementAttribute, hasteMovementMultiplier);
        entity.WatchedAttributes.MarkPathDirty(HasteExpiresAttribute);
        entity.WatchedAttributes.MarkPathDirty(HasteMovementAttribute);
    }
}
