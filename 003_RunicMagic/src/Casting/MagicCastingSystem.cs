/*
 * Runs only on the server. It builds the casting pipeline whenever a save loads, keeps each
 * player's cast cooldowns in player mod data, and answers client cast requests. On load it takes
 * the shared registries from RunicMagicRuntime and builds the validator, executor and world
 * adapter around one CastCooldownTracker. It then publishes a CastService into
 * RunicMagicRuntime.Casting and passes PersistCooldownState to it as a callback. Cooldowns are
 * imported when a player starts playing and exported on disconnect and world save. A cast request
 * that arrives while no service is published is answered with a CasterUnavailable rejection.
 */
using System;
using System.Linq;
using RunicMagic.Casting.Configuration;
using RunicMagic.Casting.Model;
using RunicMagic.Casting.Persistence;
using RunicMagic.Casting.Services;
using RunicMagic.Color;
using RunicMagic.Core;
using RunicMagic.Core.Configuration;
using RunicMagic.Discovery.Services;
using RunicMagic.Inscription.Services;
using RunicMagic.Language.SpellSyntax;
using RunicMagic.Magic.Semantics;
using RunicMagic.Network;
using RunicMagic.Network.Messages;
using RunicMagic.WrittenSpells.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RunicMagic.Casting;

public sealed class MagicCastingSystem : ModSystem
{
    private ICoreServerAPI? serverApi;
    private CastCooldownTracker? cooldowns;
    private VintageStoryCastWorldAdapter? worldAdapter;

    /// <summary>
    /// Loads only on the server, so cooldown tracking and cast validation happen there and never on
    /// a client.
    /// </summary>
    public override bool ShouldLoad(EnumAppSide forSide) => forSide is EnumAppSide.Server;
    public override double ExecuteOrder() => 0.4;

    /// <summary>
    /// MagicNetworkSystem.CastRequestReceived is a static event, so Dispose has to detach this
    /// handler or the event would keep calling a disposed system.
    /// </summary>
    public override void StartServerSide(ICoreServerAPI api)
    {
        base.StartServerSide(api);
        serverApi = api;
        api.Event.SaveGameLoaded += OnSaveGameLoaded;
        api.Event.GameWorldSave += OnGameWorldSave;
        api.Event.PlayerNowPlaying += OnPlayerNowPlaying;
        api.Event.PlayerDisconnect += OnPlayerDisconnect;
        MagicNetworkSystem.CastRequestReceived += OnCastRequest;
    }

    /// <summary>
    /// Detaches every handler that StartServerSide attached and disposes the adapter. It also
    /// clears RunicMagicRuntime.Casting so later cast requests fall back to the CasterUnavailable
    /// reply.
    /// </summary>
    public override void Dispose()
    {
        if (serverApi is not null)
        {
            serverApi.Event.SaveGameLoaded -= OnSaveGameLoaded;
            serverApi.Event.GameWorldSave -= OnGameWorldSave;
            serverApi.Event.PlayerNowPlaying -= OnPlayerNowPlaying;
            serverApi.Event.PlayerDisconnect -= OnPlayerDisconnect;
        }
        MagicNetworkSystem.CastRequestReceived -= OnCastRequest;
        worldAdapter?.Dispose();
        worldAdapter = null;
        cooldowns = null;
        serverApi = null;
        RunicMagicRuntime.Casting = null;
        base.Dispose();
    }

    /// <summary>
    /// Rebuilds the whole pipeline on each save load. The previous adapter and published service
    /// are dropped before the dependency checks, so a missing registry throws
    /// InvalidOperationException without leaving the old service in place.
    /// </summary>
    private void OnSaveGameLoaded()
    {
        if (serverApi is null) throw new InvalidOperationException("RunicMagic casting API is unavailable.");
        worldAdapter?.Dispose();
        worldAdapter = null;
        RunicMagicRuntime.Casting = null;
        MagicAssetCatalog catalog = RunicMagicRuntime.Assets ?? throw new InvalidOperationException("RunicMagic casting assets are unavailable.");
        SemanticRegistry semantics = RunicMagicRuntime.Semantics ?? throw new InvalidOperationException("RunicMagic semantics are unavailable.");
        SpellCodec codec = RunicMagicRuntime.SpellCodec ?? throw new InvalidOperationException("RunicMagic spell codec is unavailable.");
        CharacterKnowledgeService knowledge = RunicMagicRuntime.CharacterKnowledge ?? throw new InvalidOperationException("RunicMagic character knowledge is unavailable.");
        RunicColorTargetRegistry colorTargets = RunicMagicRuntime.ColorTargets ?? throw new InvalidOperationException("RunicMagic color targets are unavailable.");
        WrittenSpellBindingRegistry bindings = RunicMagicRuntime.WrittenSpellBindings ?? throw new InvalidOperationException("RunicMagic written-spell binding registry is unavailable.");
        InscriptionRequirementRegistry requirements = RunicMagicRuntime.InscriptionRequirements ?? throw new InvalidOperationException("RunicMagic cast requirement registry is unavailable.");
        CastSemanticRegistry semanticRegistry = new(catalog.Casting, semantics);
        CastSourcePolicyRegistry policies = new(catalog.Casting.Policy);
        // A fresh tracker drops all in-memory cooldowns; per-player state comes back from mod data
        // in OnPlayerNowPlaying.
        cooldowns = new CastCooldownTracker();
        VintageStoryCastWorldAdapter adapter = new(serverApi, semanticRegistry, colorTargets);
        worldAdapter = adapter;
        CastCostCalculator calculator = new(semanticRegistry);
        CastRequirementService requirementService = new(serverApi, requirements);
        // The validator, executor and CastService share the same tracker, adapter and semantic
        // registry, so the cooldowns that are checked are the ones that get recorded.
        CastValidator validator = new(codec, knowledge, semanticRegistry, calculator, policies, cooldowns, adapter, catalog, bindings, requirementService);
        SpellExecutor executor = new(semanticRegistry, adapter);
        RunicMagicRuntime.Casting = new CastService(validator, executor, cooldowns, adapter, semanticRegistry, policies, codec, requirementService, bindings, PersistCooldownState);
        Mod.Logger.Notification("RunicMagic authoritative casting service is ready with {0} configured components; cooldowns are player-persistent.", catalog.Casting.Components.Count(item => item.Enabled));
    }

