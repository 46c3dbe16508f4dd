/*
 * Filters client packets per player. TryAccept checks the connection state and payload size, then
 * charges a fixed two-second window counter for that player and packet kind. It then requires a
 * canonical GUID request ID and refuses any ID the same player sent within the last 30 seconds.
 * The window and replay state live in two in-memory dictionaries keyed by player UID, and
 * ForgetPlayer drops both for one player.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Server;

namespace RunicMagic.Network;

/// <summary>
/// Bounds request rate and provides replay protection for client‑initiated server actions.
/// </summary>
internal sealed class RunicNetworkGuard
{
    private const long WindowMilliseconds = 2000L;
    private const long ReplayRetentionMilliseconds = 30000L;
    /// <summary>
    /// Caps the remembered IDs per player. Once full, the oldest is evicted, so an ID that has been
    /// pushed out by 256 newer ones can be accepted again before 30 seconds pass.
    /// </summary>
    private const int MaximumReplayIdsPerPlayer = 256;

    private readonly Dictionary<(string PlayerUid, RunicNetworkPacketKind Kind), WindowState> windows = new();

    private readonly Dictionary<string, Dictionary<string, long>> replayIds = new(StringComparer.Ordinal);

    public bool TryAccept(IServerPlayer player, RunicNetworkPacketKind kind, string requestId, int payloadCharacters = 0)
    {
        ArgumentNullException.ThrowIfNull(player);

        if (player.ConnectionState != EnumClientState.Playing)
        {
            return false;
        }

        // payloadCharacters defaults to 0, so callers that pass no size always clear this check; a
        // negative value or one above 4096 is refused.
        if (payloadCharacters < 0 || payloadCharacters > 4096)
        {
            return false;
        }

        // TickCount64 counts milliseconds since system start and never goes backwards, so changes
        // to the wall clock do not shift windows or replay ages.
        var ticks = Environment.TickCount64;
        // The rate slot is charged before the request ID is checked, so requests with malformed
        // IDs still use up the window.
        if (!TryTakeWindowSlot(player.PlayerUID, kind, ticks))
        {
            return false;
        }

        if (requestId is null || !IsCanonicalRequestId(requestId))
        {
            return false;
        }

        // Acceptance records the ID, so repeating the identical call returns false.
        return TryRememberRequest(player.PlayerUID, requestId, ticks);
    }

    public void ForgetPlayer(string playerUid)
    {
        if (string.IsNullOrWhiteSpace(playerUid))
        {
            return;
        }

        replayIds.Remove(playerUid);
        foreach (var key in windows.Keys.Where(key => string.Equals(key.PlayerUid, playerUid, StringComparison.Ordinal)).ToArray())
        {
            windows.Remove(key);
        }
    }

    /// <summary>
    /// Only the 32-digit lowercase hex "N" form passes. An uppercase ID parses, but ToString("N")
    /// yields lowercase, so the ordinal compare fails and the ID is rejected.
    /// </summary>
    public static bool IsCanonicalRequestId(string requestId)
    {
        return requestId is not null &&
               Guid.TryParseExact(requestId, "N", out var parsed) &&
               string.Equals(parsed.ToString("N"), requestId, StringComparison.Ordinal);
    }

    private bool TryTakeWindowSlot(string playerUid, RunicNetworkPacketKind kind, long now)
    {
        var key = (playerUid, kind);
        // Kinds that are not listed fall back to 4 requests per window.
        var limit = kind switch
        {
            RunicNetworkPacketKind.Cast => 12,
            RunicNetworkPacketKind.ResearchRequest => 8,
            RunicNetworkPacketKind.ResearchUpdate => 8,
            RunicNetworkPacketKind.SpellbookSelection => 24,
            RunicNetworkPacketKind.SpellbookCast => 12,
            RunicNetworkPacketKind.ActiveEffectSnapshot => 6,
            _ => 4
        };

        // This is a fixed window, not a sliding one. With limit 12, a request at t=0 starts a
        // window and requests 2 to 12 pass. The 13th before t=2000 is refused, and any request at
        // t>=2000 restarts the count at 1.
        if (!windows.TryGetValue(key, out var state) ||
            now - state.WindowStartedMilliseconds >= WindowMilliseconds)
        {
            windows[key] = new WindowState(now, 1);
            return true;
        }

        if (state.Count >= limit)
        {
            return false;
        }

        // WindowState is a class, so incrementing through the looked-up reference updates the
        // stored entry without writing it back.
        state.Count++;
        return true;
    }

    private bool TryRememberRequest(string playerUid, string requestId, long now)
    {
        if (!replayIds.TryGetValue(playerUid, out var remembered))
        {
            remembered = new Dictionary<string, long>(StringComparer.Ordinal);
            replayIds[playerUid] = remembered;
        }

        // Expired IDs are purged only when this player gets past the window and ID checks, so an
        // idle player's entries stay until ForgetPlayer runs.
        foreach (var expired in remembered
                                .Where(pair => now - pair.Value >= ReplayRetentionMilliseconds)
                                .Select(pair => pair.Key)
                                .ToArray())
        {
            remembered.Remove(expired);
        }

        if (remembered.ContainsKey(requestId))
        {
            return false;
        }

        if (remembered.Count >= MaximumReplayIdsPerPlayer)
        {
            // Scans every entry to find the smallest timestamp; OrderBy is stable, so ties pick
            // the first in enumeration order.
            var oldest = remembered.OrderBy(pair => pair.Value).First().Key;
            remembered.Remove(oldest);
        }

        remembered[requestId] = now;
        return true;
    }

    private sealed class WindowState
    {
        public WindowState(long windowStartedMilliseconds, int count)
        {
            WindowStartedMilliseconds = windowStartedMilliseconds;
            Count = count;
        }

        public long WindowStartedMilliseconds { get; }

        public int Count { get; set; }
    }
}
