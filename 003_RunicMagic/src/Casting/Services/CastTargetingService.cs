/*
 * Decides, on the server, which entities a spell cast may affect and whether every effect of the
 * spell can apply to them. ResolveTargets finds the live caster through the shared world context,
 * then branches on the subject handler: self, touch, an area around the caster, a view cone, or a
 * projectile subject, which resolves to an empty target list. Area and cone searches query nearby
 * entities, filter each one through CanTargetEntityForSpell, sort nearest first with the entity id
 * as tie-break, and cap the count. CanApplySpellEffects re-checks a resolved id list effect by
 * effect, using per-handler rules close to the resolution filter. All semantic definitions come
 * from the registry held by the context.
 */
namespace RunicMagic.Casting.Services;
using System.Runtime.CompilerServices;


using RunicMagic.Casting.Entities;
using RunicMagic.Casting.Configuration;
using RunicMagic.Casting.Model;
using RunicMagic.Core.Configuration;
using RunicMagic.Magic.Model;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

internal sealed class CastTargetingService
{
    /// <summary>
    /// Both properties read through the context on every access instead of keeping their own copy.
    /// </summary>
    private ICoreServerAPI api => this.context.Api;
    private CastSemanticRegistry castSemantics => this.context.CastSemantics;

    private readonly CastWorldContext context;
    private readonly CastCombatTargetRules combatRules;
    private readonly CastEffectService effects;
    private readonly CastItemActionService itemActions;

    public CastTargetingService(CastWorldContext context, CastCombatTargetRules combatRules,
        CastEffectService effects, CastItemActionService itemActions)
    {
        this.context = context;
        this.combatRules = combatRules;
        this.effects = effects;
        this.itemActions = itemActions;
    }

