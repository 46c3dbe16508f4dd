/*
 * Server-side spell presentation: CastWorldContext holds the server API, the semantic and color
 * registries and the purge registry, and finds online players by character id. CastVisualService
 * uses it to spawn a configured runic projectile entity and to emit particle effects for cone,
 * area, impact, overwhelming-cast and offensive-target visuals. Every entry point first finds the
 * caster by id and returns false or does nothing when that fails. Colors come from a
 * ProjectileColorResolver evaluated per spell at the world's elapsed milliseconds. Semantic
 * handler strings decide the projectile lifetime bonus, the piercing hit cap, and whether
 * "overwhelming" enlarges particle counts, sizes and lifetimes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using RunicMagic.Casting.Configuration;
using RunicMagic.Casting.Entities;
using RunicMagic.Casting.Presentation;
using RunicMagic.Core;
using RunicMagic.Core.Configuration;
using RunicMagic.Magic.Model;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RunicMagic.Casting.Services;

/// <summary>Carries the dependencies shared by fixed runtime gameplay/presentation collaborators; it contains no configuration branching.</summary>
internal sealed class CastWorldContext
{
    /// <summary>
    /// The purge registry is read once here from RunicMagicApiSystem and then held for the
    /// context's lifetime.
    /// </summary>
    public CastWorldContext(
        ICoreServerAPI api,
        CastSemanticRegistry castSemantics,
        Color.RunicColorTargetRegistry colorTargets)
    {
        Api = api;
        CastSemantics = castSemantics;
        ColorTargets = colorTargets;
        PurgeEffects = api.ModLoader.GetModSystem<Api.RunicMagicApiSystem>(true).RuntimePurgeEffects;
    }

    public ICoreServerAPI Api { get; }
    public CastSemanticRegistry CastSemantics { get; }
    public Color.RunicColorTargetRegistry ColorTargets { get; }
    public Api.RunicPurgeRegistry PurgeEffects { get; }

    /// <summary>
    /// False when no player has this uid or the player is not a server player; the NotNullWhen
    /// attribute lets callers use the player without a null check after a true result.
    /// </summary>
    public bool TryGetPlayer(string characterId, [NotNullWhen(true)] out IServerPlayer player)
    {
        player = Api.World.PlayerByUid(characterId) as IServerPlayer;
        return player != null;
    }
}

/// <summary>Renders selected descriptor/subject presentation and spawns projectiles from server positions without selecting targets.</summary>
internal sealed class CastVisualService
{
    private readonly CastWorldContext context;
    private readonly CastTargetingService targeting;
    /// <summary>
    /// Built over the same semantic registry as the context, so color resolution and handler
    /// lookups agree.
    /// </summary>
    private readonly ProjectileColorResolver projectileColors;
    private ICoreServerAPI api => context.Api;
    private CastSemanticRegistry castSemantics => context.CastSemantics;

    public CastVisualService(CastWorldContext context, CastTargetingService targeting)
    {
        this.context = context;
        this.targeting = targeting;
        projectileColors = new ProjectileColorResolver(context.CastSemantics);
    }

    /// <summary>
    /// Returns false when the caster is missing or dead, or when the projectile type is not
    /// registered or does not create an EntityRunicProjectile; otherwise it spawns the projectile
    /// and returns true.
    /// </summary>
    public bool SpawnProjectile(
        string characterId,
        string tokenText,
        Spell spell,
        CastSemanticDefinition subjectDefinition)
    {
        if (!context.TryGetPlayer(characterId, out var player) || !player.Entity.Alive)
            return false;
        if (api.World.GetEntityType(RunicProjectileSystem.ProjectileEntityCode) is not { } entityType ||
            api.World.ClassRegistry.CreateEntity(entityType) as EntityRunicProjectile is not { } projectile)
            return false;

        var speed = CastSemanticParameters.GetPositive(subjectDefinition, "speed");
        var lifetime = CastSemanticParameters.GetPositive(subjectDefinition, "baseLifetimeMilliseconds");
        var maximumLifetime = CastSemanticParameters.GetPositive(subjectDefinition, "maximumLifetimeMilliseconds");
        // Each projectile_range descriptor across all effects adds its modifier, and repeated
        // descriptors add repeatedly; a base of 1000 with two +500 descriptors yields 2000.
        foreach (var descriptorId in spell.Effects.SelectMany(effect => effect.DescriptorIds))
        {
            var descriptor = castSemantics.GetRequired(descriptorId);
            if (descriptor.Handler == "descriptor.projectile_range")
                lifetime += CastSemanticParameters.GetPositive(descriptor, "lifetimeModifierMilliseconds");
        }
        // Lifetime is clamped to at least 1 and at most the smaller of the subject maximum and the
        // hard limit; 2000 against a subject maximum of 1500 gives 1500 when the hard limit is not
        // lower.
        var clampedLifetime = (int)Math.Clamp(lifetime, 1, Math.Min(maximumLifetime, RunicHardLimits.MaximumProjectileLifetimeMilliseconds));
        var colorProfile = projectileColors.Resolve(spell);
        // Piercing subjects read their hit count, which throws OverflowException if it exceeds int
        // range and is then capped at 128; every other subject hits one entity.
        var maximumEntityHits = subjectDefinition.Handler == "subject.piercing_projectile"
            ? Math.Min(checked((int)CastSemanticParameters.GetPositive(subjectDefinition, "maximumEntityHits")), 128)
            : 1;
        projectile.Configure(
            characterId,
            tokenText,
            clampedLifetime,
            colorProfile,
            maximumEntityHits,
            "",
            SpellUsesWorldItemTargets(spell),
            SpellIsOverwhelming(spell));
        // The inherited projectile fields are set to zero damage, no drop on impact and not
        // collectible.
        projectile.FiredBy = player.Entity;
        projectile.Damage = 0f;
        projectile.DamageTier = 0;
        projectile.DamageType = EnumDamageType.Injury;
        projectile.IgnoreInvFrames = false;
        projectile.DropOnImpactChance = 0f;
        projectile.DamageStackOnImpact = false;
        projectile.Collectible = false;
        (var position, var direction) = EntityProjectileBase.GetProjectileDirection(player.Entity, 0, 0, 0, 0, 0);
        projectile.Pos.SetPosWithDimension(position);
        // Each component of the returned direction is scaled by speed; direction (0, 0, 1) at
        // speed 1.5 gives motion (0, 0, 1.5).
        var motion = new Vec3d(direction.X * speed, direction.Y * speed, direction.Z * speed);
        projectile.Pos.Motion.Set(motion);
        projectile.SetFlightMotion(motion);
        projectile.World = player.Entity.World;
        projectile.PreInitialize();
        projectile.Collectible = false;
        player.Entity.World.SpawnPriorityEntity(projectile);
        // Launch sound plays at the projectile, not pitch-randomized, with range 20 and volume
        // 0.55.
        player.Entity.World.PlaySoundAt(
            EntityRunicProjectile.LaunchSound,
            projectile,
            null,
            false,
            20,
            0.55f);
        return true;
    }

    /// <summary>
    /// Emits a single glowing burst around the caster's body; no effect when the caster is missing
    /// or dead.
    /// </summary>
    public void SpawnOverwhelmingCastVisual(string characterId, Spell spell)
    {
        if (!context.TryGetPlayer(characterId, out var player) || !player.Entity.Alive)
            return;

        var profile = projectileColors.Resolve(spell);
        var rgba = profile.ResolveRgba(api.World.ElapsedMilliseconds);
        var eyes = player.Entity.Pos.XYZ;
        // Height above the entity position is 0.45 of the selection box height with a floor of
        // 0.6, or 0.8 without a box; a 1.85-tall box gives about 0.83.
        var center = eyes.AddCopy(0, Math.Max(0.6, player.Entity.SelectionBox?.YSize * 0.45 ?? 0.8), 0);
        api.World.SpawnParticles(new SimpleParticleProperties(32, 46, rgba,
            center.AddCopy(-0.22, -0.34, -0.22), center.AddCopy(0.22, 0.34, 0.22),
            new Vec3f(-0.75f, -0.2f, -0.75f), new Vec3f(0.75f, 0.85f, 0.75f),
            0.75f, 0, 0.11f, 0.32f, EnumParticleModel.Quad)
            {
                WithTerrainCollision = false,
                VertexFlags = 255,
                LightEmission = rgba
            });
    }

    /// <summary>
    /// Displays the deterministic server-selected descriptor/subject contract as a capped, forward voxel ray.
    /// The visual never trusts client camera state; it uses the invoking player's server view.
    /// </summary>
    public bool SpawnConeVisual(string characterId, Spell spell, CastSemanticDefinition subjectDefinition)
    {
        // Also rejects any subject whose handler is not subject.cone, so the caller must pass the
        // cone subject.
        if (!context.TryGetPlayer(characterId, out var player) ||
            !player.Entity.Alive || subjectDefinition.Handler != "subject.cone")
            return false;

        var range = CastSemanticParameters.GetPositive(subjectDefinition, "range");
        // Degrees become radians; 30 gives π/6.
        var halfAngleRadians = CastSemanticParameters.GetPositive(subjectDefinition, "halfAngleDegrees") * Math.PI / 180.0;
        var viewVector = player.Entity.Pos.GetViewVector();
        var forward = new Vec3d(viewVector.X, viewVector.Y, viewVector.Z);
        var forwardLength = Math.Sqrt(forward.X * forward.X + forward.Y * forward.Y + forward.Z * forward.Z);
        // A zero, tiny or non-finite view vector cannot be normalized, so nothing is drawn.
        if (!double.IsFinite(forwardLength) || forwardLength <= 1.0E-6)
            return false;
        forward.X /= forwardLength;
        forward.Y /= forwardLength;
        forward.Z /= forwardLength;

        // Cross-product with world up rather than a quaternion's arbitrary body-local basis:
        // horizontal/vertical offsets are always expressed in absolute world axes.
        var right = new Vec3d(forward.Z, 0, -forward.X);
        // Looking straight up or down makes the horizontal perpendicular vanish, so +X is used as
        // the fallback; forward (0, 0, 1) gives right (1, 0, 0).
        var horizontalLength = Math.Sqrt(right.X * right.X + right.Z * right.Z);
        if (horizontalLength <= 1.0E-6)
            right.Set(1, 0, 0);
        else
        {
            right.X /= horizontalLength;
            right.Z /= horizontalLength;
        }

        // Rays start at 0.82 of the entity's local eye height above its position.
        var origin = player.Entity.Pos.XYZ.AddCopy(0, player.Entity.LocalEyePos.Y * 0.82, 0);
        var rgba = projectileColors.Resolve(spell).ResolveRgba(api.World.ElapsedMilliseconds);
        // A small sample set keeps each visual cost independent of the semantic polygon or range.
        const int rayCount = 9;
        const int segmentCount = 7;
        for (var ray = 0; ray < rayCount; ray++)
        {
            // Offset spreads the 9 rays evenly over -1..1 (ray 0 → -1, ray 4 → 0, ray 8 → 1), so
            // the outer rays bend sideways by the tangent of the full half-angle.
            var offset = ray / (double)(rayCount - 1) * 2 - 1;
            var tangent = Math.Tan(halfAngleRadians * offset);
            var direction = new Vec3d(
                forward.X + right.X * tangent,
                forward.Y,
                forward.Z + right.Z * tangent);
            // Right is perpendicular to forward and forward is unit length, so this length is at
            // least about 1 and the division is safe from zero.
            var directionLength = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y + direction.Z * direction.Z);
            direction.X /= directionLength;
            direction.Y /= directionLength;
            direction.Z /= directionLength;
            for (var segment = 1; segment <= segmentCount; segment++)
            {
                // Segments sample evenly to the full range; range 7 places points at distances 1
                // through 7.
                var distance = range * segment / segmentCount;
                var point = origin.AddCopy(direction.X * distance, direction.Y * distance, direction.Z * distance);
                // The loaded-block check keeps the cone's own forward visuals behind
                // unambiguous forward cover, so the presentation does not visually
                // contradict its pierce-stop contract.
                if (!HasClearBlockRay(origin, point))
                    break;
                // One small particle per sampled point, drifting along the ray direction.
                api.World.SpawnParticles(new SimpleParticleProperties(1, 1, rgba,
                    point.AddCopy(-0.035, -0.035, -0.035), point.AddCopy(0.035, 0.035, 0.035),
                    new Vec3f((float)(direction.X * 0.1), (float)(direction.Y * 0.1), (float)(direction.Z * 0.1)),
                    new Vec3f((float)(direction.X * 0.18), (float)(direction.Y * 0.18), (float)(direction.Z * 0.18)),
                    0.5f, 0, 0.075f, 0.19f, EnumParticleModel.Quad)
                {
                    WithTerrainCollision = false,
                    VertexFlags = 255,
                    LightEmission = rgba
                });
            }
        }

        // Keep a compact release burst at the caster's eyes so the forward contract has a
        // readable origin without adding more polygon or player-count-dependent volume.
        api.World.SpawnParticles(new SimpleParticleProperties(7, 10, rgba,
            origin.AddCopy(-0.08, -0.08, -0.08), origin.AddCopy(0.08, 0.08, 0.08),
            new Vec3f((float)(forward.X * 0.1 - 0.1), -0.03f, (float)(forward.Z * 0.1 - 0.1)),
            new Vec3f((float)(forward.X * 0.34 + 0.1), 0.18f, (float)(forward.Z * 0.34 + 0.1)),
            0.4f, 0, 0.085f, 0.2f, EnumParticleModel.Quad)
        {
            WithTerrainCollision = false,
            VertexFlags = 255,
            LightEmission = rgba
        });
        return true;
    }

    /// <summary>
    /// Returns false unless the caster is alive and the subject handler is subject.area_self.
    /// </summary>
    public bool SpawnAreaSelfVisual(string characterId, Spell spell, CastSemanticDefinition subjectDefinition)
    {
        if (!context.TryGetPlayer(characterId, out var player) ||
            !player.Entity.Alive || subjectDefinition.Handler != "subject.area_self")
            return false;

        // Radius comes from the targeting service so the visual matches the area used for target
        // selection.
        var radius = targeting.ResolveAreaRadius(spell, subjectDefinition);
        var rgba = projectileColors.Resolve(spell).ResolveRgba(api.World.ElapsedMilliseconds);
        var origin = player.Entity.Pos.XYZ.AddCopy(0, 0.15, 0);
        var overwhelming = SpellIsOverwhelming(spell);
        SpawnAreaWave(origin, radius, rgba, overwhelming);

        // Three fixed rings and a fixed upward burst provide volume without scaling with connected players.
        var particlesPerRing = overwhelming ? 44 : 32;
        for (var ring = 0; ring < 3; ring++)
        {
            // Rings sit at 0.38, 0.7 and 1.0 of the radius and rise 0.06, 0.18 and 0.30; radius 5
            // gives rings of 1.9, 3.5 and 5.
            var ringRadius = radius * (ring == 0 ? 0.38 : ring == 1 ? 0.7 : 1.0);
            var height = 0.06 + ring * 0.12;
            for (var index = 0; index < particlesPerRing; index++)
            {
                // Particles are evenly spaced around each ring, 32 per ring or 44 when
                // overwhelming.
                var angle = Math.PI * 2 * index / particlesPerRing;
                var point = origin.AddCopy(Math.Cos(angle) * ringRadius, height, Math.Sin(angle) * ringRadius);
                api.World.SpawnParticles(new SimpleParticleProperties(1, 1, rgba,
                    point.AddCopy(-0.025, -0.015, -0.025), point.AddCopy(0.025, 0.015, 0.025),
                    new Vec3f(-0.015f, 0.025f, -0.015f), new Vec3f(0.015f, 0.07f, 0.015f),
                    overwhelming ? 0.82f : 0.62f, 0, overwhelming ? 0.10f : 0.075f,
                    overwhelming ? 0.25f : 0.18f, EnumParticleModel.Quad)
                {
                    WithTerrainCollision = false,
                    VertexFlags = 255,
                    LightEmission = rgba
                });
            }
        }

        // Central upward burst, larger and longer-lived when overwhelming.
        api.World.SpawnParticles(new SimpleParticleProperties(
            overwhelming ? 24 : 14,
            overwhelming ? 34 : 20,
            rgba,
            origin.AddCopy(-0.16, 0.02, -0.16),
            origin.AddCopy(0.16, 0.28, 0.16),
            new Vec3f(-0.55f, 0.06f, -0.55f),
            new Vec3f(0.55f, 0.48f, 0.55f),
            overwhelming ? 0.9f : 0.62f,
            0,
            overwhelming ? 0.11f : 0.085f,
            overwhelming ? 0.30f : 0.22f,
            EnumParticleModel.Quad)
        {
            WithTerrainCollision = false,
            VertexFlags = 255,
            LightEmission = rgba
        });

        return true;
    }

    /// <summary>Displays the already server-selected area contract without re-running target selection or block checks per particle.</summary>
    public void SpawnAreaImpactVisual(
        string characterId, Spell spell,
        double centerX, double centerY, double centerZ, int dimension, double radius)
    {
        // Unlike the self-centered visuals this does not require the caster to be alive; a
        // non-positive radius draws nothing.
        if (!context.TryGetPlayer(characterId, out var player) || radius <= 0) return;
        var rgba = projectileColors.Resolve(spell).ResolveRgba(api.World.ElapsedMilliseconds);
        var center = new Vec3d(centerX, centerY + 0.08, centerZ);
        var overwhelming = SpellIsOverwhelming(spell);
        SpawnAreaWave(center, radius, rgba, overwhelming);
        var particleCount = overwhelming ? 46 : 34;
        for (var ring = 0; ring < 2; ring++)
        {
            // An inner ring at 0.55 of the radius and an outer one at the full radius, the outer
            // raised 0.12, both moving outward from the center.
            var ringRadius = radius * (ring == 0 ? 0.55 : 1);
            for (var index = 0; index < particleCount; index++)
            {
                var angle = Math.PI * 2 * index / particleCount;
                var direction = new Vec3d(Math.Cos(angle), 0, Math.Sin(angle));
                var point = center.AddCopy(direction.X * ringRadius, ring * 0.12, direction.Z * ringRadius);
                api.World.SpawnParticles(new SimpleParticleProperties(1, 1, rgba,
                    point.AddCopy(-0.035, -0.025, -0.035), point.AddCopy(0.035, 0.025, 0.035),
                    new Vec3f((float)(direction.X * 0.18), 0.05f, (float)(direction.Z * 0.18)),
                    new Vec3f((float)(direction.X * 0.42), 0.24f, (float)(direction.Z * 0.42)),
                    overwhelming ? 0.88f : 0.66f, 0, overwhelming ? 0.11f : 0.08f,
                    overwhelming ? 0.29f : 0.21f, EnumParticleModel.Quad)
                {
                    WithTerrainCollision = false,
                    VertexFlags = 255,
                    LightEmission = rgba
                });
            }
        }

        // Central burst over the impact point, sized up when overwhelming.
        api.World.SpawnParticles(new SimpleParticleProperties(overwhelming ? 32 : 18, overwhelming ? 46 : 26, rgba,
            center.AddCopy(-0.18, -0.12, -0.18), center.AddCopy(0.18, 0.2, 0.18),
            new Vec3f(-0.85f, 0.02f, -0.85f), new Vec3f(0.85f, 0.72f, 0.85f),
            overwhelming ? 0.95f : 0.68f, 0, overwhelming ? 0.13f : 0.095f,
            overwhelming ? 0.38f : 0.28f, EnumParticleModel.Quad)
        {
            WithTerrainCollision = false,
            VertexFlags = 255,
            LightEmission = rgba
        });
    }

    /// <summary>
    /// Spawns particles on a small circle near the center with outward radial velocity, so the ring
    /// expands toward the radius over the particle lifetime.
    /// </summary>
    private void SpawnAreaWave(
        Vec3d center, double radius, int rgba, bool overwhelming)
    {
        if (!double.IsFinite(radius) || radius <= 0) return;
        var lifetime = overwhelming ? 0.95f : 0.7f;
        var segmentCount = overwhelming ? 56 : 40;
        var waveCount = overwhelming ? 3 : 1;
        // Inset is 10% of the radius held between 0.18 and 0.45; radius 1 gives 0.18, radius 3
        // gives 0.3, radius 5 gives 0.45.
        var inset = Math.Min(0.45, Math.Max(0.18, radius * 0.1));
        // Speed is the distance from inset to radius over lifetime; radius 5 without overwhelming
        // gives (5 − 0.45) / 0.7 = 6.5.
        var travelSpeed = (float)(Math.Max(0.05, radius - inset) / lifetime);

        for (var wave = 0; wave < waveCount; wave++)
        {
            // Overwhelming spawns three waves with offsets -0.075, 0 and +0.075 applied to the
            // starting circle.
            var verticalOffset = overwhelming ? (wave - (waveCount - 1) / 2.0) * 0.075 : 0;
            // Each wave is rotated by half the segment spacing relative to the previous, so waves
            // interleave instead of stacking.
            var phase = wave * Math.PI / segmentCount;
            for (var index = 0; index < segmentCount; index++)
            {
                var angle = Math.PI * 2 * index / segmentCount + phase;
                var cos = Math.Cos(angle);
                var sin = Math.Sin(angle);
                // Floor keeps the starting circle from collapsing to the center when an offset
                // shrinks it.
                var sourceRadius = Math.Max(0.08, inset + verticalOffset);
                var point = center.AddCopy(cos * sourceRadius, 0.035 + wave * 0.025, sin * sourceRadius);
                var motionScale = travelSpeed * (overwhelming ? 0.9f : 0.94f);
                var thicknessScale = travelSpeed * (overwhelming ? 0.18f : 0.10f);
                api.World.SpawnParticles(new SimpleParticleProperties(
                    overwhelming ? 2 : 1, overwhelming ? 3 : 1, rgba,
                    point.AddCopy(-0.025, -0.018, -0.025), point.AddCopy(0.025, 0.018, 0.025),
                    new Vec3f((float)(cos * motionScale), overwhelming ? 0.035f : 0.025f, (float)(sin * motionScale)),
                    new Vec3f((float)(cos * thicknessScale), overwhelming ? 0.075f : 0.045f, (float)(sin * thicknessScale)),
                    lifetime, 0, overwhelming ? 0.12f : 0.085f, overwhelming ? 0.34f : 0.22f,
                    EnumParticleModel.Quad)
                {
                    WithTerrainCollision = false,
                    VertexFlags = 255,
                    LightEmission = rgba
                });
            }
        }
    }

    /// <summary>
    /// Requires only that the caster exists and the target entity is loaded; nothing is drawn
    /// otherwise.
    /// </summary>
    public void SpawnOffensiveTargetVisual(string characterId, long targetEntityId, Spell spell)
    {
        if (!context.TryGetPlayer(characterId, out _) ||
            api.World.GetEntityById(targetEntityId) is not { } target)
            return;
        var rgba = projectileColors.Resolve(spell).ResolveRgba(api.World.ElapsedMilliseconds);
        // Burst sits at 0.55 of the target's box height with a floor of 0.55, or 0.8 without a
        // box.
        var center = target.Pos.XYZ.AddCopy(0, Math.Max(0.55, target.SelectionBox?.YSize * 0.55 ?? 0.8), 0);
        api.World.SpawnParticles(new SimpleParticleProperties(6, 9, rgba,
            center.AddCopy(-0.1, -0.1, -0.1), center.AddCopy(0.1, 0.1, 0.1),
            new Vec3f(-0.3f, -0.1f, -0.3f), new Vec3f(0.3f, 0.34f, 0.3f),
            0.44f, 0, 0.07f, 0.18f, EnumParticleModel.Quad)
        {
            WithTerrainCollision = false,
            VertexFlags = 255,
            LightEmission = rgba
        });
    }

    /// <summary>
    /// The count check makes a spell with no effects false, since All alone would be true on an
    /// empty list.
    /// </summary>
    private bool SpellUsesWorldItemTargets(Spell spell) =>
        spell.Effects.Count > 0 &&
        spell.Effects.All(effect =>
            CastHandlerIds.IsWorldItemAction(castSemantics.GetRequired(effect.ActionId).Handler));

    /// <summary>
    /// True if any descriptor on any effect has the overwhelming strength handler.
    /// </summary>
    private bool SpellIsOverwhelming(Spell spell) =>
        spell.Effects.SelectMany(effect => effect.DescriptorIds)
            .Any(id => castSemantics.GetRequired(id).Handler == "descriptor.strength.overwhelming");

    /// <summary>
    /// The entity filter always returns false, so only blocks can stop the ray; true when no block
    /// lies between the two points.
    /// </summary>
    private bool HasClearBlockRay(Vec3d origin, Vec3d target)
    {
        BlockSelection blockSelection = null;
        EntitySelection entitySelection = null;
        api.World.RayTraceForSelection(origin, target, ref blockSelection, ref entitySelection,
            null, _ => false);
        return blockSelection == null;
    }
}
