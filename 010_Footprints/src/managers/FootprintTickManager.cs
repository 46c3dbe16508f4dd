/*
 * Keeps one shared list of footprint behaviors and drives all of them from a single game tick
 * listener. Register adds a behavior and, on its first call, registers a 100 ms listener on
 * Core.Api that calls GlobalStepTick on each listed behavior whose entity is alive. Unregister
 * only drops a behavior from the list. Dispose clears the list and queues removal of the listener
 * on the main thread.
 */
using Footprints.src.behaviors.client;
using System;
using System.Collections.Generic;

namespace Footprints.src.managers;

public static class FootprintTickManager
{
    private static List<EntityFootprintsBehavior> activeBehaviors = [];
    private static bool tickRegistered = false;
    private static long tickListenerId = -1;

    public static void Register(EntityFootprintsBehavior behavior)
    {
        // Behaviors without an entity or entity API are ignored, and a behavior already in the
        // list is not added twice.
        if (behavior?.entity == null || behavior.entity.Api == null) return;

        if (!activeBehaviors.Contains(behavior))
        {
            activeBehaviors.Add(behavior);
        }

        if (!tickRegistered)
        {
            tickRegistered = true;
            tickListenerId = Core.Api.Event.RegisterGameTickListener((dt) =>
                {
                    // Exceptions are logged with their stack trace and not rethrown, so the
                    // listener keeps firing on later ticks.
                    try
                    {
                        OnGlobalTick(dt);
                    }
                    catch (Exception e)
                    {
                        Core.Api.Logger.Error($"[Footprints] Error in game tick listener: {e.Message}");
                        Core.Api.Logger.Error($"[Footprints] Stack Trace: {e.StackTrace}");
                    }
                },
                100,
                0
            );
        }
    }
    public static void Unregister(EntityFootprintsBehavior behavior)
    {
        activeBehaviors.Remove(behavior);
    }

    private static void OnGlobalTick(float dt)
    {
        if (activeBehaviors.Count == 0) return;
        // Walks backward so that a behavior removed from the list during its own tick does not
        // shift the entries still to be visited.
        for (int i = activeBehaviors.Count - 1; i >= 0; i--)
        {
            EntityFootprintsBehavior? behavior = activeBehaviors[i];
            if (behavior != null && behavior.entity != null && behavior.entity.Alive)
            {
                behavior.GlobalStepTick(dt);
            }
        }
    }

    public static void Dispose()
    {
        if (tickRegistered)
        {
            tickRegistered = false;
        }

        if (tickListenerId != -1)
        {
            Core.Api.Event.EnqueueMainThreadTask(() =>
            {
                Core.Api.Event.UnregisterGameTickListener(tickListenerId);
            }, "FootprintDisposeTickManager");
        }

        activeBehaviors = [];
    }
}