    /// <summary>
    /// Every branch checks the caster first, so a missing or dead caster always yields
    /// CasterUnavailable before any subject handler is inspected.
    /// </summary>
    public CastTargetResolution ResolveTargets(CastRequest request, Spell spell, CastSemanticDefinition subjectDefinition)
    {
        if (!this.context.TryGetPlayer(request.CharacterId, out IServerPlayer? player) || !((IPlayer)player).Entity.Alive)
        {
            return CastTargetResolution.Rejected(CastAttemptStatus.CasterUnavailable);
        }


        if (subjectDefinition.Handler == "subject.self")
        {
            return CastTargetResolution.Resolved([((IPlayer)player).Entity.EntityId]);
        }


        // The id sent with the request must equal the entity the player has selected right now. It
        // must also be within interaction range, with 0.25 tolerance, and pass the full spell
        // filter with the range check enabled.
        if (subjectDefinition.Handler == "subject.touch")
        {
            Entity? target = ((IPlayer)player).CurrentEntitySelection?.Entity;
            if (target == null || request.TargetEntityId != target.EntityId ||
                !((IPlayer)player).IsInInteractionRangeOf(target, 0.25f) || !CanTargetEntityForSpell(player, target, spell, true))
            {
                return CastTargetResolution.Rejected(CastAttemptStatus.InvalidTarget);
            }

            return CastTargetResolution.Resolved([target.EntityId]);
        }


        // The sphere is centred on the caster's current position and dimension. Its radius
        // includes any area descriptor bonus from ResolveAreaRadius.
        if (subjectDefinition.Handler == "subject.area_self")
        {
            double radius = this.ResolveAreaRadius(spell, subjectDefinition);
            bool includeCaster = CastSemanticParameters.GetBoolean(subjectDefinition, "includeCaster");
            return this.ResolveAreaTargets(request.CharacterId, spell, ((IPlayer)player).Entity.Pos.X,
                ((IPlayer)player).Entity.Pos.InternalY, ((IPlayer)player).Entity.Pos.Z, ((IPlayer)player).Entity.Pos.Dimension, radius, includeCaster);
        }

        if (subjectDefinition.Handler == "subject.cone")
        {
            // Range is capped at 32 blocks and the hit count at 128. The checked cast throws
            // OverflowException if the configured maximum does not fit in an int.
            double range = Math.Min(CastSemanticParameters.GetPositive(subjectDefinition,
                "range"), 32.0);
            double halfAngleDegrees = CastSemanticParameters.GetPositive(subjectDefinition,
                "halfAngleDegrees");
            int maximumHits = Math.Min(checked((int)CastSemanticParameters.GetPositive(subjectDefinition,
                "maximumEntityHits")), 128);
            bool includeCaster = CastSemanticParameters.GetBoolean(subjectDefinition,
                "includeCaster");
            Vec3f viewVector = ((IPlayer)player).Entity.Pos.GetViewVector();
            double viewLength = Math.Sqrt((viewVector.X * viewVector.X) + (viewVector.Y * viewVector.Y) +
                (viewVector.Z * viewVector.Z));
            // A zero-length or non-finite view vector cannot be normalised, so the cast is
            // rejected rather than dividing by it.
            if (!double.IsFinite(viewLength) || viewLength <= 0.000001)
            {
                return CastTargetResolution.Rejected(CastAttemptStatus.InvalidTarget);
            }

            double dirX = viewVector.X / viewLength, dirY = viewVector.Y / viewLength, dirZ = viewVector.Z / viewLength;
            // Cosine of the half-angle is the dot-product threshold. For example, 30° gives about
            // 0.866, so an entity passes when its direction is within 30° of the view. 180° gives
            // -1, which admits everything in range.
            double minimumDot = Math.Cos(halfAngleDegrees * Math.PI / 180.0);
            // Cone distance and visibility are measured from eye height, not the feet.
            Vec3d origin = ((IPlayer)player).Entity.Pos.XYZ.AddCopy(0, ((IPlayer)player).Entity.LocalEyePos.Y, 0);
            // GetEntitiesAround returns a box of the given range. IsWithinCone then narrows it to
            // a true distance and angle test from the eye. The caster is exempt from the
            // line-of-sight check. Sorting by squared distance, then entity id, keeps the result
            // deterministic before Take trims it.
            return CastTargetResolution.Resolved(this.api.World.GetEntitiesAround(((IPlayer)player).Entity.Pos.XYZ,
                (float)range, (float)range, entity => entity.Alive &&
                    entity.Pos.Dimension == ((IPlayer)player).Entity.Pos.Dimension &&
                        (includeCaster || entity.EntityId != ((IPlayer)player).Entity.EntityId) &&
                        CanTargetEntityForSpell(player, entity, spell) &&
                        IsWithinCone(entity))
                    .Where(entity => entity.EntityId == ((IPlayer)player).Entity.EntityId || HasConeLineOfSight(origin, entity))
                    .OrderBy(entity => entity.Pos.XYZ.SquareDistanceTo(origin)).ThenBy(entity => entity.EntityId)
                    .Take(maximumHits).Select(entity => entity.EntityId).ToArray());

            // Captures origin, direction, range and threshold from the enclosing branch. The
            // entity is sampled at half its selection height. When that point lies at the eye or
            // beyond range, only the caster can pass, and only with includeCaster set.
            bool IsWithinCone(Entity entity)
            {
                Vec3d samplePoint = GetEntitySamplePoint(entity, 0.5);
                Vec3d delta = new Vec3d(samplePoint.X - origin.X, samplePoint.Y - origin.Y,
                    samplePoint.Z - origin.Z);
                double distance = Math.Sqrt((delta.X * delta.X) + (delta.Y * delta.Y) + (delta.Z * delta.Z));
                return (distance > 0.000001 && distance <= range
                    ? ((delta.X * dirX) + (delta.Y * dirY) + (delta.Z * dirZ)) / distance >= minimumDot
                    : includeCaster && entity.EntityId == ((IPlayer)player).Entity.EntityId);
            }
        }

        // Any handler that is not self, touch, area, cone or a projectile subject is treated as an
        // invalid target.
        if (!CastHandlerIds.IsProjectileSubject(subjectDefinition.Handler))
        {
            return CastTargetResolution.Rejected(CastAttemptStatus.InvalidTarget);
        }

        // Projectile subjects need the projectile entity type to exist with the expected class.
        // Otherwise the cast fails with DeliveryUnavailable instead of InvalidTarget.
        EntityProperties? projectileType =
            this.api.World.GetEntityType(RunicProjectileSystem.ProjectileEntityCode);
        if (projectileType == null || projectileType.Class != "EntityRunicProjectile")
        {
            return CastTargetResolution.Rejected(CastAttemptStatus.DeliveryUnavailable);
        }

        // Projectile casts resolve with no entity ids; nothing is picked as a target here.
        return CastTargetResolution.Resolved(Array.Empty<long>());
    }

