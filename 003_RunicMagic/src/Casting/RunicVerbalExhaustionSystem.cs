/*
 * Tracks verbal-cast exhaustion stacks on players and makes starvation damage harsher while they
 * last. A server tick listener runs once a second and hands the elapsed time to the static state
 * helper for each living player who is in play. The helper drains stacks over time while the
 * player still has saturation, and AddOverdrawStack raises the stack count. Stacks and recovery
 * progress are kept in both Attributes and WatchedAttributes. A Harmony prefix on ReceiveDamage
 * scales internal hunger damage by a per-stack multiplier taken from the enabled "verbal" source
 * policy.
 */
using System;
using System.Linq;
using HarmonyLib;
using RunicMagic.Core;
using RunicMagic.Core.Configuration;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RunicMagic.Casting;

public sealed class RunicVerbalExhaustionSystem : ModSystem
{
    private ICoreServerAPI? serverApi;
    private long tickListenerId = -1;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;
    public override double ExecuteOrder() => 0.407;

    public override void StartServerSide(ICoreServerAPI api)
    {
        base.StartServerSide(api);
        serverApi = api;
        tickListenerId = api.Event.RegisterGameTickListener(OnServerTick, 1000);
    }

    public override void Dispose()
    {
        if (serverApi is not null && tickListenerId >= 0)
        {
            serverApi.Event.UnregisterGameTickListener(tickListenerId);
        }

        tickListenerId = -1;
        serverApi = null;
        base.Dispose();
    }

    private void OnServerTick(float deltaTime)
    {
        // Skips the whole pass when there is no enabled verbal policy or when the policy turns
        // stacks off with a maximum of zero or less.
        if (serverApi is null || !RunicVerbalExhaustionState.TryGetPolicy(out var policy) || policy is null || policy.ExhaustionMaximumStacks <= 0)
        {
            return;
        }

        foreach (var player in serverApi.World.AllOnlinePlayers)
        {
            // Only connected players who are fully playing and whose entity is alive recover, so
            // dead or loading players keep their stacks and progress unchanged.
            if (player is IServerPlayer serverPlayer && serverPlayer.ConnectionState == EnumClientState.Playing && serverPlayer.Entity is { Alive: true } entity)
            {
                RunicVerbalExhaustionState.AdvanceRecovery(entity, deltaTime, policy);
            }
        }
    }
}

internal static class RunicVerbalExhaustionState
{
    internal const string StacksAttribute = "runicmagic:verbalExhaustionStacks";
    private const string RecoveryProgressAttribute = "runicmagic:verbalExhaustionRecoverySeconds";

    /// <summary>
    /// Picks the first enabled source whose name is exactly "verbal" with a case-sensitive match,
    /// and returns false when assets are not loaded or no source matches.
    /// </summary>
    internal static bool TryGetPolicy(out CastSourcePolicyDefinition? policy) =>
        (policy = RunicMagicRuntime.Assets?.Casting.Policy.Sources.FirstOrDefault(source =>
            source.Enabled && string.Equals(source.Source, "verbal", StringComparison.Ordinal))) is not null;

    internal static int GetStacks(EntityPlayer entity)
    {
        var watched = entity.WatchedAttributes.GetInt(StacksAttribute);
        // The local Attributes value takes precedence, and the watched value is only the default
        // used when the local one is absent. Negative values read as zero.
        return Math.Max(0, entity.Attributes.GetInt(StacksAttribute, watched));
    }

    internal static void AddOverdrawStack(EntityPlayer entity, CastSourcePolicyDefinition policy)
    {
        if (policy.ExhaustionMaximumStacks <= 0) return;
        // Caps the count at the policy maximum and resets recovery progress to 0, so each overdraw
        // restarts the recovery timer. With a maximum of 3 and a current count of 3, the count
        // stays at 3.
        WriteState(entity, Math.Min(policy.ExhaustionMaximumStacks, GetStacks(entity) + 1), 0);
    }

