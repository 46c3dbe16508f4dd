/*
 * Opens one network channel, named by ChannelName, on the server and on the client, and registers
 * the same ten packet types in the same order on both sides, so any new packet must be added to
 * both lists. Other systems send through the static TrySend methods, which return false when this
 * side's channel has not been set up. They receive packets by subscribing to the static events.
 * Packets going from client to server are raised on the server only after their handler's size
 * checks pass and ServerGuard.TryAccept returns true; rejected packets are dropped without a
 * reply. Packets going from server to client are raised on the client without checks. Dispose
 * clears only the static channels, guard and events of the side or sides this instance started.
 */
using System;
using RunicMagic.Network.Messages;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RunicMagic.Network;

public sealed class MagicNetworkSystem : ModSystem
{
    /// <summary>
    /// Both sides register under this name, so it must match on server and client.
    /// </summary>
    public const string ChannelName = "runicmagic";
    /// <summary>
    /// Used only in OnResearchJournalUpdate, and only on the interpretation text.
    /// </summary>
    private const int MaximumResearchInterpretationLength = 2048;
    /// <summary>
    /// Typed as long so the token and interpretation lengths can be added without overflow before
    /// they are compared with this limit.
    /// </summary>
    private const long MaximumResearchUpdateLength = 4096;
    /// <summary>
    /// These are static so the static send methods and handlers can reach them without an instance.
    /// Each one is null before its side starts and again after Dispose.
    /// </summary>
    private static IServerNetworkChannel? ServerChannel;
    private static IClientNetworkChannel? ClientChannel;
    private static RunicNetworkGuard? ServerGuard;
    /// <summary>
    /// Records which sides this instance started, so Dispose resets only that side's statics. Both
    /// flags can be true when server and client run in one process.
    /// </summary>
    private bool loadedServer;
    private bool loadedClient;
    private ICoreServerAPI? serverApi;

    /// <summary>
    /// Server-side events are raised only from the handlers below, after validation. Client-side
    /// events are raised for every packet that arrives.
    /// </summary>
    public static event Action<IServerPlayer, CastRequestPacket>? CastRequestReceived;
    public static event Action<CastResultPacket>? CastResultReceived;
    public static event Action<IServerPlayer, ResearchJournalRequestPacket>? ResearchJournalRequestReceived;
    public static event Action<IServerPlayer, ResearchJournalUpdatePacket>? ResearchJournalUpdateReceived;
    public static event Action<ResearchJournalSnapshotPacket>? ResearchJournalSnapshotReceived;
    public static event Action<IServerPlayer, SpellbookSelectionPacket>? SpellbookSelectionReceived;
    public static event Action<IServerPlayer, SpellbookCastPacket>? SpellbookCastReceived;
    public static event Action<SpellbookPresentationSnapshotPacket>? SpellbookPresentationSnapshotReceived;
    public static event Action<IServerPlayer, ActiveEffectSnapshotRequestPacket>? ActiveEffectSnapshotRequestReceived;
    public static event Action<ActiveEffectSnapshotPacket>? ActiveEffectSnapshotReceived;

    /// <summary>
    /// Lower values start earlier, so the channel exists before MagicResearchSystem starts at 0.65.
    /// </summary>
    public override double ExecuteOrder() => 0.6;

