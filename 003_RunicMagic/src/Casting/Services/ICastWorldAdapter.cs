/*
 * Defines the port through which casting logic reaches the game: clocks, caster and entity checks,
 * target resolution, cost checkpointing and charging, visuals, environmental thermal and fire
 * fields, and per-entity effects. The effect documentation ties application to a cost that has
 * already committed, so the cost methods must succeed before any effect method runs. Each effect
 * and visual method takes the caster's character id first. Per-target effects take a single target
 * entity id, so covering several targets takes one call per target.
 */
using RunicMagic.Casting.Model;
using RunicMagic.Casting.Presentation;
using RunicMagic.Core.Configuration;
using RunicMagic.Magic.Model;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RunicMagic.Casting.Services;

/// <summary>
/// Chooses how ApplyHarm treats a target's directional shield. Directional is the first member and
/// therefore the default value.
/// </summary>
public enum RunicShieldInteraction
{
    /// <summary>
    /// Uses the target player's equipped directional shield.
    /// </summary>
    Directional,

    /// <summary>
    /// Damages the target even while a directional shield would normally block.
    /// Artificial wards, gear imbues and resistances still apply.
    /// </summary>
    BypassVanillaShield
}

/// <summary>
/// Game adapter port. Game implementations own resources, targets and time;
/// game-independent targeting implementations are responsible for safety limits.
/// </summary>
public interface ICastWorldAdapter
{
    /// <summary>
    /// Millisecond time is a long here, while effect durations below are passed as int
    /// milliseconds.
    /// </summary>
    long NowMilliseconds { get; }

    /// <summary>
    /// Persistent deterministic game time used only by casting quality simulations.
    /// This is not authentication and does not prevent bad real-world clocks.
    /// </summary>
    double WorldTotalHours { get; }

    /// <summary>
    /// BypassesSurvivalCosts also receives the policy, so the bypass can depend on the policy as
    /// well as on the character.
    /// </summary>
    bool IsCasterAvailable(string characterId);
    bool IsEntityAlive(long entityId);
    bool BypassesSurvivalCosts(string characterId, CastPolicyDefinition policy);

    /// <summary>
    /// Returns the same CastTargetResolution type that CanApplySpellEffects takes.
    /// </summary>
    CastTargetResolution ResolveTargets(CastRequest request, Spell spell, CastSemanticDefinition subjectDefinition);

    /// <summary>
    /// Returns a CastAttemptStatus rather than a bool, so a failed descriptor condition can say
    /// which rejection applies.
    /// </summary>
    CastAttemptStatus ValidateDescriptorConditions(CastRequest request, Spell spell);

    /// <summary>
    /// Capture and restore form a pair for one request, and the checkpoint returned here is the
    /// type that RestoreCastCostCheckpoint accepts.
    /// </summary>
    CastCostCheckpoint CaptureCastCostCheckpoint(CastRequest request);
    void RestoreCastCostCheckpoint(CastRequest request, CastCostCheckpoint checkpoint);
    /// <summary>
    /// The base cost uses both the general and the source-specific policy, while descriptor costs
    /// use the spell and the general policy. Both report a CastAttemptStatus.
    /// </summary>
    CastAttemptStatus ApplyCastCost(CastRequest request, CastPolicyDefinition policy, CastSourcePolicyDefinition sourcePolicy);
    CastAttemptStatus ApplyDescriptorCastCosts(CastRequest request, Spell spell, CastPolicyDefinition policy);

    double ResolveAreaRadius(Spell spell, CastSemanticDefinition subjectDefinition);

    /// <summary>
    /// Takes an explicit centre, dimension and radius instead of a request. includeCaster decides
    /// whether the caster may appear among the results.
    /// </summary>
    CastTargetResolution ResolveAreaTargets(
        string characterId,
        Spell spell,
        double centerX,
        double centerY,
        double centerZ,
        int dimension,
        double radius,
        bool includeCaster);

    /// <summary>
    /// SpawnProjectile, SpawnConeVisual and SpawnAreaSelfVisual return bool, while the
    /// overwhelming, area impact and offensive target visuals return void.
    /// </summary>
    bool SpawnProjectile(string characterId, string tokenText, Spell spell, CastSemanticDefinition subjectDefinition);
    void SpawnOverwhelmingCastVisual(string characterId, Spell spell);

    bool SpawnConeVisual(string characterId, Spell spell, CastSemanticDefinition subjectDefinition);

    bool SpawnAreaSelfVisual(string characterId, Spell spell, CastSemanticDefinition subjectDefinition);

    void SpawnAreaImpactVisual(
        string characterId,
        Spell spell,
        double centerX,
        double centerY,
        double centerZ,
        int dimension,
        double radius);

    void SpawnOffensiveTargetVisual(
        string characterId,
        long targetEntityId,
        Spell spell);
    /// <summary>
    /// Thermal fields come in four shapes: around the caster, at an explicit point, at listed
    /// target entities, and in a cone from the caster. Only the caster-anchored shapes return bool.
    /// </summary>
    bool ApplyEnvironmentalThermalFieldAtCaster(
        string characterId,
        double radius,
        double temperatureDeltaCelsius);
    void ApplyEnvironmentalThermalField(
        string characterId,
        double centerX,
        double centerY,
        double centerZ,
        int dimension,
        double radius,
        double temperatureDeltaCelsius);
    void ApplyEnvironmentalThermalFieldAtTargets(
        string characterId,
        IReadOnlyList<long> targetEntityIds,
        double temperatureDeltaCelsius);