    internal static void AdvanceRecovery(EntityPlayer entity, float deltaTime, CastSourcePolicyDefinition policy)
    {
        var stacks = GetStacks(entity);
        if (stacks <= 0) return;
        var hunger = entity.GetBehavior<EntityBehaviorHunger>();
        // Recovery needs a hunger behavior with positive maximum saturation, and the player must
        // not be starving right now.
        if (hunger is not { MaxSaturation: > 0 }) return;
        if (hunger.Saturation <= 0 || policy.ExhaustionRecoverySecondsPerStack <= 0) return;

        var progress = GetRecoveryProgress(entity) + Math.Max(0, deltaTime);
        var interval = policy.ExhaustionRecoverySecondsPerStack;
        // With an interval of 30, stored progress of 25 and a delta of 1, progress becomes 26 and
        // no stack is removed. If the sum is 59, one stack is removed and 29 carries over. A large
        // delta can remove several stacks in one call.
        while (stacks > 0 && progress >= interval)
        {
            progress -= (float)interval;
            stacks--;
        }

        // Clearing also zeroes any leftover progress.
        if (stacks <= 0) Clear(entity);
        else WriteState(entity, stacks, progress);
    }

    internal static float GetHungerDamageMultiplier(EntityPlayer entity)
    {
        if (!TryGetPolicy(out var policy) || policy is null) return 1;
        var stacks = Math.Clamp(GetStacks(entity), 0, policy.ExhaustionMaximumStacks);
        // The multiplier list is indexed by stacks minus 1, so entry 0 applies at one stack. A
        // count of zero, or a count beyond the list length, gives 1. Values below 1 are raised to
        // 1, so exhaustion never lowers damage.
        if (stacks <= 0 || stacks > policy.ExhaustionHungerDamageMultipliers.Count) return 1;
        return (float)Math.Max(1, policy.ExhaustionHungerDamageMultipliers[stacks - 1]);
    }

    internal static float GetRecoveryProgress(EntityPlayer entity)
    {
        var watched = entity.WatchedAttributes.GetFloat(RecoveryProgressAttribute);
        return Math.Max(0, entity.Attributes.GetFloat(RecoveryProgressAttribute, watched));
    }

    internal static void RestoreState(EntityPlayer entity, int stacks, float recoveryProgress) =>
        WriteState(entity, stacks, recoveryProgress);

    /// <summary>
    /// Writes both the local Attributes and the WatchedAttributes, then marks the watched paths
    /// dirty so the change is sent out.
    /// </summary>
    private static void WriteState(EntityPlayer entity, int stacks, float progress)
    {
        stacks = Math.Max(0, stacks);
        progress = Math.Max(0, progress);
        entity.Attributes.SetInt(StacksAttribute, stacks);
        entity.Attributes.SetFloat(RecoveryProgressAttribute, progress);
        entity.WatchedAttributes.SetInt(StacksAttribute, stacks);
        entity.WatchedAttributes.SetFloat(RecoveryProgressAttribute, progress);
        entity.WatchedAttributes.MarkPathDirty(StacksAttribute);
        entity.WatchedAttributes.MarkPathDirty(RecoveryProgressAttribute);
    }

    private static void Clear(EntityPlayer entity) => WriteState(entity, 0, 0);
}

[HarmonyPatch(typeof(EntityAgent), nameof(EntityAgent.ReceiveDamage))]
internal static class RunicVerbalExhaustionHungerDamagePatch
{
    [HarmonyPrefix]
    private static void Prefix(EntityAgent __instance, DamageSource damageSource, ref float damage)
    {
        // Runs before the damage is applied, only on the server, and only for players taking
        // internal hunger damage greater than zero.
        if (__instance.World.Side != EnumAppSide.Server || __instance is not EntityPlayer player ||
            damageSource.Source != EnumDamageSource.Internal ||
            damageSource.Type != EnumDamageType.Hunger ||
            damage <= 0) return;
        damage *= RunicVerbalExhaustionState.GetHungerDamageMultiplier(player);
    }
}
