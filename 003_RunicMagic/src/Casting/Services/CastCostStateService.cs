/*
 * Saves and writes back a player's cast-related vitals: hunger saturation, health, and the verbal
 * exhaustion stacks and recovery progress. Capture reads them into a CastCostCheckpoint, and
 * Restore, given the same request, writes them back onto that player.
 */
using RunicMagic.Casting.Model;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace RunicMagic.Casting.Services;

internal sealed class CastCostStateService
{
    private readonly CastWorldContext context;

    public CastCostStateService(CastWorldContext context)
    {
        this.context = context;
    }

    public CastCostCheckpoint Capture(CastRequest request)
    {
        // An unknown player yields a checkpoint with no vitals and zero exhaustion.
        if (!context.TryGetPlayer(request.CharacterId, out var player))
            return new CastCostCheckpoint(null, null, 0, 0);
        var hunger = player.Entity?.GetBehavior<EntityBehaviorHunger>();
        var health = player.Entity?.GetBehavior<EntityBehaviorHealth>();
        var entity = player.Entity;
        // Without an entity, both behaviors above are null too, so this checkpoint carries null
        // vitals and zero exhaustion.
        return entity is null
            ? new CastCostCheckpoint(hunger?.Saturation, health?.Health, 0, 0)
            : new CastCostCheckpoint(
                hunger?.Saturation,
                health?.Health,
                RunicVerbalExhaustionState.GetStacks(entity),
                RunicVerbalExhaustionState.GetRecoveryProgress(entity));
    }

    /// <summary>
    /// Null checkpoint fields are skipped, so values that could not be captured keep their current
    /// values. Restored values are clamped to the current maxima: a saturation of 1500 with a
    /// MaxSaturation of 1200 is restored as 1200.
    /// </summary>
    public void Restore(CastRequest request, CastCostCheckpoint checkpoint)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        if (!context.TryGetPlayer(request.CharacterId, out var player)) return;
        if (checkpoint.Saturation is float saturation)
        {
            var hunger = player.Entity.GetBehavior<EntityBehaviorHunger>();
            if (hunger is not null)
                hunger.Saturation = Math.Clamp(saturation, 0, hunger.MaxSaturation);
        }
        if (checkpoint.Health is float health)
        {
            var bounded = player.Entity.GetBehavior<EntityBehaviorHealth>();
            if (bounded is not null)
                bounded.Health = Math.Clamp(health, 0, bounded.MaxHealth);
        }
        // Exhaustion is restored whenever an entity exists, including the zero values from a
        // checkpoint that was captured without one.
        if (player.Entity is { } entity)
            RunicVerbalExhaustionState.RestoreState(
                entity,
                checkpoint.VerbalExhaustionStacks,
                checkpoint.VerbalExhaustionRecoverySeconds);
    }
}