    public override void StartServerSide(ICoreServerAPI api)
    {
        base.StartServerSide(api);
        loadedServer = true;
        serverApi = api;
        // A new guard is made on each server start. Because the handlers test for == true, a null
        // guard rejects every packet.
        ServerGuard = new RunicNetworkGuard();
        // Lets the guard drop the per-player state it keeps for a player who has left.
        api.Event.PlayerDisconnect += OnPlayerDisconnect;
        // The server attaches handlers only to the five packet types that clients send.
        ServerChannel = api.Network.RegisterChannel(ChannelName)
            .RegisterMessageType<CastRequestPacket>()
            .RegisterMessageType<CastResultPacket>()
            .RegisterMessageType<ResearchJournalRequestPacket>()
            .RegisterMessageType<ResearchJournalUpdatePacket>()
            .RegisterMessageType<ResearchJournalSnapshotPacket>()
            .RegisterMessageType<SpellbookSelectionPacket>()
            .RegisterMessageType<SpellbookCastPacket>()
            .RegisterMessageType<SpellbookPresentationSnapshotPacket>()
            .RegisterMessageType<ActiveEffectSnapshotRequestPacket>()
            .RegisterMessageType<ActiveEffectSnapshotPacket>()
            .SetMessageHandler<CastRequestPacket>(OnCastRequest)
            .SetMessageHandler<ResearchJournalRequestPacket>(OnResearchJournalRequest)
            .SetMessageHandler<ResearchJournalUpdatePacket>(OnResearchJournalUpdate)
            .SetMessageHandler<SpellbookSelectionPacket>(OnSpellbookSelection)
            .SetMessageHandler<SpellbookCastPacket>(OnSpellbookCast)
            .SetMessageHandler<ActiveEffectSnapshotRequestPacket>(OnActiveEffectSnapshotRequest);
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        base.StartClientSide(api);
        loadedClient = true;
        // The client attaches handlers only to the four packet types that the server sends.
        ClientChannel = api.Network.RegisterChannel(ChannelName)
            .RegisterMessageType<CastRequestPacket>()
            .RegisterMessageType<CastResultPacket>()
            .RegisterMessageType<ResearchJournalRequestPacket>()
            .RegisterMessageType<ResearchJournalUpdatePacket>()
            .RegisterMessageType<ResearchJournalSnapshotPacket>()
            .RegisterMessageType<SpellbookSelectionPacket>()
            .RegisterMessageType<SpellbookCastPacket>()
            .RegisterMessageType<SpellbookPresentationSnapshotPacket>()
            .RegisterMessageType<ActiveEffectSnapshotRequestPacket>()
            .RegisterMessageType<ActiveEffectSnapshotPacket>()
            .SetMessageHandler<CastResultPacket>(OnCastResult)
            .SetMessageHandler<ResearchJournalSnapshotPacket>(OnResearchJournalSnapshot)
            .SetMessageHandler<SpellbookPresentationSnapshotPacket>(OnSpellbookPresentationSnapshot)
            .SetMessageHandler<ActiveEffectSnapshotPacket>(OnActiveEffectSnapshot);
    }

    /// <summary>
    /// Returns false without sending when the client channel is missing, for example on a dedicated
    /// server or after Dispose.
    /// </summary>
    public static bool TrySendCastRequest(CastRequestPacket packet)
    {
        if (ClientChannel == null) return false;
        ClientChannel.SendPacket(packet);
        return true;
    }

    /// <summary>
    /// Sends only to the given player, not as a broadcast.
    /// </summary>
    public static bool TrySendCastResult(IServerPlayer player, CastResultPacket packet)
    {
        if (ServerChannel == null) return false;
        ServerChannel.SendPacket(packet, player);
        return true;
    }

    public static bool TrySendResearchJournalRequest(ResearchJournalRequestPacket packet)
    {
        if (ClientChannel == null) return false;
        ClientChannel.SendPacket(packet);
        return true;
    }

    public static bool TrySendResearchJournalUpdate(ResearchJournalUpdatePacket packet)
    {
        if (ClientChannel == null) return false;
        ClientChannel.SendPacket(packet);
        return true;
    }

    public static bool TrySendResearchJournalSnapshot(IServerPlayer player, ResearchJournalSnapshotPacket packet)
    {
        if (ServerChannel == null) return false;
        ServerChannel.SendPacket(packet, player);
        return true;
    }

    public static bool TrySendSpellbookSelection(SpellbookSelectionPacket packet)
    {
        if (ClientChannel == null) return false;
        ClientChannel.SendPacket(packet);
        return true;
    }

    public static bool TrySendSpellbookCast(SpellbookCastPacket packet)
    {
        if (ClientChannel == null) return false;
        ClientChannel.SendPacket(packet);
        return true;
    }

    public static bool TrySendSpellbookPresentationSnapshot(IServerPlayer player, SpellbookPresentationSnapshotPacket packet)
    {
        if (ServerChannel == null) return false;
        ServerChannel.SendPacket(packet, player);
        return true;
    }

    public static bool TrySendActiveEffectSnapshotRequest(ActiveEffectSnapshotRequestPacket packet)
    {
        if (ClientChannel == null) return false;
        ClientChannel.SendPacket(packet);
        return true;
    }

    public static bool TrySendActiveEffectSnapshot(IServerPlayer player, ActiveEffectSnapshotPacket packet)
    {
        if (ServerChannel == null) return false;
        ServerChannel.SendPacket(packet, player);
        return true;
    }