    bool ApplyEnvironmentalThermalConeAtCaster(
        string characterId,
        double range,
        double halfAngleDegrees,
        double temperatureDeltaCelsius);

    /// <summary>
    /// Fire ignition mirrors the four thermal shapes, replacing the temperature delta with
    /// firePower and a seedWildfire flag.
    /// </summary>
    bool ApplyEnvironmentalFireIgnitionAtCaster(
        string characterId,
        double radius,
        double firePower,
        bool seedWildfire);

    void ApplyEnvironmentalFireIgnition(
        string characterId,
        double centerX,
        double centerY,
        double centerZ,
        int dimension,
        double radius,
        double firePower,
        bool seedWildfire);

    void ApplyEnvironmentalFireIgnitionAtTargets(
        string characterId,
        IReadOnlyList<long> targetEntityIds,
        double firePower,
        bool seedWildfire);

    bool ApplyEnvironmentalFireIgnitionConeAtCaster(
        string characterId,
        double range,
        double halfAngleDegrees,
        double firePower,
        bool seedWildfire);

    /// <summary>
    /// Applies non-damage spell effects only after a complete transaction has been
    /// prepared and the live game cost has committed.
    /// </summary>
    bool CanApplySpellEffects(string characterId, CastTargetResolution targets, Spell spell);

    /// <summary>
    /// The dropped-item methods act on the item entity named by targetEntityId: recolouring,
    /// mending with a repair fraction and a maximum result fraction, and smelting a given number of
    /// operations.
    /// </summary>
    bool ApplyDroppedItemColor(string characterId, long targetEntityId, ProjectileColorProfile color);

    /// <summary>
    /// Unlike ApplyDroppedItemColor, entity colouring takes requireInteractionRange, so the caller
    /// decides whether range applies.
    /// </summary>
    bool ApplyEntityColor(
        string characterId,
        long targetEntityId,
        ProjectileColorProfile color,
        bool requireInteractionRange);

    bool ApplyDroppedItemMend(
        string characterId,
        long targetEntityId,
        double repairMaxDurabilityFraction,
        double maximumResultDurabilityFraction);

    bool ApplyDroppedItemSmelt(
        string characterId,
        long targetEntityId,
        int operations);

    bool ApplyHarm(
        string characterId,
        long targetEntityId,
        float amount,
        EnumDamageType damageType,
        int damageTier,
        float drainFraction,
        long? sourceEntityId,
        RunicShieldInteraction shieldInteraction);
    /// <summary>
    /// Colour comes as three byte channels, so hue, saturation and brightness each range from 0 to
    /// 255.
    /// </summary>
    bool ApplyLight(
        string characterId,
        long targetEntityId,
        int durationMilliseconds,
        byte hue,
        byte saturation,
        byte brightness);
    bool ApplyHaste(string characterId, long targetEntityId, int durationMilliseconds, float movementMultiplier);
    bool ApplyCleanse(string characterId, long targetEntityId);
    bool ApplyDispel(string characterId, long targetEntityId);
    bool ApplyWaterBreathing(string characterId, long targetEntityId, int durationMilliseconds);
    bool ApplyRoot(string characterId, long targetEntityId, int durationMilliseconds);
    bool ApplyExecute(string characterId, long targetEntityId, double maximumHealthFraction);
    bool ApplyPoison(
        string characterId,
        long targetEntityId,
        float totalDamage,
        int durationMilliseconds,
        int ticks,
        int damageTier);
    bool ApplyThermoregulate(string characterId, long targetEntityId, float correctionCelsius);

    bool ApplyCold(
        string characterId,
        long targetEntityId,
        float temperatureDropCelsius,
        float minimumBodyTemperatureCelsius,
        int movementSlowDurationMilliseconds,
        float movementSlowMultiplier);

    /// <summary>
    /// Takes a colour profile like the colour methods do, alongside absorption, hit count and
    /// duration.
    /// </summary>
    bool ApplyShield(
        string characterId,
        long targetEntityId,
        float absorption,
        int hits,
        int durationMilliseconds,
        ProjectileColorProfile color);

    bool ApplyBlink(
        string characterId,
        long targetEntityId,
        double distance,
        double collisionStep);

    bool ApplyLevitate(
        string characterId,
        long targetEntityId,
        int durationMilliseconds,
        float movementMultiplier,
        float verticalMotionSpeed);
    bool ApplyStun(string characterId, long targetEntityId, int durationMilliseconds);
    /// <summary>
    /// ApplyHeal and ApplyHarm are the only effects that take an optional source entity id.
    /// </summary>
    bool ApplyHeal(string characterId, long targetEntityId, float amount, long? sourceEntityId);
    bool ApplyIgnite(string characterId, long targetEntityId, int durationMilliseconds);
}
