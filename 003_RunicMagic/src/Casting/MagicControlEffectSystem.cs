/*
 * Adds a runic control-effects behavior to each agent entity that lacks one as it spawns or loads,
 * by hooking the engine's entity events in Start and unhooking them in Dispose. Both events share
 * one handler.
 */
using RunicMagic.Casting.Entities;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace RunicMagic.Casting;

public sealed class MagicControlEffectSystem : ModSystem
{
    private ICoreAPI? api;

    public override double ExecuteOrder() => 0.39;

    public override void Start(ICoreAPI api)
    {
        base.Start(api);
        this.api = api;
        api.Event.OnEntitySpawn += OnEntityAvailable;
        api.Event.OnEntityLoaded += OnEntityAvailable;
    }

    public override void Dispose()
    {
        if (api is not null)
        {
            api.Event.OnEntitySpawn -= OnEntityAvailable;
            api.Event.OnEntityLoaded -= OnEntityAvailable;
        }

        api = null;
        base.Dispose();
    }

    private static void OnEntityAvailable(Entity entity)
    {
        // Skips non-agent entities and those already holding the behavior, so an entity seen by
        // both spawn and load gets only one.
        if (entity is not EntityAgent agent || agent.GetBehavior<EntityBehaviorRunicControlEffects>() is not null)
        {
            return;
        }

        var behavior = new EntityBehaviorRunicControlEffects(agent);
        agent.AddBehavior(behavior);
        // Runtime state is reset only on the server side.
        if (agent.World.Side == EnumAppSide.Server)
        {
            behavior.ResetRuntimeState();
        }
    }
}