    /// <summary>
    /// Adds the largest area_radius modifier across all effects' descriptors; modifiers are not
    /// summed. DefaultIfEmpty makes the bonus 0 when no such descriptor exists. For example, radius
    /// 4 with modifiers 2 and 3 gives 7, while radius 14 plus 3 is capped to 16.
    /// </summary>
    public double ResolveAreaRadius(Spell spell, CastSemanticDefinition subjectDefinition)
    {
        double carrierRadius = CastSemanticParameters.GetPositive(subjectDefinition,
            "radius");
        double effectRadiusBonus = spell.Effects
            .SelectMany(effect => effect.DescriptorIds)
            .Select(this.castSemantics.GetRequired)
            .Where(descriptor => descriptor.Handler == "descriptor.area_radius")
            .Select(descriptor => CastSemanticParameters.GetPositive(descriptor, "radiusModifier"))
            .DefaultIfEmpty()
            .Max();
        return Math.Min(carrierRadius + effectRadiusBonus, 16.0);
    }

    /// <summary>
    /// Caps the radius at 16 again, so a caller passing a raw radius is still bounded. NaN survives
    /// Math.Min and is then caught by the IsFinite test. Zero, negative and non-finite radii report
    /// CasterUnavailable, the same status as a missing caster.
    /// </summary>
    public CastTargetResolution ResolveAreaTargets(string characterId, Spell spell, double centerX,
        double centerY, double centerZ, int dimension, double radius, bool includeCaster)
    {
        radius = Math.Min(radius, 16.0);
        if (radius <= 0 || !double.IsFinite(radius) ||
            !this.context.TryGetPlayer(characterId, out IServerPlayer? player) ||
            !((IPlayer)player).Entity.Alive)
        {
            return CastTargetResolution.Rejected(CastAttemptStatus.CasterUnavailable);
        }

        Vec3d center = new Vec3d(centerX, centerY, centerZ);
        double radiusSquared = radius * radius;
        // The box query is refined by a squared-distance test, which makes the area a sphere.
        // Unlike the cone, there is no line-of-sight check. At most 128 nearest entities are kept.
        return CastTargetResolution.Resolved(this.api.World.GetEntitiesAround(center,
            (float)radius, (float)radius, entity => entity.Alive && entity.Pos.Dimension == dimension &&
                (includeCaster || entity.EntityId != ((IPlayer)player).Entity.EntityId) &&
                entity.Pos.XYZ.SquareDistanceTo(center) <= radiusSquared &&
                CanTargetEntityForSpell(player, entity, spell)).OrderBy(entity => entity.Pos.XYZ.SquareDistanceTo(center))
            .ThenBy(entity => entity.EntityId).Take(128).Select(entity => entity.EntityId));
    }