    /// <summary>
    /// Uses one timestamp for every export in a save pass, and skips players whose connection is
    /// not yet in the Playing state.
    /// </summary>
    private void OnGameWorldSave()
    {
        if (serverApi is null || cooldowns is null) return;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (IPlayer onlinePlayer in serverApi.World.AllOnlinePlayers)
            if (onlinePlayer is IServerPlayer player && player.ConnectionState == EnumClientState.Playing) PersistCooldownState(player, now);
    }

    /// <summary>
    /// Clears transient request state first. Missing or empty mod data means nothing is stored, so
    /// any in-memory cooldowns for this player are unloaded as well.
    /// </summary>
    private void OnPlayerNowPlaying(IServerPlayer player)
    {
        if (cooldowns is null) return;
        cooldowns.ClearTransientRequestState(player.PlayerUID);
        byte[] serialized = player.GetModdata("runicmagic:cast-cooldowns-v1");
        if (serialized is null || serialized.Length == 0)
        {
            cooldowns.UnloadCharacter(player.PlayerUID);
            return;
        }
        try
        {
            CastCooldownCharacterState state = CastCooldownStateSerializer.Deserialize(serialized);
            cooldowns.ImportCharacter(player.PlayerUID, state, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // Writes the imported state straight back through ExportCharacter, so the stored bytes
            // match what the tracker actually kept.
            PersistCooldownState(player, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
        catch (Exception exception)
        {
            // A failed deserialize or import drops both the in-memory and the stored state, so the
            // same bad bytes are not read on the next join. Joining still continues.
            cooldowns.UnloadCharacter(player.PlayerUID);
            player.RemoveModdata("runicmagic:cast-cooldowns-v1");
            Mod.Logger.Warning("[runicmagic] Ignoring malformed cooldown state for player {0}: {1}", player.PlayerUID, exception.Message);
        }
    }

    private void OnPlayerDisconnect(IServerPlayer player)
    {
        if (cooldowns is null) return;
        // Persisting has to come before unloading, because unloading first would leave nothing to
        // export.
        PersistCooldownState(player, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        cooldowns.UnloadCharacter(player.PlayerUID);
    }

    private void PersistCooldownState(string characterId, long nowMilliseconds)
    {
        // Nothing is written when the UID does not resolve to a server player.
        if (serverApi?.World.PlayerByUid(characterId) is IServerPlayer player) PersistCooldownState(player, nowMilliseconds);
    }

    private void PersistCooldownState(IServerPlayer player, long nowMilliseconds)
    {
        if (cooldowns is null) return;
        CastCooldownCharacterState? state = cooldowns.ExportCharacter(player.PlayerUID, nowMilliseconds);
        // A null export removes the key, so stale cooldowns cannot be restored on a later join.
        if (state is null) player.RemoveModdata("runicmagic:cast-cooldowns-v1");
        else player.SetModdata("runicmagic:cast-cooldowns-v1", CastCooldownStateSerializer.Serialize(state));
    }

    private void OnCastRequest(IServerPlayer player, CastRequestPacket packet)
    {
        // A target id of zero or less means no target. A null Casting service yields null here,
        // which the next line turns into a rejection, so a reply is always attempted.
        CastAttemptResult? result = RunicMagicRuntime.Casting?.TryCastVerbal(packet.RequestId, player.PlayerUID, packet.TokenText, packet.TargetEntityId <= 0 ? null : packet.TargetEntityId);
        result ??= CastAttemptResult.Rejected(packet.RequestId, CastAttemptStatus.CasterUnavailable, 0);
        MagicNetworkSystem.TrySendCastResult(player, CastResultPacket.From(result));
    }
}
