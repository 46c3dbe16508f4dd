/*
 * A straight-flying spell projectile that stores its caster id, spell text and flight settings in
 * entity attributes and hands impact handling to the casting runtime on the server. Configure and
 * SetFlightMotion are called before the entity spawns, and Initialize later looks up the firing
 * player from the stored caster id. Server ticks throttle trail particles, sweep the flight
 * segment for dropped items when told to, and expire the entity on timeout or when it sticks.
 * Client ticks only retint the core. A resolved direct hit with piercing budget left spawns a new
 * continuation projectile just past the target, carrying the growing list of entities already hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RunicMagic.Casting.Services;
using RunicMagic.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using RunicMagic.Casting.Presentation;

namespace RunicMagic.Casting.Entities
{
    public sealed class EntityRunicProjectile : EntityProjectile
    {
        /// <summary>
        /// Only the three color keys below go into WatchedAttributes, which the game syncs to
        /// clients, because ApplyCorePresentationColor runs on the client; every other key is read
        /// on server paths such as impact and piercing.
        /// </summary>
        private const string CasterIdAttribute = "runicmagic:casterId";
        private const string SpellTextAttribute = "runicmagic:spellText";
        private const string LifetimeAttribute = "runicmagic:lifetimeMilliseconds";
        private const string ColorAttribute = "runicmagic:projectileColor";
        private const string ColorModeAttribute = "runicmagic:projectileColorMode";
        private const string ColorFramesAttribute = "runicmagic:projectileColorFrames";
        /// <summary>
        /// This count includes the hit being resolved, so a value of 1 means no continuation is
        /// spawned; Configure clamps it to 1..128.
        /// </summary>
        private const string RemainingHitsAttribute = "runicmagic:piercingRemainingHits";
        /// <summary>
        /// Semicolon-separated ids already hit earlier in the same piercing chain; CanDealDamage
        /// and the dropped-item sweep both skip them.
        /// </summary>
        private const string HitEntityIdsAttribute = "runicmagic:piercingHitEntityIds";
        /// <summary>
        /// These keys hold the launch velocity for reuse by the continuation;
        /// SpawnPiercingContinuation falls back to the current Pos.Motion when a key is absent.
        /// </summary>
        private const string FlightMotionXAttribute = "runicmagic:flightMotionX";
        private const string FlightMotionYAttribute = "runicmagic:flightMotionY";
        private const string FlightMotionZAttribute = "runicmagic:flightMotionZ";
        private const string TargetDroppedItemsAttribute = "runicmagic:targetDroppedItems";
        private const string OverwhelmingAttribute = "runicmagic:overwhelming";
        private const int TrailIntervalMilliseconds = 40;
        private const int OverwhelmingTrailIntervalMilliseconds = 20;
        private static readonly AssetLocation ImpactSound = new AssetLocation("runicmagic", "sounds/effect/runic-projectile-impact");
        public static readonly AssetLocation LaunchSound = new AssetLocation("runicmagic", "sounds/effect/runic-projectile-launch");
        /// <summary>
        /// Starts at 0, so the first trail burst fires on the first server tick once world time is
        /// at least one interval.
        /// </summary>
        private long lastTrailMilliseconds;
        private SimpleParticleProperties trailParticles;
        /// <summary>
        /// Per-entity latch that lets one projectile resolve at most one impact, even if
        /// DealDamage, OnCollided and the item sweep all fire; a continuation is a new entity with
        /// its own fresh latch.
        /// </summary>
        private bool impactResolved;

        /// <summary>
        /// Without gravity the motion vector stays constant, so the stored flight motion still
        /// matches the path when a continuation reuses it.
        /// </summary>
        public override bool ApplyGravity
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Must run before spawning because Initialize and every tick read these keys. Lifetime is
        /// clamped to 1..RunicHardLimits max, so 0 becomes 1 ms. Hits below 1 become a single-hit
        /// projectile. An empty hitEntityIds string excludes nothing.
        /// </summary>
        public void Configure(
            string casterId,
            string spellText,
            int lifetimeMilliseconds,
            ProjectileColorProfile color,
            int maximumEntityHits = 1,
            string hitEntityIds = "",
            bool targetDroppedItems = false,
            bool overwhelming = false)
        {
            Attributes.SetString(CasterIdAttribute, casterId);
            Attributes.SetString(SpellTextAttribute, spellText);
            Attributes.SetInt(LifetimeAttribute, Math.Clamp(lifetimeMilliseconds, 1, RunicHardLimits.MaximumProjectileLifetimeMilliseconds));
            WatchedAttributes.SetInt(ColorAttribute, color.Rgb);
            WatchedAttributes.SetInt(ColorModeAttribute, (int)color.Mode);
            WatchedAttributes.SetBytes(ColorFramesAttribute, color.EncodeFrames());
            Attributes.SetInt(RemainingHitsAttribute, Math.Clamp(maximumEntityHits, 1, 128));
            Attributes.SetString(HitEntityIdsAttribute, hitEntityIds);
            Attributes.SetBool(TargetDroppedItemsAttribute, targetDroppedItems);
            Attributes.SetBool(OverwhelmingAttribute, overwhelming);
        }

        public void SetFlightMotion(Vec3d motion)
        {
            Attributes.SetDouble(FlightMotionXAttribute, motion.X);
            Attributes.SetDouble(FlightMotionYAttribute, motion.Y);
            Attributes.SetDouble(FlightMotionZAttribute, motion.Z);
        }

        /// <summary>
        /// On the server, FiredBy is filled from the stored caster id only when nothing set it
        /// beforehand; an id with no matching online player leaves it null.
        /// </summary>
        public override void Initialize(EntityProperties properties, ICoreAPI api, long inChunkIndex3d)
        {
            if (api.Side == EnumAppSide.Server && FiredBy == null)
            {
                string casterId = Attributes.GetString(CasterIdAttribute, string.Empty);
                FiredBy = (Entity)api.World.PlayerByUid(casterId)?.Entity;
            }

            base.Initialize(properties, api, inChunkIndex3d);
            // Sets the inherited impact sound after base initialization, so this mod's sound is
            // the one in place for later collisions.
            impactSound = ImpactSound.Clone();
        }

        public override void OnGameTick(float dt)
        {
            // Captured before base.OnGameTick moves the entity, so it becomes the start of this
            // tick's segment for the dropped-item sweep.
            Vec3d previousPosition = new Vec3d(Pos.X, Pos.InternalY, Pos.Z);
            base.OnGameTick(dt);
            if (ShouldDespawn)
            {
                return;
            }

            // The client only recolors the core; particles, expiry and hit logic run on the server
            // alone.
            if (Api.Side == EnumAppSide.Client)
            {
                ApplyCorePresentationColor();
                return;
            }

            SpawnTrailParticles();
            // A projectile stuck in a block is removed at once instead of lying in place like an
            // arrow.
            if (Stuck)
            {
                Die(EnumDespawnReason.Expire);
                return;
            }

            // Runs only for item-targeting projectiles that have not resolved yet. A swept item
            // counts as the impact, and the projectile then ends, with Die called only if it is
            // still alive.
            if (!impactResolved
                && Attributes.GetBool(TargetDroppedItemsAttribute, false)
                && TryResolveDroppedItemSweep(previousPosition, Pos.XYZ))
            {
                if (Alive)
                {
                    Die(EnumDespawnReason.Expire);
                }

                return;
            }

            // 6000 ms is used when no lifetime was configured. Example: with a 3000 ms lifetime
            // and msLaunch at 10000, the first tick at or after world time 13000 expires it.
            int lifetimeMilliseconds = Attributes.GetInt(LifetimeAttribute, 6000);
            if (World.ElapsedMilliseconds - msLaunch >= lifetimeMilliseconds)
            {
                Die(EnumDespawnReason.Expire);
            }
        }

        /// <summary>
        /// The block impact, which has no direct target, is resolved before base.OnCollided while
        /// the entity is still alive. Afterwards the projectile is forced to expire, whatever the
        /// base did.
        /// </summary>
        public override void OnCollided()
        {
            if (Api.Side == EnumAppSide.Server && Alive && !impactResolved)
            {
                ResolveImpact();
            }

            base.OnCollided();
            if (Api.Side == EnumAppSide.Server && Alive)
            {
                Die(EnumDespawnReason.Expire);
            }
        }

        /// <summary>
        /// Only one kind of target is eligible: when targeting dropped items only EntityItem
        /// passes, otherwise an EntityItem is rejected. Example: an item-targeting projectile
        /// reaching a wolf gets true != false and returns false. Ids already in the chain's hit
        /// list are rejected as well.
        /// </summary>
        protected override bool CanDealDamage(Entity target)
        {
            if (Attributes.GetBool(TargetDroppedItemsAttribute, false) != target is EntityItem)
            {
                return false;
            }

            return !GetHitEntityIds().Contains(target.EntityId);
        }

        /// <summary>
        /// The hit goes to the runtime through ResolveImpact, and its result becomes the return
        /// value.
        /// </summary>
        protected override bool DealDamage(Entity target)
        {
            return ResolveImpact(target.EntityId);
        }

        /// <summary>
        /// Returns false on the client, on any call after the first, or when the runtime is missing
        /// or refuses. Impact particles spawn before the runtime call, so a refused impact still
        /// shows a burst. A continuation is spawned only for a resolved direct hit with more than
        /// one hit remaining.
        /// </summary>
        private bool ResolveImpact(long? directTargetEntityId = null)
        {
            if (Api.Side != EnumAppSide.Server || impactResolved)
            {
                return false;
            }

            impactResolved = true;
            string casterId = Attributes.GetString(CasterIdAttribute, string.Empty);
            string spellText = Attributes.GetString(SpellTextAttribute, string.Empty);
            SpawnImpactParticles();
            bool resolved = RunicMagicRuntime.Casting?.TryResolveProjectileImpact(
                casterId,
                spellText,
                directTargetEntityId,
                Pos.X,
                Pos.InternalY,
                Pos.Z,
                Pos.Dimension,
                EntityId) == true;
            if (resolved && directTargetEntityId is long hitEntityId && Attributes.GetInt(RemainingHitsAttribute, 1) > 1)
            {
                SpawnPiercingContinuation(hitEntityId);
            }

            return resolved;
        }

        /// <summary>
        /// Finds the dropped item nearest the start of the segment the projectile crossed this
        /// tick, so fast projectiles do not skip items between ticks. The search sphere centers on
        /// the segment midpoint with a radius of half its length plus 0.65. Each item's point,
        /// raised by 0.1, is projected onto the segment. The item counts when its distance is
        /// within 0.6 times its larger horizontal box side, with a floor of 0.3. Example: a segment
        /// from (0,0,0) to (2,0,0) and an item at (1.5,0,0.2) give factor 0.75 and offset² 0.05,
        /// which is at most 0.3² = 0.09, so it hits.
        /// </summary>
        private bool TryResolveDroppedItemSweep(Vec3d start, Vec3d end)
        {
            double deltaX = end.X - start.X;
            double deltaY = end.Y - start.Y;
            double deltaZ = end.Z - start.Z;
            double distanceSquared = deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ;
            Vec3d center = new Vec3d((start.X + end.X) * 0.5, (start.Y + end.Y) * 0.5, (start.Z + end.Z) * 0.5);
            double distance = Math.Sqrt(distanceSquared);
            float searchRadius = (float)Math.Max(0.65d, distance * 0.5d + 0.65d);
            var hitEntityIds = GetHitEntityIds();
            EntityItem closestItem = null;
            double closestFactor = double.MaxValue;
            foreach (Entity candidate in World.GetEntitiesAround(center, searchRadius, searchRadius, candidate => candidate is EntityItem && candidate.Alive && candidate.Pos.Dimension == Pos.Dimension))
            {
                if (!(candidate is EntityItem item) || hitEntityIds.Contains(item.EntityId))
                {
                    continue;
                }

                Vec3d itemCenter = item.Pos.XYZ.AddCopy(0.0, 0.1, 0.0);
                // A near-zero segment would divide by about zero, so the start point is used as
                // the closest point instead.
                double factor = distanceSquared <= 0.0000001d
                    ? 0.0d
                    : ((itemCenter.X - start.X) * deltaX + (itemCenter.Y - start.Y) * deltaY + (itemCenter.Z - start.Z) * deltaZ) / distanceSquared;
                factor = Math.Clamp(factor, 0.0d, 1.0d);
                double closestX = start.X + deltaX * factor;
                double closestY = start.Y + deltaY * factor;
                double closestZ = start.Z + deltaZ * factor;
                double offsetX = itemCenter.X - closestX;
                double offsetY = itemCenter.Y - closestY;
                double offsetZ = itemCenter.Z - closestZ;
                double offsetSquared = offsetX * offsetX + offsetY * offsetY + offsetZ * offsetZ;
                double itemRadius = Math.Max(item.SelectionBox?.XSize ?? 0.35f, item.SelectionBox?.ZSize ?? 0.35f) * 0.6d;
                itemRadius = Math.Max(itemRadius, 0.3d);
                // The smallest factor wins, meaning the item reached earliest along the path, not
                // the one nearest the line.
                if (offsetSquared <= itemRadius * itemRadius && factor < closestFactor)
                {
                    closestItem = item;
                    closestFactor = factor;
                }
            }

            if (closestItem == null)
            {
                return false;
            }

            // Returns true once an item was found, even if the runtime refused the impact, so the
            // tick still ends the projectile.
            ResolveImpact(closestItem.EntityId);
            return true;
        }

        /// <summary>
        /// Parses the stored id list. Unparsable entries and 0 are dropped and duplicates collapse,
        /// so "12;x;;12" gives {12}.
        /// </summary>
        private HashSet<long> GetHitEntityIds()
        {
            return Attributes.GetString(HitEntityIdsAttribute, string.Empty)
                .Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(value => long.TryParse(value, out long id) ? id : 0)
                .Where(id => id != 0)
                .ToHashSet();
        }

        /// <summary>
        /// Builds a fresh projectile of the registered type that continues the same spell past the
        /// target just hit. It copies caster, spell, color and flags, decrements the remaining hits
        /// and adds this target to the hit list. It gives up quietly on the client, when the type
        /// or class is missing, or when the stored speed is zero or not finite.
        /// </summary>
        private void SpawnPiercingContinuation(long hitEntityId)
        {
            EntityProperties continuationType;
            EntityRunicProjectile continuation;
            if (Api.Side != EnumAppSide.Server
                || (continuationType = World.GetEntityType(RunicProjectileSystem.ProjectileEntityCode)) is null
                || !(World.ClassRegistry.CreateEntity(continuationType) is EntityRunicProjectile projectileContinuation))
            {
                return;
            }
            continuation = projectileContinuation;

            Vec3d previousMotion = new Vec3d(
                Attributes.GetDouble(FlightMotionXAttribute, Pos.Motion.X),
                Attributes.GetDouble(FlightMotionYAttribute, Pos.Motion.Y),
                Attributes.GetDouble(FlightMotionZAttribute, Pos.Motion.Z));
            double speed = Math.Sqrt(previousMotion.X * previousMotion.X
                + previousMotion.Y * previousMotion.Y
                + previousMotion.Z * previousMotion.Z);
            if (!double.IsFinite(speed) || speed <= 0.000001)
            {
                return;
            }

            Vec3d direction = new Vec3d(previousMotion.X / speed, previousMotion.Y / speed, previousMotion.Z / speed);
            HashSet<long> nextHitEntityIds = GetHitEntityIds();
            nextHitEntityIds.Add(hitEntityId);
            // Ids are sorted before joining, so the same set always produces the same string.
            string nextHitEntityIdText = string.Join(";", nextHitEntityIds.OrderBy(id => id));
            int lifetimeMilliseconds = Attributes.GetInt(LifetimeAttribute, 6000);
            // The remaining lifetime carries over. Example: lifetime 6000 with 2500 ms elapsed
            // gives 3500. Elapsed time is clamped to lifetime - 1, so the continuation lives at
            // least 1 ms.
            int elapsedMilliseconds = (int)Math.Clamp(World.ElapsedMilliseconds - msLaunch, 0, lifetimeMilliseconds - 1);
            int continuationLifetimeMilliseconds = Math.Max(1, lifetimeMilliseconds - elapsedMilliseconds);
            int remainingHits = Attributes.GetInt(RemainingHitsAttribute, 1) - 1;

            continuation.World = World;
            continuation.Configure(
                Attributes.GetString(CasterIdAttribute, string.Empty),
                Attributes.GetString(SpellTextAttribute, string.Empty),
                continuationLifetimeMilliseconds,
                ResolvePresentationProfile(),
                remainingHits,
                nextHitEntityIdText,
                Attributes.GetBool(TargetDroppedItemsAttribute, false),
                Attributes.GetBool(OverwhelmingAttribute, false));
            continuation.FiredBy = FiredBy;
            // Base arrow damage and drop behavior are zeroed, so effects come only through the
            // runtime's impact resolution.
            continuation.Damage = 0f;
            continuation.DamageTier = 0;
            continuation.DamageType = EnumDamageType.Injury;
            continuation.IgnoreInvFrames = false;
            continuation.DropOnImpactChance = 0f;
            continuation.DamageStackOnImpact = false;
            continuation.Collectible = false;

            // The continuation is placed beyond the target along the flight direction, at 0.95 or
            // the target's larger horizontal box side plus 0.45, whichever is greater. Example: a
            // box of 1.2 gives 1.65.
            double padding = 0.95;
            Entity hitTarget = World.GetEntityById(hitEntityId);
            if (hitTarget != null)
            {
                padding = Math.Max(padding, Math.Max(hitTarget.SelectionBox?.XSize ?? 0.6f, hitTarget.SelectionBox?.ZSize ?? 0.6f) + 0.45);
            }

            continuation.Pos.SetPos(
                Pos.X + direction.X * padding,
                Pos.InternalY + direction.Y * padding,
                Pos.Z + direction.Z * padding);
            continuation.Pos.Dimension = Pos.Dimension;
            continuation.Pos.Motion.Set(previousMotion);
            continuation.SetFlightMotion(previousMotion);
            ((IProjectile)continuation).PreInitialize();
            // Set again after PreInitialize so the value holds when the entity is spawned.
            continuation.Collectible = false;
            World.SpawnPriorityEntity(continuation);
        }

        /// <summary>
        /// Emits at most one trail burst per interval (40 ms, or 20 ms when overwhelming). The
        /// particle template is built once per entity with sizes fixed by the overwhelming flag,
        /// while the color is refreshed on every burst because the color profile can change over
        /// time.
        /// </summary>
        private void SpawnTrailParticles()
        {
            long elapsedMilliseconds = World.ElapsedMilliseconds;
            bool overwhelming = Attributes.GetBool(OverwhelmingAttribute, false);
            int trailInterval = overwhelming
                ? OverwhelmingTrailIntervalMilliseconds
                : TrailIntervalMilliseconds;
            if (elapsedMilliseconds - lastTrailMilliseconds < trailInterval)
            {
                return;
            }

            lastTrailMilliseconds = elapsedMilliseconds;
            int color = ResolvePresentationColor();
            trailParticles ??= new SimpleParticleProperties(
                overwhelming ? 5f : 2f,
                overwhelming ? 8f : 3f,
                color,
                new Vec3d(), new Vec3d(),
                new Vec3f(-0.04f, -0.04f, -0.04f),
                new Vec3f(0.04f, 0.04f, 0.04f),
                overwhelming ? 0.7f : 0.5f,
                0.0f,
                overwhelming ? 0.11f : 0.075f,
                overwhelming ? 0.28f : 0.19f,
                EnumParticleModel.Quad)
            {
                WithTerrainCollision = false,
                VertexFlags = 255,
                LightEmission = color
            };
            trailParticles.Color = color;
            trailParticles.LightEmission = color;
            // The burst is offset back along the motion by 0.15 of one tick's motion, so particles
            // appear behind the projectile.
            trailParticles.MinPos.Set(
                Pos.X - Pos.Motion.X * 0.15,
                Pos.InternalY - Pos.Motion.Y * 0.15,
                Pos.Z - Pos.Motion.Z * 0.15);
            trailParticles.AddPos.Set(0.08, 0.08, 0.08);
            World.SpawnParticles(trailParticles);
        }

        private void SpawnImpactParticles()
        {
            if (Api.Side != EnumAppSide.Server)
            {
                return;
            }
            int color = ResolvePresentationColor();
            bool overwhelming = Attributes.GetBool(OverwhelmingAttribute, false);
            Vec3d impactPosition = Pos.XYZ;
            // The burst is centered on the impact point within ±0.12, with velocities up to ±0.9
            // on each axis.
            World.SpawnParticles(new SimpleParticleProperties(
                overwhelming ? 30f : 14f,
                overwhelming ? 44f : OverwhelmingTrailIntervalMilliseconds,
                color,
                impactPosition.AddCopy(-0.12, -0.12, -0.12),
                impactPosition.AddCopy(0.12, 0.12, 0.12),
                new Vec3f(-0.9f, -0.9f, -0.9f),
                new Vec3f(0.9f, 0.9f, 0.9f),
                overwhelming ? 0.9f : 0.66f,
                0.0f,
                overwhelming ? 0.14f : 0.1f,
                overwhelming ? 0.42f : 0.3f,
                EnumParticleModel.Quad)
            {
                WithTerrainCollision = false,
                VertexFlags = 255,
                LightEmission = color
            });
        }
        /// <summary>
        /// The core tint uses full alpha, while particles use 220 in ResolvePresentationColor; the
        /// RGB is split into bytes from its packed 0xRRGGBB form.
        /// </summary>
        private void ApplyCorePresentationColor()
        {
            int color = ResolvePresentationRgb();
            RenderColor = ColorUtil.ToRgba(255, (color >> 16) & 255, (color >> 8) & 255, color & 255);
        }

        /// <summary>
        /// The profile is rebuilt from watched attributes on each call and falls back to a default
        /// color and Static mode when keys are missing; a continuation receives the same rebuilt
        /// profile.
        /// </summary>
        private ProjectileColorProfile ResolvePresentationProfile()
        {
            int firstColor = WatchedAttributes.GetInt(ColorAttribute, 10494192);
            ProjectileColorMode mode = (ProjectileColorMode)WatchedAttributes.GetInt(ColorModeAttribute, (int)ProjectileColorMode.Static);
            var frames = ProjectileColorProfile.DecodeFrames(WatchedAttributes.GetBytes(ColorFramesAttribute, Array.Empty<byte>()));
            return new ProjectileColorProfile(firstColor, mode, frames);
        }

        private int ResolvePresentationColor()
        {
            int color = ResolvePresentationRgb();
            return ColorUtil.ToRgba(220, (color >> 16) & 255, (color >> 8) & 255, color & 255);
        }

        /// <summary>
        /// The RGB is resolved against world elapsed time, so non-static profile modes can change
        /// color from one call to the next.
        /// </summary>
        private int ResolvePresentationRgb()
        {
            return ResolvePresentationProfile().ResolveRgb(World.ElapsedMilliseconds);
        }
    }
}