    /// <summary>
    /// Every effect must accept every target; one failing pair rejects the whole cast. An empty
    /// target list passes because the loops never run. Ids are looked up again, so entities that
    /// have despawned or died since resolution fail here.
    /// </summary>
    public bool CanApplySpellEffects(string characterId, CastTargetResolution targets, Spell spell)
    {
        if (!this.context.TryGetPlayer(characterId, out IServerPlayer? player) || !((IPlayer)player).Entity.Alive)
        {
            return false;
        }
        // dye_entity is only validated on its own merits when it is the spell's sole kind of
        // effect. Alongside any other effect it never blocks the cast.
        bool hasEffectThatCanBeValidForPlayerCast = spell.Effects.Any(candidate =>
            this.castSemantics.GetRequired(candidate.ActionId).Handler != "action.dye_entity");


        // Whether the subject is touch is passed to CanColorEntity, matching the
        // requireInteractionRange flag used during resolution.
        bool targetsTouchSubject = this.castSemantics.GetRequired(spell.SubjectId).Handler == "subject.touch";
        foreach (SpellEffect effect in spell.Effects)
        {
            string handler = this.castSemantics.GetRequired(effect.ActionId).Handler;
            foreach (long targetId in targets.TargetEntityIds)
            {
                Entity? target = ((IWorldAccessor)this.api.World).GetEntityById(targetId);
                // Harm-type handlers need CanHarm, and agent-only handlers reject non-agents.
                // Execute also needs the health-fraction rule. Shield fails on a target that
                // already has an active shield. Blink must fit its resolved distance and collision
                // step. Item handlers need a dropped item that the item service accepts.
                if (target == null || !target.Alive || ((handler == "action.harm" ||
                    handler == "action.poison" || handler == "action.root" ||
                    handler == "action.execute") && !this.combatRules.CanHarm(player, target)) ||
                    (handler == "action.heal" && target is not EntityAgent) ||
                    ((handler == "action.shield" || handler == "action.dispel" ||
                        handler == "action.blink" ||
                        handler == "action.light" ||
                        handler == "action.haste" || handler == "action.levitate" ||
                        handler == "action.cleanse" || handler == "action.execute" ||
                        handler == "action.water_breathing" || handler == "action.root" ||
                        handler == "action.thermoregulate") && target is not EntityAgent) ||
                    (handler == "action.thermoregulate" &&
                        target.GetBehavior<EntityBehaviorBodyTemperature>() == null) ||
                    (handler == "action.water_breathing" &&
                        target.GetBehavior<EntityBehaviorBreathe>() == null) ||
                    (handler == "action.execute" && !this.combatRules.CanExecuteTarget(target,
                        this.GetActionParameter(effect.ActionId, "maximumHealthFraction"))) ||
                    (handler == "action.shield" && target is EntityAgent agent &&
                        this.effects.HasActiveShield(agent)) ||
                    (handler == "action.blink" && target is EntityAgent teleported &&
                        !this.effects.CanApplyBlink(teleported, this.ResolveBlinkDistance(effect),
                            this.GetActionParameter(effect.ActionId, "collisionStep"))) ||
                    (handler == "action.dye_item" && (target is not EntityItem dropped ||
                        !this.itemActions.CanColorDroppedItem(player, dropped))) ||
                    (handler == "action.heat_item" && (target is not EntityItem heated ||
                        !this.itemActions.CanSmeltDroppedItem(player, heated))) ||
                    (handler == "action.mend_item" && (target is not EntityItem mended ||
                        !this.itemActions.CanMendDroppedItem(player, mended,
                            this.GetActionParameter(effect.ActionId, "maximumResultDurabilityFraction")))) ||
                    (handler == "action.dye_entity" && !hasEffectThatCanBeValidForPlayerCast &&
                        !this.itemActions.CanColorEntity(player, target, targetsTouchSubject)))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// This is the filter used while resolving targets; requireInteractionRange is true only for
    /// touch. An action handler with no case falls to false, so one unrecognised effect excludes
    /// every entity. Blink here also refuses mounted agents, and shield does not check for an
    /// existing shield.
    /// </summary>
    private bool CanTargetEntityForSpell(IServerPlayer player, Entity target, Spell spell,
        bool requireInteractionRange = false)
    {
        if (!target.Alive || target.Pos.Dimension != ((IPlayer)player).Entity.Pos.Dimension ||
            (requireInteractionRange && !((IPlayer)player).IsInInteractionRangeOf(target, 0.25f)))
        {
            return false;
        }
        bool hasEffectThatCanBeValidForPlayerCast = spell.Effects.Any(candidate =>
            this.castSemantics.GetRequired(candidate.ActionId).Handler != "action.dye_entity");

        foreach (SpellEffect effect in spell.Effects)
        {
            bool canTarget = this.castSemantics.GetRequired(effect.ActionId).Handler switch
            {
                "action.harm" or "action.root" or "action.poison" =>
                    this.combatRules.CanHarm(player, target),
                "action.execute" => this.combatRules.CanHarm(player, target) && this.combatRules.CanExecuteTarget(target,
                    this.GetActionParameter(effect.ActionId, "maximumHealthFraction")),
                "action.heal" => target is EntityAgent,
                "action.shield" => target is EntityAgent,
                "action.levitate" => target is EntityAgent,
                "action.dispel" or "action.cleanse" or "action.light" or
                    "action.haste" => target is EntityAgent,
                "action.water_breathing" =>
                    target is EntityAgent && target.GetBehavior<EntityBehaviorBreathe>() != null,
                "action.thermoregulate" =>
                    target is EntityAgent && target.GetBehavior<EntityBehaviorBodyTemperature>() != null,
                "action.blink" => target is EntityAgent teleported && teleported.MountedOn == null,
                "action.dye_item" =>
                    target is EntityItem dropped && this.itemActions.CanColorDroppedItem(player, dropped),
                "action.heat_item" =>
                    target is EntityItem heated && this.itemActions.CanSmeltDroppedItem(player, heated),
                "action.mend_item" => target is EntityItem mended &&
                    this.itemActions.CanMendDroppedItem(player, mended,
                        this.GetActionParameter(effect.ActionId,
                            "maximumResultDurabilityFraction")),
                "action.dye_entity" =>
                    hasEffectThatCanBeValidForPlayerCast || this.itemActions.CanColorEntity(player, target,
                        requireInteractionRange),
                _ => false
            };
            // A single effect that cannot target the entity excludes it from the whole cast.
            if (!canTarget)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reads a numeric parameter from the action's semantic definition, not from the effect's
    /// descriptors.
    /// </summary>
    private double GetActionParameter(string actionId, string key)
    {
        CastSemanticDefinition action = this.castSemantics.GetRequired(actionId);
        return CastSemanticParameters.GetPositive(action, key);
    }

    private double ResolveBlinkDistance(SpellEffect effect)
    {
        this.castSemantics.GetRequired(effect.ActionId);
        // Strength descriptors are summed, unlike area radius, which takes the maximum.
        double strength = effect.DescriptorIds.Select(this.castSemantics.GetRequired).Where(
                descriptor => CastHandlerIds.IsStrengthDescriptor(descriptor.Handler))
            .Sum(descriptor => CastSemanticParameters.GetPositive(descriptor, "strengthModifier"));
        // The distance is base plus strength times per-strength distance, clamped between 0 and
        // the maximum. For example, base 4 with strength 3 and 2 per strength gives 10, which a
        // maximum of 8 clamps to 8.
        return Math.Clamp(
            this.GetActionParameter(effect.ActionId, "baseDistance") +
            (strength * this.GetActionParameter(effect.ActionId, "distancePerStrength")), 0,
            this.GetActionParameter(effect.ActionId, "maximumDistance"));
    }

    /// <summary>
    /// Tries rays to three heights on the target, low, middle and high. The first clear ray is
    /// enough, so an entity partly behind a block can still be hit.
    /// </summary>
    private bool HasConeLineOfSight(Vec3d origin, Entity target)
    {
        foreach (double fraction in new[] { 0.22, 0.55, 0.88 })
        {
            Vec3d targetPoint = GetEntitySamplePoint(target, fraction);
            if (this.HasClearBlockRay(origin, targetPoint))
            {
                return true;
            }
        }

        return false;
    }

    private bool HasClearBlockRay(Vec3d origin, Vec3d target)
    {
        BlockSelection? blockSelection = null;
        EntitySelection? entitySelection = null;
        // Block-only visibility check. This intentionally does not consider targeting entities between
        // the caster and the candidate.
        this.api.World.RayTraceForSelection(origin, target, ref blockSelection, ref entitySelection, /*exclude=*/null,
            /*entityFilter=*/static _ => false);
        // No block selection means the ray reached the sample point without striking a block.
        return blockSelection == null;
    }

    private static Vec3d GetEntitySamplePoint(Entity entity, double heightFraction)
    {
        // A missing selection box is treated as 1 block tall, and any height is floored at 0.2.
        // For example, height 1.8 at fraction 0.5 samples 0.9 above the entity position; with no
        // box, fraction 0.88 samples 0.88 above it.
        double height = Math.Max(0.2, entity.SelectionBox?.YSize ?? 1.0);
        return entity.Pos.XYZ.AddCopy(0, Math.Clamp(heightFraction, 0, 1) * height, 0);
    }
}
