/*
 * Registers the journal item class on both sides. On the server it answers journal requests and
 * updates received through MagicNetworkSystem with snapshot packets. Each packet passes, in order,
 * a per-player 150 ms throttle, a request id format check and a held-journal check before the
 * character knowledge service is used. Any failure is answered with a status-only snapshot and no
 * entries. Throttle times are keyed by player UID and removed on disconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RunicMagic.Core;
using RunicMagic.Discovery.Services;
using RunicMagic.Network;
using RunicMagic.Network.Messages;
using RunicMagic.Research.Items;
using RunicMagic.Research.Model;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RunicMagic.Research;

public sealed class MagicResearchSystem : ModSystem
{
    /// <summary>
    /// Example: requests at 1000 and 1100 ms: the second is rejected. A third at 1160 is accepted,
    /// because a rejected request does not move the stored time, so the gap is measured from 1000.
    /// </summary>
    private const int MinimumRequestIntervalMilliseconds = 150;
    /// <summary>
    /// Limits only the entry list in SendSnapshot. Observations are sent without a cap.
    /// </summary>
    private const int MaximumJournalEntries = 512;
    /// <summary>
    /// Maps player UID to the elapsed milliseconds of that player's last accepted request. Requests
    /// and updates share this map, so both count against one interval.
    /// </summary>
    private readonly Dictionary<string, long> lastRequests = new(StringComparer.Ordinal);
    private ICoreServerAPI? serverApi;

    public override double ExecuteOrder() => 0.65;

    public override void Start(ICoreAPI api)
    {
        base.Start(api);
        // Runs on both sides, so the item class resolves on client and server alike.
        api.RegisterItemClass("ItemResearchJournal", typeof(ItemResearchJournal));
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        base.StartServerSide(api);
        serverApi = api;
        // MagicNetworkSystem.Dispose also clears these events, so unsubscribing here is harmless
        // if that runs first.
        MagicNetworkSystem.ResearchJournalRequestReceived += OnJournalRequest;
        MagicNetworkSystem.ResearchJournalUpdateReceived += OnJournalUpdate;
        api.Event.PlayerDisconnect += OnPlayerDisconnect;
    }

    public override void Dispose()
    {
        MagicNetworkSystem.ResearchJournalRequestReceived -= OnJournalRequest;
        MagicNetworkSystem.ResearchJournalUpdateReceived -= OnJournalUpdate;
        if (serverApi != null) serverApi.Event.PlayerDisconnect -= OnPlayerDisconnect;
        lastRequests.Clear();
        serverApi = null;
        base.Dispose();
    }

    private void OnJournalRequest(IServerPlayer player, ResearchJournalRequestPacket packet)
    {
        // The reply carries an empty id because the id has not been checked yet.
        if (!TryAcceptRequest(player.PlayerUID)) { Send(player, string.Empty, ResearchJournalNetworkStatus.RateLimited); return; }
        var requestId = CanonicalRequestId(packet.RequestId);
        if (requestId.Length == 0) { Send(player, requestId, ResearchJournalNetworkStatus.InvalidRequest); return; }
        if (!HasHeldJournal(player)) { Send(player, requestId, ResearchJournalNetworkStatus.JournalRequired); return; }
        SendSnapshot(player, requestId, ResearchJournalResponseKind.Snapshot);
    }

    private void OnJournalUpdate(IServerPlayer player, ResearchJournalUpdatePacket packet)
    {
        if (!TryAcceptRequest(player.PlayerUID)) { Send(player, string.Empty, ResearchJournalNetworkStatus.RateLimited); return; }
        var requestId = CanonicalRequestId(packet.RequestId);
        if (requestId.Length == 0) { Send(player, requestId, ResearchJournalNetworkStatus.InvalidRequest); return; }
        if (!HasHeldJournal(player)) { Send(player, requestId, ResearchJournalNetworkStatus.JournalRequired); return; }
        var knowledge = RunicMagicRuntime.CharacterKnowledge;
        // serverApi supplies the calendar time that is passed to the update.
        if (serverApi == null || knowledge == null) { Send(player, requestId, ResearchJournalNetworkStatus.ServiceUnavailable); return; }
        var result = knowledge.UpdateResearchJournal(player.PlayerUID, packet.TokenText ?? string.Empty, packet.Interpretation ?? string.Empty, serverApi.World.Calendar.TotalHours);
        // Only the three error statuses map to failures. Every other status, including Applied and
        // Deleted, counts as success, and the next switch picks the reply kind.
        var status = result.Status switch
        {
            ResearchJournalUpdateStatus.InvalidRequest => ResearchJournalNetworkStatus.InvalidRequest,
            ResearchJournalUpdateStatus.TokenNotEncountered => ResearchJournalNetworkStatus.TokenNotEncountered,
            ResearchJournalUpdateStatus.InterpretationTooLong => ResearchJournalNetworkStatus.InterpretationTooLong,
            _ => ResearchJournalNetworkStatus.Success
        };
        if (status != ResearchJournalNetworkStatus.Success) { Send(player, requestId, status); return; }
        // Any success status other than Applied or Deleted is reported as Unchanged.
        var responseKind = result.Status switch { ResearchJournalUpdateStatus.Applied => ResearchJournalResponseKind.Saved, ResearchJournalUpdateStatus.Deleted => ResearchJournalResponseKind.Deleted, _ => ResearchJournalResponseKind.Unchanged };
        SendSnapshot(player, requestId, responseKind);
    }

    private void SendSnapshot(IServerPlayer player, string requestId, ResearchJournalResponseKind responseKind)
    {
        var knowledge = RunicMagicRuntime.CharacterKnowledge;
        if (knowledge == null) { Send(player, requestId, ResearchJournalNetworkStatus.ServiceUnavailable); return; }
        // Take runs after Select, so the first 512 entries in the service's order are sent.
        var entries = knowledge.GetResearchJournal(player.PlayerUID).Select(entry => new ResearchJournalEntryPacket { TokenText = entry.TokenText, Interpretation = entry.Interpretation, DiscoveryTier = entry.DiscoveryTier }).Take(MaximumJournalEntries).ToList();
        var observations = knowledge.GetResearchObservations(player.PlayerUID).Select(observation => new ResearchJournalObservationPacket { TokenText = observation.TokenText, DiscoveryTier = observation.DiscoveryTier }).ToList();
        MagicNetworkSystem.TrySendResearchJournalSnapshot(player, new ResearchJournalSnapshotPacket { RequestId = requestId, Status = (int)ResearchJournalNetworkStatus.Success, ResponseKind = (int)responseKind, Entries = entries, Observations = observations });
    }

    /// <summary>
    /// Error replies leave Entries and Observations at the packet's defaults and use the Snapshot
    /// response kind.
    /// </summary>
    private static void Send(IServerPlayer player, string requestId, ResearchJournalNetworkStatus status) => MagicNetworkSystem.TrySendResearchJournalSnapshot(player, new ResearchJournalSnapshotPacket { RequestId = requestId, Status = (int)status, ResponseKind = (int)ResearchJournalResponseKind.Snapshot });

    private bool TryAcceptRequest(string characterId)
    {
        // A local copy keeps the null check and the later use on the same value.
        var api = serverApi;
        if (api == null) return false;
        var now = api.World.ElapsedMilliseconds;
        // Uses server elapsed time, not the in-game calendar, so the interval is in real
        // milliseconds.
        if (lastRequests.TryGetValue(characterId, out var previous) && now - previous < MinimumRequestIntervalMilliseconds) return false;
        lastRequests[characterId] = now;
        return true;
    }

    private static bool HasHeldJournal(IServerPlayer player)
    {
        var slot = player.InventoryManager.ActiveHotbarSlot;
        // A missing stack compares null with 1 and fails. A stack of two journals also fails. The
        // class, domain and path must all match.
        return slot.Itemstack?.StackSize == 1 && slot.Itemstack.Collectible is ItemResearchJournal && string.Equals(slot.Itemstack.Collectible.Code?.Domain, "runicmagic", StringComparison.Ordinal) && string.Equals(slot.Itemstack.Collectible.Code?.Path, "research-journal", StringComparison.Ordinal);
    }

    private static string CanonicalRequestId(string? requestId)
    {
        var candidate = requestId ?? string.Empty;
        // Round-tripping means only lowercase 32-digit hex passes. An uppercase or hyphenated id
        // returns empty, and empty is treated as an invalid request.
        return Guid.TryParseExact(candidate, "N", out var guid) && string.Equals(guid.ToString("N"), candidate, StringComparison.Ordinal) ? candidate : string.Empty;
    }

    /// <summary>
    /// Removing the entry lets a player who reconnects send a request right away.
    /// </summary>
    private void OnPlayerDisconnect(IServerPlayer player) => lastRequests.Remove(player.PlayerUID);
}
