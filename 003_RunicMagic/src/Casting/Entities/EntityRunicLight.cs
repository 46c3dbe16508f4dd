/*
 * Provides a light-emitting entity that circles above a target entity until an expiry time, then
 * removes itself. Configure sets the target, expiry and light colour. The server moves the carrier
 * each tick and extends the expiry by any time it spent suspended. When the target is gone or the
 * time is up, it clears the target's matching expiry and the carrier link before despawning.
 * Clients only pick up the synced HSV so the emitted light follows what the server set.
 */
using System;
using RunicMagic.Casting.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace RunicMagic.Casting.Entities;

/// <summary>
/// Light carrier that hovers above the enchanted entity. It is
/// server-authored, non-persistent and expires with the original duration.
/// </summary>
public sealed class EntityRunicLight : Entity
{
    private const int VisualIntervalMilliseconds = 90;
    private long lastVisualMilliseconds;
    private long lastServerTickWorldMilliseconds;
    private double orbitPhase;

    public override bool ApplyGravity => false;
    public override bool IsInteractable => false;
    /// <summary>
    /// The carrier is not saved with the chunk; anything that should last past a reload has to
    /// recreate it.
    /// </summary>
    public override bool StoreWithChunk => false;
    public long TargetEntityId => WatchedAttributes.GetLong(TargetEntityIdAttribute, 0L);

    private const string TargetEntityIdAttribute = "runicmagic:lightTargetEntityId";
    private const string ExpiresAtAttribute = "runicmagic:lightExpiresAtMs";
    private const string LightHsvAttribute = "runicmagic:lightHsv";

    public void Configure(long targetEntityId, long expiresAtMilliseconds, byte hue, byte saturation, byte brightness)
    {
        WatchedAttributes.SetLong(TargetEntityIdAttribute, targetEntityId);
        // The expiry goes into plain Attributes, so only the server knows it; the target id and
        // HSV go into watched attributes that clients receive.
        Attributes.SetLong(ExpiresAtAttribute, expiresAtMilliseconds);
        WatchedAttributes.SetBytes(LightHsvAttribute, [hue, saturation, brightness]);
        LightHsv = [hue, saturation, brightness];
    }

    public override void Initialize(EntityProperties properties, ICoreAPI api, long inChunkIndex3d)
    {
        base.Initialize(properties, api, inChunkIndex3d);
        // Falls back to a fixed HSV when the attribute is missing, which can happen on a client
        // before Configure's values arrive.
        LightHsv = WatchedAttributes.GetBytes(LightHsvAttribute, null) ?? [42, 2, 14];
    }

