/*
 * Keeps a server player's runic effects (control, shield, poison, light, ignite) across saves,
 * disconnects and reconnects, and answers client requests for remaining effect times. On world
 * save and on disconnect, CapturePlayer reads the live effects into the in-memory map keyed by
 * player UID, and PersistPlayerSnapshot copies that entry into the player's own moddata. On world
 * save the whole map is also written to world save data as a recovery backup. When a player starts
 * playing, their moddata is preferred over that backup, and RestorePlayer reapplies the snapshot
 * after a short delay. Delayed callbacks are tracked so Dispose can cancel any still pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RunicMagic.Casting.Entities;
using RunicMagic.Casting.Persistence;
using RunicMagic.Core;
using RunicMagic.Network;
using RunicMagic.Network.Messages;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RunicMagic.Casting;

public sealed class RunicActiveEffectPersistenceSystem : ModSystem
{
    /// <summary>
    /// Pending snapshots keyed by player UID; entries leave when restored, when a capture finds
    /// nothing, or after each world save writes them out.
    /// </summary>
    private RunicActiveEffectStoreState state = new();
    private ICoreServerAPI? serverApi;
    /// <summary>
    /// Ids of callbacks still waiting to fire; each callback removes its own id, and Dispose
    /// unregisters the rest.
    /// </summary>
    private readonly HashSet<long> delayedCallbackIds = new();

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;
    public override double ExecuteOrder() => 0.405;

    public override void StartServerSide(ICoreServerAPI api)
    {
        base.StartServerSide(api);
        serverApi = api;
        api.Event.SaveGameLoaded += OnSaveGameLoaded;
        api.Event.GameWorldSave += OnGameWorldSave;
        api.Event.PlayerDisconnect += OnPlayerDisconnect;
        api.Event.PlayerNowPlaying += OnPlayerNowPlaying;
        MagicNetworkSystem.ActiveEffectSnapshotRequestReceived += OnActiveEffectSnapshotRequest;
    }

    /// <summary>
    /// The network event is static, so it must be unsubscribed here or it keeps this instance
    /// reachable after unload; state is reset so a later load starts empty.
    /// </summary>
    public override void Dispose()
    {
        if (serverApi is not null)
        {
            serverApi.Event.SaveGameLoaded -= OnSaveGameLoaded;
            serverApi.Event.GameWorldSave -= OnGameWorldSave;
            serverApi.Event.PlayerDisconnect -= OnPlayerDisconnect;
            serverApi.Event.PlayerNowPlaying -= OnPlayerNowPlaying;
            MagicNetworkSystem.ActiveEffectSnapshotRequestReceived -= OnActiveEffectSnapshotRequest;
            foreach (long callbackId in delayedCallbackIds) serverApi.Event.UnregisterCallback(callbackId);
            delayedCallbackIds.Clear();
        }

        serverApi = null;
        state = new RunicActiveEffectStoreState();
        base.Dispose();
    }

    /// <summary>
    /// A missing blob gives an empty map, and a blob that cannot be deserialized is logged and
    /// replaced with an empty map so loading goes on.
    /// </summary>
    private void OnSaveGameLoaded()
    {
        if (serverApi is null) return;
        byte[]? data = serverApi.WorldManager.SaveGame.GetData("runicmagic:active-effects");
        try
        {
            state = data is null ? new RunicActiveEffectStoreState() : RunicActiveEffectStateSerializer.Deserialize(data);
        }
        catch (Exception ex)
        {
            state = new RunicActiveEffectStoreState();
            Mod.Logger.Warning("[runicmagic] Ignoring unreadable active-effect save data: {0}", ex.Message);
        }

        Mod.Logger.Notification("RunicMagic loaded frozen active-effect state for {0} characters.", state.Players.Count);
    }

    /// <summary>
    /// Only players in the Playing state are captured. Their entries are written into the world
    /// backup and then dropped from memory in the finally block, even if storing fails. Entries for
    /// players not captured here stay in memory and are stored again.
    /// </summary>
    private void OnGameWorldSave()
    {
        if (serverApi is null) return;
        var managedPlayers = new List<string>();
        foreach (IPlayer player in serverApi.World.AllOnlinePlayers)
        {
            if (player is not IServerPlayer serverPlayer || serverPlayer.ConnectionState != EnumClientState.Playing) continue;
            CapturePlayer(serverPlayer);
            PersistPlayerSnapshot(serverPlayer);
            managedPlayers.Add(serverPlayer.PlayerUID);
        }

        try { StoreState(); }
        catch (Exception ex) { Mod.Logger.Warning("[runicmagic] Could not checkpoint the active-effect world recovery backup: {0}", ex.Message); }
        finally { foreach (string uid in managedPlayers) state.Players.Remove(uid); }
    }

    /// <summary>
    /// Disconnect captures and persists without removing the in-memory entry, so the next world
    /// save still includes it in the backup.
    /// </summary>
    private void OnPlayerDisconnect(IServerPlayer player)
    {
        CapturePlayer(player);
        PersistPlayerSnapshot(player);
    }

    /// <summary>
    /// Moddata is loaded first so it can replace a backup entry. The restore waits 100 ms and looks
    /// the player up again by UID, so it is skipped if they left or stopped playing during the
    /// delay.
    /// </summary>
    private void OnPlayerNowPlaying(IServerPlayer player)
    {
        if (serverApi is null) return;
        LoadPlayerOwnedSnapshot(player);
        if (!state.Players.ContainsKey(player.PlayerUID)) return;

        string playerUid = player.PlayerUID;
        RegisterTrackedCallback(() =>
        {
            if (serverApi?.World.PlayerByUid(playerUid) is IServerPlayer currentPlayer && currentPlayer.ConnectionState == EnumClientState.Playing)
                RestorePlayer(currentPlayer);
        }, 100);
    }

    /// <summary>
    /// A missing or dead entity clears the pending entry, so effects are never carried over from a
    /// dead character. A capture that finds no active effect also removes the entry and never
    /// stores an empty snapshot.
    /// </summary>
    private void CapturePlayer(IServerPlayer player)
    {
        EntityPlayer? entity = player.Entity;
        if (entity is null || !entity.Alive)
        {
            state.Players.Remove(player.PlayerUID);
            return;
        }

        long now = entity.World.ElapsedMilliseconds;
        var snapshot = new RunicPlayerEffectState();
        RunicControlEffectState? control = FindControlEffects(entity)?.CapturePersistentState();
        snapshot.Control = control;
        RunicShieldEffectState? shield = FindShield(entity)?.CapturePersistentState();
        snapshot.Shield = shield;
        snapshot.Poison = CapturePoison(entity, now);
        snapshot.Light = CaptureLight(entity, now);
        snapshot.Ignite = CaptureIgnite(entity, now);

        if (snapshot.IsEmpty) state.Players.Remove(player.PlayerUID);
        else state.Players[player.PlayerUID] = snapshot;
    }

    /// <summary>
    /// An empty stored snapshot deletes both the moddata and the map entry. Unreadable moddata is
    /// deleted and logged, and the code falls through to rewrite moddata from the backup entry, or
    /// remove it if there is none.
    /// </summary>
    private void LoadPlayerOwnedSnapshot(IServerPlayer player)
    {
        byte[]? data = player.GetModdata("runicmagic:active-effects-v1");
        if (data is { Length: > 0 })
        {
            try
            {
                RunicPlayerEffectState snapshot = RunicActiveEffectStateSerializer.DeserializePlayer(data, player.PlayerUID);
                if (snapshot.IsEmpty) { player.RemoveModdata("runicmagic:active-effects-v1"); state.Players.Remove(player.PlayerUID); }
                else state.Players[player.PlayerUID] = snapshot;
                return;
            }
            catch (Exception ex)
            {
                player.RemoveModdata("runicmagic:active-effects-v1");
                Mod.Logger.Warning("[runicmagic] Player-owned active-effect state for {0} was unreadable; falling back to the world recovery snapshot: {1}", player.PlayerUID, ex.Message);
            }
        }

        // Fall back to the world recovery snapshot.
        PersistPlayerSnapshot(player);
    }

    /// <summary>
    /// A missing, null or empty entry deletes the player's moddata, so stale moddata cannot be
    /// restored later.
    /// </summary>
    private void PersistPlayerSnapshot(IServerPlayer player)
    {
        if (!state.Players.TryGetValue(player.PlayerUID, out RunicPlayerEffectState? snapshot) || snapshot is null || snapshot.IsEmpty)
        {
            player.RemoveModdata("runicmagic:active-effects-v1");
            return;
        }

        player.SetModdata("runicmagic:active-effects-v1", RunicActiveEffectStateSerializer.SerializePlayer(player.PlayerUID, snapshot));
    }

    /// <summary>
    /// The entry and moddata are cleared only after every part applies. If any part throws, the
    /// error is logged and the snapshot stays pending, though parts applied before the throw remain
    /// in place.
    /// </summary>
    private void RestorePlayer(IServerPlayer player)
    {
        if (serverApi is null || !state.Players.TryGetValue(player.PlayerUID, out RunicPlayerEffectState? snapshot)) return;
        EntityPlayer? entity = player.Entity;
        if (entity is null || !entity.Alive) return;

        try
        {
            if (snapshot.Control is { } control) GetOrCreateControlEffects(entity).RestorePersistentState(control);
            if (snapshot.Shield is { } shield) GetOrCreateShield(entity).RestorePersistentState(shield);
            if (snapshot.Poison is { } poison) RestorePoison(entity, poison);
            if (snapshot.Light is { } light) RestoreLight(entity, light);
            if (snapshot.Ignite is { } ignite) RestoreIgnite(entity, ignite);
            state.Players.Remove(player.PlayerUID);
            player.RemoveModdata("runicmagic:active-effects-v1");
            // Pushes remaining durations to the client right after a restore, without a client
            // request id.
            SendPresentationSnapshot(player, string.Empty);
        }
        catch (Exception ex)
        {
            Mod.Logger.Error("[runicmagic] Could not restore active effects for player {0}: {1}", player.PlayerUID, ex);
        }
    }

    private void OnActiveEffectSnapshotRequest(IServerPlayer player, ActiveEffectSnapshotRequestPacket packet)
    {
        // The request id from the packet is echoed back so the client can match the reply.
        if (serverApi is null || player.Entity is not { Alive: true }) return;
        SendPresentationSnapshot(player, packet.RequestId);
    }

    private void SendPresentationSnapshot(IServerPlayer player, string requestId)
    {
        if (serverApi is null || player.Entity is not { Alive: true } entity) return;
        long now = entity.World.ElapsedMilliseconds;
        // Shield time counts only while the shieldActive flag is set. Hits are clamped to 0..128
        // and reported as 0 whenever no shield time remains.
        long shieldRemaining = entity.WatchedAttributes.GetBool("runicmagic:shieldActive", false) ? GetRemainingMilliseconds(entity, "runicmagic:shieldExpiresAtMs", now) : 0;
        var snapshot = new ActiveEffectSnapshotPacket
        {
            RequestId = requestId ?? string.Empty,
            LightRemainingMilliseconds = GetRemainingMilliseconds(entity, "runicmagic:lightExpiresAtMs", now),
            HasteRemainingMilliseconds = GetRemainingMilliseconds(entity, "runicmagic:hasteExpiresAtMs", now),
            LevitateRemainingMilliseconds = GetRemainingMilliseconds(entity, "runicmagic:levitateExpiresAtMs", now),
            ColdSlowRemainingMilliseconds = GetRemainingMilliseconds(entity, "runicmagic:coldSlowExpiresAtMs", now),
            StunRemainingMilliseconds = GetRemainingMilliseconds(entity, "runicmagic:stunExpiresAtMs", now),
            RootRemainingMilliseconds = GetRemainingMilliseconds(entity, "runicmagic:rootExpiresAtMs", now),
            WaterBreathingRemainingMilliseconds = GetRemainingMilliseconds(entity, "runicmagic:waterBreathingExpiresAtMs", now),
            PoisonRemainingMilliseconds = GetRemainingMilliseconds(entity, "runicmagic:poisonExpiresAtMs", now),
            ShieldRemainingMilliseconds = shieldRemaining,
            ShieldHits = shieldRemaining > 0 ? Math.Clamp(entity.WatchedAttributes.GetInt("runicmagic:shieldHits", 0), 0, 128) : 0,
        };
        MagicNetworkSystem.TrySendActiveEffectSnapshot(player, snapshot);
    }

    private static long GetRemainingMilliseconds(EntityPlayer entity, string attribute, long now) =>
        BoundedRemainingFromExpiry(entity.WatchedAttributes.GetDouble(attribute), now);

    /// <summary>
    /// Non-finite expiries and expiries at or before now give 0. Otherwise the value is rounded and
    /// capped at the hard limit, e.g. expiry 15000 with now 10000 gives 5000.
    /// </summary>
    private static long BoundedRemainingFromExpiry(double expiresAt, long now)
    {
        if (!double.IsFinite(expiresAt)) return 0;
        double remaining = expiresAt - now;
        return remaining <= 0 ? 0 : (long)Math.Round(Math.Min(remaining, RunicHardLimits.MaximumPersistentEffectDurationMilliseconds));
    }

    /// <summary>
    /// Among the DoT entries with this effect type and ticks left, the one with the largest Damage
    /// × TicksLeft is kept.
    /// </summary>
    private static RunicPoisonEffectState? CapturePoison(EntityPlayer entity, long now)
    {
        EntityBehaviorHealth? health = entity.GetBehavior<EntityBehaviorHealth>();
        DamageOverTimeEffect? effect = health?.ActiveDoTEffects
            .Where(effect => effect.EffectType == 1380994889 && effect.TicksLeft > 0)
            .OrderByDescending(effect => effect.Damage * effect.TicksLeft)
            .FirstOrDefault();
        if (effect is null) return null;

        // Tick duration is at least 1 ms. Time to the next tick is clamped into [0, tickDuration];
        // e.g. tick 1000, previous tick at 9400, now 10000 gives 600 elapsed and 400 remaining.
        long tickDuration = Math.Max(1, (long)Math.Round(effect.TickDuration.TotalMilliseconds));
        long previousTick = (long)Math.Round(effect.PreviousTickTime.TotalMilliseconds);
        long elapsedSinceTick = Math.Max(0, now - previousTick);
        long remainingUntilNextTick = Math.Clamp(tickDuration - elapsedSinceTick, 0, tickDuration);
        return new RunicPoisonEffectState
        {
            DamageTier = effect.DamageTier,
            DamagePerTick = effect.Damage,
            TicksLeft = effect.TicksLeft,
            TickDurationMilliseconds = tickDuration,
            RemainingUntilNextTickMilliseconds = remainingUntilNextTick,
        };
    }

    /// <summary>
    /// Colour and brightness come from the persist attributes, not the watched ones. Without a
    /// positive brightness or remaining time nothing is captured, and brightness is clamped to
    /// 1..31.
    /// </summary>
    private static RunicLightEffectState? CaptureLight(EntityPlayer entity, long now)
    {
        long remaining = GetRemainingMilliseconds(entity, "runicmagic:lightExpiresAtMs", now);
        int brightness = entity.Attributes.GetInt("runicmagic:persistLightBrightness");
        if (remaining <= 0 || brightness <= 0) return null;
        return new RunicLightEffectState
        {
            RemainingMilliseconds = remaining,
            Hue = (byte)Math.Clamp(entity.Attributes.GetInt("runicmagic:persistLightHue", 42), 0, 255),
            Saturation = (byte)Math.Clamp(entity.Attributes.GetInt("runicmagic:persistLightSaturation", 2), 0, 255),
            Brightness = (byte)Math.Clamp(brightness, 1, 31),
        };
    }

    /// <summary>
    /// Ignite is captured only while the entity is burning and the persisted expiry is still ahead
    /// of now.
    /// </summary>
    private static RunicIgniteEffectState? CaptureIgnite(EntityPlayer entity, long now)
    {
        long remaining = BoundedRemainingFromExpiry(entity.Attributes.GetDouble("runicmagic:persistIgniteExpiresAtMs"), now);
        return entity.IsOnFire && remaining > 0 ? new RunicIgniteEffectState { RemainingMilliseconds = remaining } : null;
    }

    /// <summary>
    /// Snapshots with non-positive damage, ticks or tick duration are ignored.
    /// </summary>
    private void RestorePoison(EntityPlayer entity, RunicPoisonEffectState poison)
    {
        if (serverApi is null || poison.DamagePerTick <= 0 || poison.TicksLeft <= 0 || poison.TickDurationMilliseconds <= 0) return;
        if (entity.GetBehavior<EntityBehaviorHealth>() is not { } health) return;

        // Existing entries of this effect type are removed first, so the restored poison replaces
        // rather than stacks.
        health.ActiveDoTEffects.RemoveAll(effect => effect.EffectType == 1380994889);
        long tickDuration = Math.Max(1, poison.TickDurationMilliseconds);
        int ticksLeft = Math.Max(1, poison.TicksLeft);
        float totalDamage = poison.DamagePerTick * ticksLeft;
        int damageIndex = health.ApplyDoTEffect(EnumDamageSource.Player, EnumDamageType.Poison, Math.Clamp(poison.DamageTier, 0, 5), totalDamage, TimeSpan.FromMilliseconds(checked(tickDuration * ticksLeft)), ticksLeft, 1380994889);
        // The entry at the returned index gets the saved per-tick damage and tick length written
        // back, so it matches the captured values.
        DamageOverTimeEffect damageEffect = health.ActiveDoTEffects[damageIndex];
        damageEffect.Damage = poison.DamagePerTick;
        damageEffect.TickDuration = TimeSpan.FromMilliseconds(tickDuration);
        long remainingUntilNextTick = Math.Clamp(poison.RemainingUntilNextTickMilliseconds, 0, tickDuration);
        long elapsedSinceTick = tickDuration - remainingUntilNextTick;
        // PreviousTickTime is backdated so the next tick lands after the saved remainder; e.g.
        // tick 1000 and remainder 400 gives now − 600.
        damageEffect.PreviousTickTime = TimeSpan.FromMilliseconds(entity.World.ElapsedMilliseconds - elapsedSinceTick);

        // Full remaining time is the partial tick plus whole ticks after it; e.g. 400 + 1000 × (3
        // − 1) = 2400 ms for three ticks left.
        long remainingDuration = checked(remainingUntilNextTick + tickDuration * Math.Max(0, ticksLeft - 1));
        long poisonExpiresAt = checked(entity.World.ElapsedMilliseconds + remainingDuration);
        entity.WatchedAttributes.SetDouble("runicmagic:poisonExpiresAtMs", poisonExpiresAt);
        entity.WatchedAttributes.MarkPathDirty("runicmagic:poisonExpiresAtMs");
        SchedulePoisonMarkerClear(entity.EntityId, poisonExpiresAt, remainingDuration);
    }

    /// <summary>
    /// callbackId is assigned before the callback can run (delay at least 1 ms), so the closure
    /// removes the right id. A null serverApi at fire time means the system was disposed, and the
    /// action is skipped.
    /// </summary>
    private void RegisterTrackedCallback(Action action, int delayMilliseconds)
    {
        if (serverApi is null) return;
        long callbackId = 0;
        callbackId = serverApi.Event.RegisterCallback(_ =>
        {
            delayedCallbackIds.Remove(callbackId);
            if (serverApi is null) return;
            action();
        }, Math.Max(1, delayMilliseconds));
        delayedCallbackIds.Add(callbackId);
    }

    /// <summary>
    /// The clear runs 750 ms after the expected expiry, with the delay clamped to 1..int.MaxValue.
    /// </summary>
    private void SchedulePoisonMarkerClear(long targetEntityId, long expectedExpiry, long delay)
    {
        if (serverApi is null) return;
        int scheduledDelay = checked((int)Math.Min(int.MaxValue, Math.Max(1, delay + 750)));
        RegisterTrackedCallback(() =>
        {
            if (serverApi?.World.GetEntityById(targetEntityId) is not { } entity) return;
            double current = entity.WatchedAttributes.GetDouble("runicmagic:poisonExpiresAtMs");
            // The marker is cleared only if it is still positive and not later than the expiry set
            // here, so a newer poison with a later expiry keeps its marker.
            if (!(current > 0 && current <= expectedExpiry)) return;
            entity.WatchedAttributes.SetDouble("runicmagic:poisonExpiresAtMs", 0);
            entity.WatchedAttributes.MarkPathDirty("runicmagic:poisonExpiresAtMs");
        }, scheduledDelay);
    }

    /// <summary>
    /// The light is a separate carrier entity spawned near the target. Old carriers are expired
    /// first so a restore never leaves two lights on one target.
    /// </summary>
    private void RestoreLight(EntityPlayer target, RunicLightEffectState lightState)
    {
        if (serverApi is null || lightState.RemainingMilliseconds <= 0 || lightState.Brightness == 0) return;
        EntityProperties? properties = serverApi.World.GetEntityType(RunicLightSystem.LightEntityCode);
        if (properties is null || serverApi.World.ClassRegistry.CreateEntity(properties) is not EntityRunicLight light) return;

        ExpireExistingLightCarriers(target);
        // Duration is capped at int.MaxValue ms before the absolute expiry is computed.
        long duration = Math.Min(int.MaxValue, lightState.RemainingMilliseconds);
        long expiresAt = checked(serverApi.World.ElapsedMilliseconds + duration);
        light.World = target.World;
        light.Configure(target.EntityId, expiresAt, lightState.Hue, lightState.Saturation, lightState.Brightness);
        // The carrier spawns at 0.55 × the selection box height, at least 0.5, or 0.8 without a
        // box; e.g. height 1.85 gives about 1.02.
        light.Pos.SetPosWithDimension(target.Pos.XYZ.AddCopy(0, Math.Max(0.5, target.SelectionBox?.YSize * 0.55 ?? 0.8), 0));
        serverApi.World.SpawnEntity(light);

        // The persist attributes and the carrier id are written back so a later capture or expiry
        // sees this light; the watched expiry feeds the client snapshot.
        target.Attributes.SetInt("runicmagic:persistLightHue", lightState.Hue);
        target.Attributes.SetInt("runicmagic:persistLightSaturation", lightState.Saturation);
        target.Attributes.SetInt("runicmagic:persistLightBrightness", lightState.Brightness);
        target.Attributes.SetLong("runicmagic:persistLightCarrierEntityId", light.EntityId);
        target.WatchedAttributes.SetDouble("runicmagic:lightExpiresAtMs", expiresAt);
        target.WatchedAttributes.MarkPathDirty("runicmagic:lightExpiresAtMs");
    }

    /// <summary>
    /// Candidates are the stored carrier id plus runic lights within 3 blocks that target this
    /// entity. Each is checked again by id and target before it is killed, since the stored id may
    /// now point elsewhere.
    /// </summary>
    private void ExpireExistingLightCarriers(EntityPlayer target)
    {
        if (serverApi is null) return;
        var carrierIds = new HashSet<long>();
        long stored = target.Attributes.GetLong("runicmagic:persistLightCarrierEntityId");
        if (stored > 0) carrierIds.Add(stored);
        foreach (Entity candidate in serverApi.World.GetEntitiesAround(target.Pos.XYZ, 3f, 3f, loadedEntity => loadedEntity is EntityRunicLight loadedLight && loadedLight.TargetEntityId == target.EntityId))
            carrierIds.Add(candidate.EntityId);

        foreach (long carrierId in carrierIds)
        {
            if (serverApi.World.GetEntityById(carrierId) is EntityRunicLight carrier && carrier.TargetEntityId == target.EntityId)
                carrier.Die(EnumDespawnReason.Expire);
        }

        target.Attributes.SetLong("runicmagic:persistLightCarrierEntityId", 0L);
    }

    /// <summary>
    /// Remaining time is capped at 12000. OnFireBeginTotalMs is backdated by the difference, so the
    /// burn has that much time left; e.g. 5000 remaining sets the start to now − 7000.
    /// </summary>
    private static void RestoreIgnite(EntityPlayer target, RunicIgniteEffectState ignite)
    {
        if (ignite.RemainingMilliseconds <= 0) return;
        int durationTicks = checked((int)Math.Min(12000L, ignite.RemainingMilliseconds));
        target.Ignite();
        // If Ignite did not set the entity on fire, nothing is backdated or persisted.
        if (!target.IsOnFire) return;

        target.OnFireBeginTotalMs = target.World.ElapsedMilliseconds - (12000 - durationTicks);
        target.Attributes.SetDouble("runicmagic:persistIgniteExpiresAtMs", target.World.ElapsedMilliseconds + durationTicks);
    }

    /// <summary>
    /// Falls back to scanning the sided behavior list when GetBehavior returns null.
    /// </summary>
    private static EntityBehaviorRunicControlEffects? FindControlEffects(EntityAgent target) =>
        target.GetBehavior<EntityBehaviorRunicControlEffects>() ??
        target.SidedProperties.Behaviors.OfType<EntityBehaviorRunicControlEffects>().FirstOrDefault();

    private static EntityBehaviorRunicControlEffects GetOrCreateControlEffects(EntityAgent target)
    {
        if (FindControlEffects(target) is { } existing) return existing;
        var behavior = new EntityBehaviorRunicControlEffects(target);
        target.AddBehavior(behavior);
        return behavior;
    }

    private static EntityBehaviorRunicShield? FindShield(EntityAgent target) =>
        target.GetBehavior<EntityBehaviorRunicShield>() ??
        target.SidedProperties.Behaviors.OfType<EntityBehaviorRunicShield>().FirstOrDefault();

    /// <summary>
    /// A new shield is added and placed first in the sided behavior list. CacheServerBehaviors is
    /// called after the reorder, and an existing shield is returned unchanged in its current
    /// position.
    /// </summary>
    private static EntityBehaviorRunicShield GetOrCreateShield(EntityAgent target)
    {
        if (FindShield(target) is { } existing) return existing;
        var behavior = new EntityBehaviorRunicShield(target);
        target.AddBehavior(behavior);

        // Move the shield to the front of the behavior list.
        List<EntityBehavior> behaviors = target.SidedProperties.Behaviors;
        behaviors.Remove(behavior);
        behaviors.Insert(0, behavior);
        target.CacheServerBehaviors();
        return behavior;
    }

    /// <summary>
    /// Writes the whole in-memory map under the world key that OnSaveGameLoaded reads.
    /// </summary>
    private void StoreState()
    {
        if (serverApi is null) return;
        serverApi.WorldManager.SaveGame.StoreData("runicmagic:active-effects", RunicActiveEffectStateSerializer.Serialize(state));
    }
}