    /// <summary>
    /// Setting the events to null removes every subscriber, so systems in a later world have to
    /// subscribe again.
    /// </summary>
    public override void Dispose()
    {
        if (loadedServer)
        {
            if (serverApi is not null) serverApi.Event.PlayerDisconnect -= OnPlayerDisconnect;
            ServerChannel = null;
            ServerGuard = null;
            CastRequestReceived = null;
            ResearchJournalRequestReceived = null;
            ResearchJournalUpdateReceived = null;
            SpellbookSelectionReceived = null;
            SpellbookCastReceived = null;
            ActiveEffectSnapshotRequestReceived = null;
            serverApi = null;
            loadedServer = false;
        }
        if (loadedClient)
        {
            ClientChannel = null;
            CastResultReceived = null;
            ResearchJournalSnapshotReceived = null;
            SpellbookPresentationSnapshotReceived = null;
            ActiveEffectSnapshotReceived = null;
            loadedClient = false;
        }
        base.Dispose();
    }

    /// <summary>
    /// The token text length is passed to the guard as the payload size. A null token counts as 0.
    /// </summary>
    private static void OnCastRequest(IServerPlayer player, CastRequestPacket packet) { if (ServerGuard?.TryAccept(player, RunicNetworkPacketKind.Cast, packet.RequestId, packet.TokenText?.Length ?? 0) == true) CastRequestReceived?.Invoke(player, packet); }
    private static void OnCastResult(CastResultPacket packet) => CastResultReceived?.Invoke(packet);
    /// <summary>
    /// This request has no variable text, so the guard receives a size of 0.
    /// </summary>
    private static void OnResearchJournalRequest(IServerPlayer player, ResearchJournalRequestPacket packet) { if (ServerGuard?.TryAccept(player, RunicNetworkPacketKind.ResearchRequest, packet.RequestId, 0) == true) ResearchJournalRequestReceived?.Invoke(player, packet); }
    /// <summary>
    /// Example: token 100 characters and interpretation 2048 gives a combined 2148, which passes
    /// both limits. An interpretation of 2049 fails whatever the token length is. The cast to int
    /// is safe, because the guard is reached only once the combined length is at most 4096.
    /// </summary>
    private static void OnResearchJournalUpdate(IServerPlayer player, ResearchJournalUpdatePacket packet) { var tokenLength = packet.TokenText?.Length ?? 0; var interpretationLength = packet.Interpretation?.Length ?? 0; var combinedLength = (long)tokenLength + interpretationLength; if (interpretationLength <= MaximumResearchInterpretationLength && combinedLength <= MaximumResearchUpdateLength && ServerGuard?.TryAccept(player, RunicNetworkPacketKind.ResearchUpdate, packet.RequestId, (int)combinedLength) == true) ResearchJournalUpdateReceived?.Invoke(player, packet); }
    private static void OnResearchJournalSnapshot(ResearchJournalSnapshotPacket packet) => ResearchJournalSnapshotReceived?.Invoke(packet);
    /// <summary>
    /// SpellIndex must be 0 to 7 and the book key at most 128 characters. Because &amp;&amp;
    /// short-circuits, the guard is consulted only after these checks pass.
    /// </summary>
    private static void OnSpellbookSelection(IServerPlayer player, SpellbookSelectionPacket packet) { if (packet.SpellIndex is >= 0 and < 8 && (packet.BookIdentityKey?.Length ?? 0) <= 128 && ServerGuard?.TryAccept(player, RunicNetworkPacketKind.SpellbookSelection, packet.RequestId, packet.BookIdentityKey?.Length ?? 0) == true) SpellbookSelectionReceived?.Invoke(player, packet); }
    /// <summary>
    /// Has the same 128-character key limit as selection, but no index check.
    /// </summary>
    private static void OnSpellbookCast(IServerPlayer player, SpellbookCastPacket packet) { if ((packet.BookIdentityKey?.Length ?? 0) <= 128 && ServerGuard?.TryAccept(player, RunicNetworkPacketKind.SpellbookCast, packet.RequestId, packet.BookIdentityKey?.Length ?? 0) == true) SpellbookCastReceived?.Invoke(player, packet); }
    private static void OnSpellbookPresentationSnapshot(SpellbookPresentationSnapshotPacket packet) => SpellbookPresentationSnapshotReceived?.Invoke(packet);
    private static void OnActiveEffectSnapshotRequest(IServerPlayer player, ActiveEffectSnapshotRequestPacket packet) { if (ServerGuard?.TryAccept(player, RunicNetworkPacketKind.ActiveEffectSnapshot, packet.RequestId, 0) == true) ActiveEffectSnapshotRequestReceived?.Invoke(player, packet); }
    /// <summary>
    /// Keyed by PlayerUID, matching the player identity used elsewhere for per-player state.
    /// </summary>
    private static void OnPlayerDisconnect(IServerPlayer player) => ServerGuard?.ForgetPlayer(player.PlayerUID);
    private static void OnActiveEffectSnapshot(ActiveEffectSnapshotPacket packet) => ActiveEffectSnapshotReceived?.Invoke(packet);
}
