/*
 * Decides whether a player's harmful cast may affect a target and whether a target is weak enough
 * to be executed. A player may always hit their own entity. Hitting other players needs server PvP
 * plus the attackplayers privilege, other agents need attackcreatures, and any target that is not
 * an agent is refused.
 */
using System;
using System.Linq;
using RunicMagic.Core.Configuration;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RunicMagic.Casting.Services;

/// <summary>Server-side harmful-target permission and execution rules.</summary>
internal sealed class CastCombatTargetRules(CastWorldContext context)
{
    private ICoreServerAPI api => context.Api;

    public bool CanHarm(IServerPlayer player, Entity target)
    {
        if (target.EntityId == player.Entity.EntityId) return true;
        if (target is EntityPlayer)
        {
            return api.Server.Config.AllowPvP && player.HasPrivilege("attackplayers");
        }
        return target is EntityAgent && player.HasPrivilege("attackcreatures");
    }

    public bool CanExecuteTarget(Entity target, double maximumHealthFraction)
    {
        // For example, 12 of 40 health gives 0.3, which can be executed at a fraction of 0.3 but
        // not at 0.25. A target with any behavior named "boss", matched in any letter case, can
        // never be executed.
        if (maximumHealthFraction <= 0 || target.GetBehavior<EntityBehaviorHealth>() is not { MaxHealth: > 0 } health) return false;
        return !IsBoss(target) && health.Health / health.MaxHealth <= maximumHealthFraction;
    }

    private static bool IsBoss(Entity target)
    {
        return target.SidedProperties.Behaviors.Any(behavior =>
            string.Equals(behavior.PropertyName(), "boss", StringComparison.OrdinalIgnoreCase));
    }
}