    public override void OnGameTick(float dt)
    {
        base.OnGameTick(dt);
        LightHsv = WatchedAttributes.GetBytes(LightHsvAttribute, null) ?? LightHsv;
        // Everything below runs only on the server, including the decision to despawn.
        if (Api.Side == EnumAppSide.Client) return;

        long suspended = RunicPauseCompensation.DetectSuspendedMilliseconds(
            ref lastServerTickWorldMilliseconds, World.ElapsedMilliseconds, dt);
        long targetId = TargetEntityId;
        long expiresAt = Attributes.GetLong(ExpiresAtAttribute, 0L);
        if (suspended > 0L && expiresAt > 0L)
        {
            expiresAt = checked(expiresAt + suspended);
            Attributes.SetLong(ExpiresAtAttribute, expiresAt);
            Entity? extendedTarget = World.GetEntityById(targetId);
            if (extendedTarget is not null)
            {
                // Copies the extended expiry onto the target under the same key, so its copy stays
                // in step with this carrier.
                extendedTarget.WatchedAttributes.SetDouble(ExpiresAtAttribute, expiresAt);
                extendedTarget.WatchedAttributes.MarkPathDirty(ExpiresAtAttribute);
            }
        }
        if (targetId != 0 && expiresAt > World.ElapsedMilliseconds
            && World.GetEntityById(targetId) is { Alive: true } target)
        {
            // The phase moves forward 0.95 radians per second and wraps at 2π, so one lap takes
            // about 6.6 s; negative dt is treated as 0.
            orbitPhase = (orbitPhase + Math.Max(0f, dt) * 0.95) % (Math.PI * 2d);
            const double orbitRadius = 0.42;
            // A selection box 1.8 tall gives max(1.25, 1.584) = 1.584; with no box it uses 1.55.
            // The 0.18 lift and a ±0.08 bob at 1.7× the orbit rate are added below.
            double verticalOffset = Math.Max(1.25, (target.SelectionBox?.YSize * 0.88) ?? 1.55);
            Pos.SetPos(
                target.Pos.X + Math.Cos(orbitPhase) * orbitRadius,
                target.Pos.Y + verticalOffset + 0.18 + Math.Sin(orbitPhase * 1.7) * 0.08,
                target.Pos.Z + Math.Sin(orbitPhase) * orbitRadius);
            // Copies the target's dimension so the light follows it there.
            Pos.Dimension = target.Pos.Dimension;
            SpawnOrbitingOrb();
            return;
        }
        // Also reached when the target is dead or missing, or the id is 0. The target's expiry is
        // cleared only if it is not later than this carrier's, so a newer light with a later
        // expiry is not wiped.
        if (targetId != 0
            && World.GetEntityById(targetId) is { } expiredTarget
            && expiredTarget.WatchedAttributes.GetDouble(ExpiresAtAttribute, 0d) <= expiresAt)
        {
            expiredTarget.WatchedAttributes.SetDouble(ExpiresAtAttribute, 0d);
            expiredTarget.WatchedAttributes.MarkPathDirty(ExpiresAtAttribute);
            // The persistence link is cleared only when it points to this carrier, leaving a link
            // to any other carrier alone.
            if (expiredTarget.Attributes.GetLong("runicmagic:persistLightCarrierEntityId", 0L) == EntityId)
            {
                expiredTarget.Attributes.SetLong("runicmagic:persistLightCarrierEntityId", 0L);
                expiredTarget.Attributes.SetInt("runicmagic:persistLightBrightness", 0);
            }
        }
        Die(EnumDespawnReason.Expire);
    }

    private void SpawnOrbitingOrb()
    {
        long now = World.ElapsedMilliseconds;
        // Throttles orb particles to once every 90 ms.
        if (now - lastVisualMilliseconds < VisualIntervalMilliseconds) return;
        lastVisualMilliseconds = now;

        Vec3d orb = Pos.XYZ;
        // Draws a small bright core particle at the carrier's position.
        World.SpawnParticles(new SimpleParticleProperties(1f, 1f,
            ColorUtil.ToRgba(235, 248, 250, 255),
            orb.AddCopy(-0.012, -0.012, -0.012), orb.AddCopy(0.012, 0.012, 0.012),
            new Vec3f(-0.002f, -0.002f, -0.002f), new Vec3f(0.002f, 0.002f, 0.002f),
            0.20f, 0f, 0.11f, 0.16f, EnumParticleModel.Quad)
        { WithTerrainCollision = false, VertexFlags = 0xFF, LightEmission = ColorUtil.ToRgba(235, 248, 250, 255) });
        // Draws 2 to 3 larger, fainter quads around the core as a halo.
        World.SpawnParticles(new SimpleParticleProperties(2, 3,
            ColorUtil.ToRgba(125, 224, 232, 255), orb.AddCopy(-0.055, -0.055, -0.055), orb.AddCopy(0.055, 0.055, 0.055),
            new Vec3f(-0.015f, -0.010f, -0.015f), new Vec3f(0.015f, 0.018f, 0.015f),
            0.24f, 0f, 0.035f, 0.075f, EnumParticleModel.Quad)
        { WithTerrainCollision = false, VertexFlags = 0xFF, LightEmission = ColorUtil.ToRgba(125, 224, 232, 255) });
    }
}
