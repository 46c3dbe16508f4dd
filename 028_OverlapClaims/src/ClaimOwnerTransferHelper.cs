/*
 * Implements a two-phase hand-over of a land claim tree to another online player in a Vintage
 * Story server mod. First, the caller's loaded claim is remembered per player, from highlight or
 * load contexts. Next, the "/land claim changeowner" handler validates the target against
 * root-count and volume allowances and stores a pending transfer. Around the original land save, a
 * prepare step writes the new owner into the claim being edited and records the previous owner. An
 * after-save step then re-validates against fresh claim data, rewrites ownership across the
 * canonical root subtree, strips the old owner's permissions and resyncs all clients. All shared
 * state lives in three case-insensitive dictionaries keyed by the acting player's UID, and owner
 * fields are found and written by reflection on member names.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace OverlapClaims
{
    /// <summary>
    /// Static helper: every dictionary below is shared by all callers and threads, and each entry
    /// belongs to one acting player UID.
    /// </summary>
    internal static class ClaimOwnerTransferHelper
    {
        /// <summary>
        /// Created by the command handler once validation passes and read by the prepare step. It
        /// is removed on failure, on a successful save, or when the player loads a different claim.
        /// </summary>
        private sealed class PendingOwnerTransfer
        {
            public required string ClaimKey { get; init; }
            public required string NewOwnerUid { get; init; }
            public required string NewOwnerName { get; init; }
            public required long OperationId { get; init; }
            public required long OperationStartedAt { get; init; }
        }

        /// <summary>
        /// Built just before the save runs. It keeps the previous owner so the edited claim can be
        /// put back if any later step fails. EditingClaim is set only when that claim's owner was
        /// actually rewritten.
        /// </summary>
        private sealed class PreparedSaveTransfer
        {
            public required string ClaimKey { get; init; }
            public required string ActingPlayerUid { get; init; }
            public required string PreviousOwnerUid { get; init; }
            public required string PreviousOwnerName { get; init; }
            public required string NewOwnerUid { get; init; }
            public required string NewOwnerName { get; init; }
            public required long OperationId { get; init; }
            public required long OperationStartedAt { get; init; }
            public LandClaim EditingClaim { get; init; }
        }

        /// <summary>
        /// Compares objects by identity, so visited sets track instances even when a type overrides
        /// Equals or GetHashCode; the reflective walks below use it as a cycle guard.
        /// </summary>
        private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();

            public bool Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                // Returns the identity hash, which matches the ReferenceEquals test in Equals.
                return RuntimeHelpers.GetHashCode(obj);
            }
        }

        /// <summary>
        /// Last claim key each player loaded or highlighted; OrdinalIgnoreCase makes UIDs that
        /// differ only in letter case share one entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> LoadedClaimKeyByPlayerUid =
 new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// At most one pending transfer per acting player; a new command for the same player
        /// overwrites the previous one.
        /// </summary>
        private static readonly ConcurrentDictionary<string, PendingOwnerTransfer> PendingTransfersByPlayerUid =
 new ConcurrentDictionary<string, PendingOwnerTransfer>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Filled by the prepare step and taken out by the after-save step, which pairs one save's
        /// before and after calls per player.
        /// </summary>
        private static readonly ConcurrentDictionary<string, PreparedSaveTransfer> PreparedTransfersByPlayerUid =
 new ConcurrentDictionary<string, PreparedSaveTransfer>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only ever advanced through Interlocked in NextChangeOwnerOperationId; the values serve
        /// to correlate log lines of one operation.
        /// </summary>
        private static long ChangeOwnerOperationSequence;

        private static long NextChangeOwnerOperationId()
        {
            // Atomic increment, so concurrent commands never share an id; the first id handed out
            // is 1.
            return System.Threading.Interlocked.Increment(ref ChangeOwnerOperationSequence);
        }

        private static long ElapsedSince(long startedAt)
        {
            return OverlapClaimsModSystem.ElapsedMilliseconds(startedAt);
        }

        public static void RegisterCommand(ICoreServerAPI api)
        {
            // Timing start is used only for the registration log line.
            long startedAt = OverlapClaimsModSystem.StartTiming();
            try
            {
                // Reuses the existing "land" root and its "claim" subcommand when present, so
                // changeowner is attached under the server's own command tree rather than a second
                // copy.
                var land = api.ChatCommands.GetOrCreate("land");
                IChatCommand claim = land.AllSubcommands.TryGetValue("claim", out var existingClaim)
                    ? existingClaim
                    : land.BeginSubCommand("claim");
                // Makes repeated registration a no-op, since adding the same subcommand twice
                // would clash.
                if (claim.AllSubcommands.ContainsKey("changeowner"))
                {
                    OverlapClaimsModSystem.DeepDebug("/land claim changeowner already registered, skipping duplicate registration");
                    return;
                }

                // Unparsed hands the handler the rest of the line, so names containing spaces
                // reach ExtractNewOwnerName whole. Only the "chat" privilege is required here;
                // claim ownership is checked inside OnChangeOwnerCommand.
                claim
                    .BeginSubCommand("changeowner")
                    .WithDescription(ModText.Get("overlapclaims.changeowner.command-description"))
                    .WithArgs(api.ChatCommands.Parsers.Unparsed("newowner"))
                    .RequiresPlayer()
                    .RequiresPrivilege("chat")
                    .HandleWith(OnChangeOwnerCommand)
                    .EndSubCommand();

                OverlapClaimsModSystem.Log(OverlapClaimsModSystem.AppendElapsed("Registered command /land claim changeowner", startedAt));
            }
            catch (Exception ex)
            {
                // Registration errors are only logged; the command is then simply not available.
                OverlapClaimsModSystem.Warn("RegisterCommand error: " + ex.Message);
            }
        }

        public static void RecordLoadedClaimForPlayer(string playerUid, LandClaim claim)
        {
            // Called when a claim gets highlighted; it performs the same bookkeeping as
            // CaptureLoadedClaimFromLoadContext, but with the player and claim already known.
            long startedAt = OverlapClaimsModSystem.StartTiming();
            try
            {
                // Blank UID or null claim leaves both dictionaries untouched.
                if (string.IsNullOrWhiteSpace(playerUid) || claim == null)
                {
                    return;
                }

                string claimKey = ClaimIdentityHelper.GetClaimKey(claim);
                if (string.IsNullOrWhiteSpace(claimKey))
                {
                    return;
                }

                // The last load wins: this overwrites whatever key the player had loaded before.
                LoadedClaimKeyByPlayerUid[playerUid] = claimKey;
                // A pending transfer for another claim is dropped so it can never be applied to
                // the newly loaded one. Example: pending for key id:5 and the player loads id:9,
                // so the pending entry is removed; loading id:5 again keeps it.
                if (PendingTransfersByPlayerUid.TryGetValue(playerUid, out var pending) && !string.Equals(pending.ClaimKey, claimKey, StringComparison.Ordinal))
                {
                    PendingTransfersByPlayerUid.TryRemove(playerUid, out _);
                }

                OverlapClaimsModSystem.DeepDebug(OverlapClaimsModSystem.AppendElapsed("CHANGEOWNER load capture from highlight: player=" + playerUid + ", claim=" + claimKey, startedAt));
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the calling load or highlight path
                // continues unaffected.
                OverlapClaimsModSystem.Warn("RecordLoadedClaimForPlayer error: " + ex.Message);
            }
        }

        public static void CaptureLoadedClaimFromLoadContext(object cmdLandInstance, object[] args)
        {
            long startedAt = OverlapClaimsModSystem.StartTiming();
            try
            {
                // The acting player is taken from the argument array; without a server player with
                // a UID nothing is recorded.
                var player = ExtractServerPlayer(args);
                if (player == null || string.IsNullOrWhiteSpace(player.PlayerUID))
                {
                    return;
                }

                string playerUid = player.PlayerUID;
                // Sources are tried in order: a LandClaim passed directly in args, then
                // loaded/current/highlighted members on the command instance or on args, then the
                // player's own current or highlighted claim member.
                var claim = TryExtractClaimFromArgs(args) ?? ResolveLoadedClaimFromRuntimeFast(cmdLandInstance, args) ?? ResolveLoadedClaimFromPlayerSelection(player);
                if (claim == null)
                {
                    OverlapClaimsModSystem.DeepDebug("CHANGEOWNER load capture skipped: loaded claim unresolved for player=" + playerUid);
                    return;
                }

                // The key, not the object, is stored, so later lookups find the live instance in
                // whatever claim list is current.
                string claimKey = ClaimIdentityHelper.GetClaimKey(claim);
                if (string.IsNullOrWhiteSpace(claimKey))
                {
                    OverlapClaimsModSystem.DeepDebug("CHANGEOWNER load capture skipped: loaded claim key unresolved for player=" + playerUid);
                    return;
                }

                LoadedClaimKeyByPlayerUid[player.PlayerUID] = claimKey;
                // Same rule as in RecordLoadedClaimForPlayer: switching to another claim cancels a
                // pending transfer for the old one.
                if (PendingTransfersByPlayerUid.TryGetValue(player.PlayerUID, out var pending)
                    && !string.Equals(pending.ClaimKey, claimKey, StringComparison.Ordinal))
                {
                    PendingTransfersByPlayerUid.TryRemove(player.PlayerUID, out _);
                }

                OverlapClaimsModSystem.DeepDebug(OverlapClaimsModSystem.AppendElapsed("CHANGEOWNER load capture: player=" + playerUid + ", claim=" + claimKey, startedAt));
            }
            catch (Exception ex)
            {
                OverlapClaimsModSystem.Warn("CaptureLoadedClaimFromLoadContext error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first argument that is a LandClaim, or null when args is null or holds none.
        /// </summary>
        private static LandClaim TryExtractClaimFromArgs(object[] args)
        {
            if (args == null)
            {
                return null;
            }

            foreach (var arg in args)
            {
                if (arg is LandClaim claim)
                {
                    return claim;
                }
            }

            return null;
        }

        private static LandClaim ResolveLoadedClaimFromRuntimeFast(object cmdLandInstance, object[] args)
        {
            // A claim passed as an argument wins over anything found by reflection.
            var fromArgs = TryExtractClaimFromArgs(args);
            if (fromArgs != null)
            {
                return fromArgs;
            }

            // Falls back to reading claim-holding members by name, without scanning the full claim
            // list.
            return ResolveLoadedClaimFromRuntimeWithoutClaimList(cmdLandInstance, args);
        }

        private static LandClaim ResolveLoadedClaimFromPlayerSelection(IServerPlayer player)
        {
            try
            {
                // Tries the player object's current and highlighted claim members in both name
                // casings; any reflection error yields null.
                return (ReflectionCacheHelper.GetMemberValue(player, "CurrentClaim")
                        ?? ReflectionCacheHelper.GetMemberValue(player, "currentClaim")
                        ?? ReflectionCacheHelper.GetMemberValue(player, "HighlightedClaim")
                        ?? ReflectionCacheHelper.GetMemberValue(player, "highlightedClaim")) as LandClaim;
            }
            catch
            {
                return null;
            }
        }

        private static LandClaim ResolveLoadedClaimFromRuntimeWithoutClaimList(object cmdLandInstance, object[] args)
        {
            try
            {
                // The command instance is checked before the arguments, so its loaded claim takes
                // precedence.
                if (cmdLandInstance != null)
                {
                    // The ?? chain takes the first non-null member value; only a LandClaim value
                    // survives the final cast.
                    var fromInstance = (ReflectionCacheHelper.GetMemberValue(cmdLandInstance, "loadedClaim")
                        ?? ReflectionCacheHelper.GetMemberValue(cmdLandInstance, "LoadedClaim")
                        ?? ReflectionCacheHelper.GetMemberValue(cmdLandInstance, "currentClaim")
                        ?? ReflectionCacheHelper.GetMemberValue(cmdLandInstance, "CurrentClaim")
                        ?? ReflectionCacheHelper.GetMemberValue(cmdLandInstance, "highlightedClaim")
                        ?? ReflectionCacheHelper.GetMemberValue(cmdLandInstance, "HighlightedClaim")) as LandClaim;

                    if (fromInstance != null)
                    {
                        return fromInstance;
                    }
                }

                if (args != null)
                {
                    // Each non-null argument is probed with the same member names; the first
                    // LandClaim found is returned.
                    foreach (var arg in args)
                    {
                        if (arg == null)
                        {
                            continue;
                        }

                        var fromArg = (ReflectionCacheHelper.GetMemberValue(arg, "loadedClaim")
                            ?? ReflectionCacheHelper.GetMemberValue(arg, "LoadedClaim")
                            ?? ReflectionCacheHelper.GetMemberValue(arg, "currentClaim")
                            ?? ReflectionCacheHelper.GetMemberValue(arg, "CurrentClaim")
                            ?? ReflectionCacheHelper.GetMemberValue(arg, "highlightedClaim")
                            ?? ReflectionCacheHelper.GetMemberValue(arg, "HighlightedClaim")) as LandClaim;

                        if (fromArg != null)
                        {
                            return fromArg;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Runs before the original save for the acting player. It does nothing unless a pending
        /// transfer exists and no prepared entry is waiting, which keeps a repeated call from
        /// overwriting the first preparation.
        /// </summary>
        public static void TryPrepareSaveTransferBeforeCommit(object cmdLandInstance, object[] args)
        {
            long startedAt = OverlapClaimsModSystem.StartTiming();
            try
            {
                IServerPlayer player = ExtractServerPlayer(args);
                if (player == null || string.IsNullOrWhiteSpace(player.PlayerUID))
                {
                    return;
                }

                string playerUid = player.PlayerUID;
                // The pending entry is read but not removed here; it stays until the after-save
                // step succeeds or a failure clears it.
                if (!PendingTransfersByPlayerUid.TryGetValue(player.PlayerUID, out var pending) || pending == null)
                {
                    return;
                }

                // Only one prepared transfer per player; a second call before the after-save step
                // leaves the first one unchanged.
                if (PreparedTransfersByPlayerUid.ContainsKey(player.PlayerUID))
                {
                    return;
                }

                long ownerLookupStartedAt = OverlapClaimsModSystem.StartTiming();
                // The target is looked up again by UID, then by name, because it may have
                // reconnected or left since the command ran.
                var newOwner = TryFindOnlineServerPlayerByUid(pending.NewOwnerUid)
                    ?? TryFindOnlineServerPlayerByName(pending.NewOwnerName);
                long ownerLookupElapsed = OverlapClaimsModSystem.ElapsedMilliseconds(ownerLookupStartedAt);

                // If the target is offline the pending transfer is cancelled and the player is
                // told, before any claim is touched.
                if (newOwner == null)
                {
                    OverlapClaimsModSystem.DeepDebug($"CHANGEOWNER save prepare fail: new owner offline for player={playerUid}, target={pending.NewOwnerUid}, ownerLookupMs={ownerLookupElapsed}");
                    FailPendingTransfer(player.PlayerUID, player);
                    return;
                }

                // This is the claim object the land command is editing, possibly a child or
                // intermediate node rather than the root stored in pending.ClaimKey.
                LandClaim editingClaim = ResolveLoadedClaimFromRuntimeFast(cmdLandInstance, args) ?? ResolveLoadedClaimFromPlayerSelection(player);
                // The previous owner is read before TrySetClaimOwner overwrites it;
                // RevertPreparedEditingClaim needs these values.
                string previousOwnerUid = editingClaim != null ? ClaimReflectionHelper.TryGetOwnerUid(editingClaim) : null;
                string previousOwnerName = editingClaim != null ? TryGetOwnerName(editingClaim) : null;
                bool editedLoadedClaim = false;

                if (editingClaim != null)
                {
                    // Live player values are preferred, with the values stored at command time as
                    // fallback.
                    editedLoadedClaim = TrySetClaimOwner(editingClaim, newOwner.PlayerUID ?? pending.NewOwnerUid, newOwner.PlayerName ?? pending.NewOwnerName);
                }

                // Indexer assignment replaces any stale prepared entry for this player.
                PreparedTransfersByPlayerUid[player.PlayerUID] = new PreparedSaveTransfer
                {
                    ClaimKey = pending.ClaimKey,
                    ActingPlayerUid = player.PlayerUID,
                    PreviousOwnerUid = previousOwnerUid,
                    PreviousOwnerName = previousOwnerName,
                    NewOwnerUid = newOwner.PlayerUID ?? pending.NewOwnerUid,
                    NewOwnerName = newOwner.PlayerName ?? pending.NewOwnerName,
                    OperationId = pending.OperationId,
                    OperationStartedAt = pending.OperationStartedAt,
                    EditingClaim = editedLoadedClaim ? editingClaim : null
                };

                OverlapClaimsModSystem.DeepDebug($"CHANGEOWNER save prepare success: op={pending.OperationId}, player={playerUid}, target={pending.NewOwnerUid}, claim={pending.ClaimKey}, ownerLookupMs={ownerLookupElapsed}, editedLoadedClaim={editedLoadedClaim}, phaseElapsedMs={OverlapClaimsModSystem.ElapsedMilliseconds(startedAt)}, sinceOpStartMs={ElapsedSince(pending.OperationStartedAt)}");
            }
            catch (Exception ex)
            {
                // On exception no prepared entry may exist, in which case the after-save step
                // returns early and the pending entry stays.
                OverlapClaimsModSystem.Warn("TryPrepareSaveTransferBeforeCommit error: " + ex.Message);
            }
        }

        /// <summary>
        /// Completes the transfer after the original save. Every failure path reverts the prepared
        /// editing claim and cancels the pending transfer with a chat message. The steps run in
        /// order: result check, claim list, root resolution, online target, re-validation, subtree
        /// build, owner rewrite, permission cleanup, then resync.
        /// </summary>
        public static void HandleSaveAfterCommit(object cmdLandInstance, object[] args, ref TextCommandResult __result)
        {
            try
            {
                IServerPlayer player = ExtractServerPlayer(args);
                if (player == null || string.IsNullOrWhiteSpace(player.PlayerUID))
                {
                    return;
                }

                var playerUid = player.PlayerUID;
                // TryRemove consumes the prepared entry up front, so each save's preparation is
                // used at most once whatever happens below.
                if (!PreparedTransfersByPlayerUid.TryRemove(player.PlayerUID, out var prepared) || prepared == null)
                {
                    return;
                }

                // A null result, Error or NoSuchCommand counts as a failed save; any other status
                // continues with the transfer.
                if (__result == null || __result.Status == EnumCommandStatus.Error || __result.Status == EnumCommandStatus.NoSuchCommand)
                {
                    RevertPreparedEditingClaim(prepared);
                    FailPendingTransfer(player.PlayerUID, player);
                    OverlapClaimsModSystem.Log($"CHANGEOWNER save aborted: op={prepared.OperationId}, original save failed for player={playerUid}, sinceOpStartMs={ElapsedSince(prepared.OperationStartedAt)}");
                    return;
                }

                var api = OverlapClaimsModSystem.ServerApi;
                if (api == null)
                {
                    RevertPreparedEditingClaim(prepared);
                    FailPendingTransfer(player.PlayerUID, player);
                    return;
                }

                // The client sync cache snapshot is preferred; a null or empty snapshot falls back
                // to the hierarchy resolver's cached list.
                var allClaims = ClaimClientSyncCacheHelper.GetAllClaimsSnapshot();
                if (allClaims == null || allClaims.Count == 0)
                {
                    allClaims = ClaimHierarchyResolverHelper.GetAllClaimsCached(api);
                }

                if (allClaims == null || allClaims.Count == 0)
                {
                    RevertPreparedEditingClaim(prepared);
                    FailPendingTransfer(player.PlayerUID, player);
                    return;
                }

                LandClaim rootClaim = null;
                // Key resolution also tries the sync cache first and only then searches allClaims.
                if (!ClaimClientSyncCacheHelper.TryResolveClaimByKey(prepared.ClaimKey, out rootClaim))
                {
                    rootClaim = ResolveClaimByKey(prepared.ClaimKey, allClaims);
                }

                // Re-normalizes to the canonical root, since the save may have split or merged
                // nodes since the command ran; a null root yields null here.
                rootClaim = ResolveCanonicalRootClaim(rootClaim, allClaims);
                if (rootClaim == null)
                {
                    RevertPreparedEditingClaim(prepared);
                    FailPendingTransfer(player.PlayerUID, player);
                    return;
                }

                // The target must still be online at commit time; going offline between command
                // and save aborts here.
                var newOwner = TryFindOnlineServerPlayerByUid(prepared.NewOwnerUid)
                    ?? TryFindOnlineServerPlayerByName(prepared.NewOwnerName);

                if (newOwner == null)
                {
                    RevertPreparedEditingClaim(prepared);
                    FailPendingTransfer(player.PlayerUID, player);
                    return;
                }

                long validateStartedAt = OverlapClaimsModSystem.StartTiming();
                // silentMode leaves the error text empty, so the player always receives the
                // limit-exceeded message when this final check fails.
                if (!ValidateTransfer(rootClaim, newOwner, allClaims, out var lateValidateError, true))
                {
                    OverlapClaimsModSystem.Log($"CHANGEOWNER save final revalidation failed after fresh world snapshot: player={playerUid}, target={prepared.NewOwnerUid}, claim={prepared.ClaimKey}, validateMs={OverlapClaimsModSystem.ElapsedMilliseconds(validateStartedAt)}");
                    RevertPreparedEditingClaim(prepared);
                    FailPendingTransfer(player.PlayerUID, player, ModText.Get("overlapclaims.changeowner.limit-exceeded"));
                    return;
                }
                long validateElapsedMs = OverlapClaimsModSystem.ElapsedMilliseconds(validateStartedAt);

                long applyStartedAt = OverlapClaimsModSystem.StartTiming();
                long transferResolveStartedAt = OverlapClaimsModSystem.StartTiming();
                // Transfer from a freshly resolved canonical root, never from a possibly split or intermediate subtree.
                List<LandClaim> transferClaims = BuildTransferClaimSet(rootClaim, allClaims);
                long transferResolveElapsedMs = OverlapClaimsModSystem.ElapsedMilliseconds(transferResolveStartedAt);
                OverlapClaimsModSystem.DeepDebug($"CHANGEOWNER transfer subtree resolved: root={ClaimIdentityHelper.GetClaimKey(rootClaim)}, claims={transferClaims.Count}, elapsedMs={transferResolveElapsedMs}");

                // The owner captured from the editing claim is preferred. Otherwise the root's
                // owner is read now, which is still the old owner because nothing has been applied
                // yet.
                string previousRootOwnerUid = prepared.PreviousOwnerUid
                    ?? ClaimReflectionHelper.TryGetOwnerUid(rootClaim);
                string previousRootOwnerName = prepared.PreviousOwnerName
                    ?? TryGetOwnerName(rootClaim);

                long applyTransferStartedAt = OverlapClaimsModSystem.StartTiming();
                // The editing claim argument is null here; only the subtree claims are rewritten,
                // and a single failed claim makes the whole call return false.
                if (!ApplyOwnerTransfer(transferClaims, newOwner, null))
                {
                    RevertPreparedEditingClaim(prepared);
                    FailPendingTransfer(player.PlayerUID, player);
                    return;
                }
                long applyTransferElapsedMs = OverlapClaimsModSystem.ElapsedMilliseconds(applyTransferStartedAt);

                long transferCleanupStartedAt = OverlapClaimsModSystem.StartTiming();
                // Runs after the owner rewrite, and only strips entries for the previous owner,
                // never for the new one.
                RemoveOldOwnerPermissionsFromTransferredClaims(transferClaims, rootClaim, previousRootOwnerUid, previousRootOwnerName, prepared.NewOwnerUid);
                long transferCleanupElapsedMs = OverlapClaimsModSystem.ElapsedMilliseconds(transferCleanupStartedAt);

                long syncStartedAt = OverlapClaimsModSystem.StartTiming();
                // After the original save finishes, rebuild claim caches from the committed world state
                // and push the new state to every online client.
                ResendUpdatedClaimStateToAllOnlinePlayers(cmdLandInstance, rootClaim);
                long syncElapsedMs = OverlapClaimsModSystem.ElapsedMilliseconds(syncStartedAt);

                // After the full refresh and sync above, the save refresh flags are reset and
                // command-scoped caches cleared in ClaimOverlapContext.
                ClaimOverlapContext.PendingSaveRefreshAndSync = false;
                ClaimOverlapContext.SuppressNextSaveRefreshAndSync = true;
                ClaimOverlapContext.ClearCommandScopedCaches();
                // The root's key becomes the player's loaded claim, so a later changeowner
                // resolves the same root.
                LoadedClaimKeyByPlayerUid[player.PlayerUID] = ClaimIdentityHelper.GetClaimKey(rootClaim);
                // On success the pending transfer is removed only here.
                PendingTransfersByPlayerUid.TryRemove(player.PlayerUID, out _);

                OverlapClaimsModSystem.Log($"CHANGEOWNER save success: op={prepared.OperationId}, player={playerUid}, target={prepared.NewOwnerUid}, claim={prepared.ClaimKey}, validateMs={validateElapsedMs}, transferResolveMs={transferResolveElapsedMs}, applyTransferMs={applyTransferElapsedMs}, cleanupMs={transferCleanupElapsedMs}, syncMs={syncElapsedMs}, totalElapsedMs={OverlapClaimsModSystem.ElapsedMilliseconds(applyStartedAt)}, sinceOpStartMs={ElapsedSince(prepared.OperationStartedAt)}");
            }
            catch (Exception ex)
            {
                // The prepared entry was already removed at the start, so if a pending entry is
                // still present a later save prepares again from it.
                OverlapClaimsModSystem.Warn("HandleSaveAfterCommit error: " + ex.Message);
            }
        }

        /// <summary>
        /// Validates only and records a pending transfer; no claim changes until the player saves.
        /// </summary>
        private static TextCommandResult OnChangeOwnerCommand(TextCommandCallingArgs args)
        {
            try
            {
                long commandStartedAt = OverlapClaimsModSystem.StartTiming();
                // The id is drawn before any check, so failed attempts also use up a number.
                long operationId = NextChangeOwnerOperationId();
                IServerPlayer player = ExtractServerPlayer(args);
                if (player == null || string.IsNullOrWhiteSpace(player.PlayerUID))
                {
                    return TextCommandResult.Error(ModText.Get("overlapclaims.player-only"));
                }

                string playerUid = player.PlayerUID;

                string rawNewOwner = ExtractNewOwnerName(args);
                if (string.IsNullOrWhiteSpace(rawNewOwner))
                {
                    return TextCommandResult.Error(ModText.Get("overlapclaims.changeowner.owner-required"));
                }

                var api = OverlapClaimsModSystem.ServerApi;
                if (api == null)
                {
                    return TextCommandResult.Error(ModText.Get("overlapclaims.server-api-unavailable"));
                }

                long claimsStartedAt = OverlapClaimsModSystem.StartTiming();
                List<LandClaim> allClaims = ClaimHierarchyResolverHelper.GetAllClaimsCached(api);
                long loadClaimsElapsedMs = OverlapClaimsModSystem.ElapsedMilliseconds(claimsStartedAt);
                if (allClaims == null || allClaims.Count == 0)
                {
                    return TextCommandResult.Error(ModText.Get("overlapclaims.claims-unavailable"));
                }

                long resolveStartedAt = OverlapClaimsModSystem.StartTiming();
                // The remembered loaded claim is tried first; a numeric index among the caller's
                // own claims is the fallback.
                LandClaim rootClaim = ResolveLoadedClaimForPlayer(player.PlayerUID, allClaims)
                    ?? TryResolveClaimFromCallingArgs(args, allClaims);
                // ResolveLoadedClaimForPlayer may return a cached canonical root, so this maps it
                // to the live root instance in allClaims.
                rootClaim = rootClaim == null ? null : ResolveCanonicalRootClaim(rootClaim, allClaims);
                long resolveElapsedMs = OverlapClaimsModSystem.ElapsedMilliseconds(resolveStartedAt);
                if (rootClaim == null)
                {
                    return TextCommandResult.Error(ModText.Get("overlapclaims.changeowner.load-parent-first"));
                }

                long ownerLookupStartedAt = OverlapClaimsModSystem.StartTiming();
                // The target is matched by exact name, ignoring case, among online players only.
                IServerPlayer newOwner = TryFindOnlineServerPlayerByName(rawNewOwner);
                long ownerLookupElapsedMs = OverlapClaimsModSystem.ElapsedMilliseconds(ownerLookupStartedAt);
                if (newOwner == null)
                {
                    // A failed lookup also drops any earlier pending transfer, so a stale target
                    // cannot be applied by the next save.
                    PendingTransfersByPlayerUid.TryRemove(player.PlayerUID, out _);
                    return TextCommandResult.Error(ModText.Get("overlapclaims.changeowner.new-owner-must-be-online"));
                }

                // The caller must own the canonical root; owning only a child node fails with the
                // same message as having no root loaded.
                if (!string.Equals(ClaimReflectionHelper.TryGetOwnerUid(rootClaim), player.PlayerUID, StringComparison.OrdinalIgnoreCase))
                {
                    return TextCommandResult.Error(ModText.Get("overlapclaims.changeowner.load-parent-first"));
                }

                long validateStartedAt = OverlapClaimsModSystem.StartTiming();
                // Non-silent mode returns a localized reason that is shown to the caller directly.
                if (!ValidateTransfer(rootClaim, newOwner, allClaims, out var validateError, false))
                {
                    PendingTransfersByPlayerUid.TryRemove(player.PlayerUID, out _);
                    return TextCommandResult.Error(validateError);
                }
                long validateElapsedMs = OverlapClaimsModSystem.ElapsedMilliseconds(validateStartedAt);

                string claimKey = ClaimIdentityHelper.GetClaimKey(rootClaim);
                // Storing the key again ties the pending transfer to this exact root, so
                // RecordLoadedClaimForPlayer keeps it while the same claim stays loaded.
                LoadedClaimKeyByPlayerUid[player.PlayerUID] = claimKey;
                PendingTransfersByPlayerUid[player.PlayerUID] = new PendingOwnerTransfer
                {
                    ClaimKey = claimKey,
                    NewOwnerUid = newOwner.PlayerUID,
                    NewOwnerName = newOwner.PlayerName,
                    OperationId = operationId,
                    OperationStartedAt = commandStartedAt
                };

                // The sum covers only the measured phases; sinceCommandEnterMs in the log also
                // covers the time between them.
                long prepareElapsedMs = loadClaimsElapsedMs + resolveElapsedMs + ownerLookupElapsedMs + validateElapsedMs;
                OverlapClaimsModSystem.DeepDebug($"CHANGEOWNER prepared: op={operationId}, player={playerUid}, claim={claimKey}, target={newOwner.PlayerUID}, claimsMs={loadClaimsElapsedMs}, resolveMs={resolveElapsedMs}, newOwnerLookupMs={ownerLookupElapsedMs}, validateMs={validateElapsedMs}, elapsedMs={prepareElapsedMs}, sinceCommandEnterMs={ElapsedSince(commandStartedAt)}");
                return TextCommandResult.Success(ModText.Get("overlapclaims.changeowner.ready-to-save"));
            }
            catch (Exception ex)
            {
                OverlapClaimsModSystem.Warn("OnChangeOwnerCommand error: " + ex.Message);
                // Unexpected errors give a generic prepare-error reply and leave the pending
                // dictionary as it was.
                return TextCommandResult.Error(ModText.Get("overlapclaims.changeowner.prepare-error"));
            }
        }

        private static string ExtractNewOwnerName(TextCommandCallingArgs args)
        {
            try
            {
                // PopAll consumes the remaining raw text; if that is blank or throws, the first
                // parsed argument is used instead.
                string rawArgs = args.RawArgs?.PopAll();
                if (!string.IsNullOrWhiteSpace(rawArgs))
                {
                    // Surrounding quotes are stripped, so "Some Player" and Some Player select the
                    // same target.
                    return TrimQuotes(rawArgs);
                }
            }
            catch
            {
            }

            try
            {
                if (args.ArgCount > 0)
                {
                    var value = args[0] as string;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return TrimQuotes(value);
                    }
                }
            }
            catch
            {
            }

            // An empty result makes the command reply with owner-required.
            return string.Empty;
        }

        private static bool ValidateTransfer(LandClaim rootClaim, IServerPlayer newOwner, List<LandClaim> allClaims, out string errorMessage, bool silentMode)
        {
            // Starts empty, so silent callers get no text on either outcome.
            errorMessage = string.Empty;
            DateTime validateStartedUtc = DateTime.UtcNow;

            // A target without a UID is reported as not online, since it cannot be matched in the
            // online list.
            if (string.IsNullOrWhiteSpace(newOwner.PlayerUID))
            {
                errorMessage = silentMode ? string.Empty : ModText.Get("overlapclaims.changeowner.new-owner-must-be-online");
                return false;
            }

            // Only an online target is accepted.
            var online = TryFindOnlineServerPlayerByUid(newOwner.PlayerUID);
            if (online == null)
            {
                errorMessage = silentMode ? string.Empty : ModText.Get("overlapclaims.changeowner.new-owner-must-be-online");
                return false;
            }

            // Claim-limit failures are the only rejection logged with timing.
            if (!HasEnoughClaimAllowance(newOwner, rootClaim, allClaims))
            {
                errorMessage = silentMode ? string.Empty : ModText.Get("overlapclaims.changeowner.limit-exceeded");
                OverlapClaimsModSystem.DeepDebug($"CHANGEOWNER validate transfer denied: root={ClaimIdentityHelper.GetClaimKey(rootClaim)}, target={newOwner.PlayerUID}, elapsedMs={(DateTime.UtcNow - validateStartedUtc).TotalMilliseconds:F0}");
                return false;
            }

            OverlapClaimsModSystem.DeepDebug($"CHANGEOWNER validate transfer ok: root={ClaimIdentityHelper.GetClaimKey(rootClaim)}, target={newOwner.PlayerUID}, elapsedMs={(DateTime.UtcNow - validateStartedUtc).TotalMilliseconds:F0}");
            return true;
        }

        // Checks the target player's effective root allowance:
        // 1. root count limit comes from role.LandClaimMaxAreas + serverData.ExtraLandClaimAreas;
        // 2. root total volume limit comes from role.LandClaimAllowance + serverData.ExtraLandClaimAllowance.
        // The projection adds one root and the root's volume to the target's current root usage,
        // unless the root already counts towards the target.
        private static bool HasEnoughClaimAllowance(IServerPlayer newOwner, LandClaim rootClaim, List<LandClaim> allClaims)
        {
            // Worked example: 3 allowed roots and 100000 volume; the target owns 2 roots totalling
            // 60000; the root transferred has volume 50000. Projected roots are 3, which is within
            // 3, but projected volume is 110000, above 100000, so the transfer is denied.
            long startedAt = OverlapClaimsModSystem.StartTiming();

            int allowedRoots = GetAllowedRootClaimCount(newOwner);
            long allowedVolume = GetAllowedClaimVolume(newOwner);
            string targetOwnerUid = newOwner.PlayerUID ?? string.Empty;
            string rootKey = ClaimIdentityHelper.GetClaimKey(rootClaim);
            // A negative volume from the resolver is treated as 0 so it cannot lower projected
            // usage.
            long rootVolume = Math.Max(0L, ClaimHierarchyResolverHelper.GetClaimVolume(rootClaim));

            // Current usage covers only the target's root claims, as built by the validator helper
            // from allClaims.
            var targetUsage = ClaimLimitValidatorHelper.BuildOwnerRootAllowanceSnapshotForOwner(allClaims, targetOwnerUid);
            int usedRoots = targetUsage.RootCount;
            long usedVolume = targetUsage.TotalVolume;

            // Ownership by UID or presence of the root's key in the target's root set both count,
            // so the root is not charged twice.
            bool transferredRootAlreadyCountsAsTarget =
                string.Equals(ClaimReflectionHelper.TryGetOwnerUid(rootClaim), targetOwnerUid, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(rootKey) && targetUsage.RootKeys.Contains(rootKey));

            if (transferredRootAlreadyCountsAsTarget)
            {
                // Removing the root first means a transfer to the current owner leaves usage
                // unchanged after the add below; Math.Max keeps the numbers non-negative if the
                // snapshot never included it.
                usedRoots = Math.Max(0, usedRoots - 1);
                usedVolume = Math.Max(0L, usedVolume - rootVolume);
            }

            // One root is always added, because the whole subtree moves as a single root.
            int projectedRoots = usedRoots + 1;
            long projectedVolume = SafeAddNonNegative(usedVolume, rootVolume);

            bool rootsAllowed = projectedRoots <= allowedRoots;
            bool volumeAllowed = projectedVolume <= allowedVolume;

            OverlapClaimsModSystem.Log(OverlapClaimsModSystem.AppendElapsed(
                $"CHANGEOWNER limit check: target={targetOwnerUid}, " +
                $"usedRoots={usedRoots}, allowedRoots={allowedRoots}, projectedRoots={projectedRoots}, " +
                $"usedVolume={usedVolume}, allowedVolume={allowedVolume}, transferVolume={rootVolume}, projectedVolume={projectedVolume}, " +
                $"rootsOk={rootsAllowed}, volumeOk={volumeAllowed}",
                startedAt));

            return rootsAllowed && volumeAllowed;
        }

        // maxRootClaims = role.LandClaimMaxAreas + ExtraLandClaimAreas.
        private static int GetAllowedRootClaimCount(IServerPlayer player)
        {
            // Negative values count as 0. When role plus extra add up to 0 the limit becomes
            // int.MaxValue, meaning the check never fails on root count.
            int roleAllowance = Math.Max(0, player.Role?.LandClaimMaxAreas ?? 0);
            int extraAllowance = Math.Max(0, player.ServerData?.ExtraLandClaimAreas ?? 0);
            int allowed = roleAllowance + extraAllowance;
            return allowed > 0 ? allowed : int.MaxValue;
        }

        // max = role.LandClaimAllowance + ExtraLandClaimAllowance.
        private static long GetAllowedClaimVolume(IServerPlayer player)
        {
            // Same rule for volume: a zero total turns into long.MaxValue, which is why the
            // projected volume is added with saturation.
            long roleAllowance = Math.Max(0, player.Role?.LandClaimAllowance ?? 0);
            long extraAllowance = Math.Max(0, player.ServerData?.ExtraLandClaimAllowance ?? 0);
            long allowed = roleAllowance + extraAllowance;
            return allowed > 0 ? allowed : long.MaxValue;
        }

        /// <summary>
        /// Non-positive inputs count as zero and the sum saturates at long.MaxValue. Example: left
        /// = long.MaxValue - 5 and right = 10 give long.MaxValue instead of wrapping negative.
        /// </summary>
        private static long SafeAddNonNegative(long left, long right)
        {
            if (left <= 0) return Math.Max(0L, right);
            if (right <= 0) return left;
            if (long.MaxValue - left < right) return long.MaxValue;
            return left + right;
        }

        /// <summary>
        /// Returns the root plus every descendant, root first. It returns an empty list for a null
        /// root and prefers the sync cache's canonical subtree when it yields any claims.
        /// </summary>
        private static List<LandClaim> BuildTransferClaimSet(LandClaim rootClaim, List<LandClaim> allClaims)
        {
            var result = new List<LandClaim>();
            if (rootClaim == null)
            {
                return result;
            }

            if (ClaimClientSyncCacheHelper.TryGetCanonicalSubtreeClaims(
                rootClaim,
                allClaims,
                ClaimIdentityHelper.GetClaimKey,
                out List<LandClaim> canonicalClaims)
                && canonicalClaims.Count > 0)
            {
                return canonicalClaims;
            }

            // Fallback path: builds the set from allClaims directly.
            var byKey = ClaimHierarchyResolverHelper.GetClaimKeyLookup(allClaims, ClaimIdentityHelper.GetClaimKey);
            string rootKey = ClaimIdentityHelper.GetClaimKey(rootClaim);
            // Swaps in the live instance from allClaims, so the child lookup, built from the same
            // list, is queried with a matching object.
            if (byKey.TryGetValue(rootKey, out var canonicalRoot) && canonicalRoot != null)
            {
                rootClaim = canonicalRoot;
            }

            var childrenByParent = ClaimHierarchyResolverHelper.GetChildLookup(allClaims, OverlapClaimsModSystem.Config);

            var queue = new Queue<LandClaim>();
            // Identity-based visited set: each claim is added once even if the lookup lists it
            // under several parents or forms a cycle.
            var visited = new HashSet<LandClaim>(ClaimReflectionHelper.LandClaimReferenceComparer.Instance);
            queue.Enqueue(rootClaim);
            visited.Add(rootClaim);

            // Breadth-first walk: claims are emitted level by level, starting with the root.
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                result.Add(current);
                if (childrenByParent.TryGetValue(current, out var children))
                {
                    foreach (var child in children)
                    {
                        if (visited.Add(child))
                        {
                            queue.Enqueue(child);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Calls a method named ResendHighlights on the land command instance through reflection,
        /// when one takes an IPlayer and a LandClaim as its first two parameters; missing instance
        /// or method is a silent no-op.
        /// </summary>
        private static void TryResendClaimHighlights(object cmdLandInstance, IPlayer player, LandClaim claim)
        {
            try
            {
                if (cmdLandInstance == null)
                {
                    return;
                }

                var method = cmdLandInstance.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .FirstOrDefault(m =>
                    {
                        if (!string.Equals(m.Name, "ResendHighlights", StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }

                        var methodParameters = m.GetParameters();
                        return methodParameters.Length >= 2
                            && typeof(IPlayer).IsAssignableFrom(methodParameters[0].ParameterType)
                            && typeof(LandClaim).IsAssignableFrom(methodParameters[1].ParameterType);
                    });
                if (method == null)
                {
                    return;
                }

                var parameters = method.GetParameters();
                object[] invokeArgs = new object[parameters.Length];
                invokeArgs[0] = player;
                invokeArgs[1] = claim;
                // Extra parameters get neutral values: a new BlockPos built from 0, the default of
                // a value type, or null for reference types.
                for (int i = 2; i < parameters.Length; i++)
                {
                    Type paramType = parameters[i].ParameterType;
                    if (paramType == typeof(BlockPos))
                    {
                        invokeArgs[i] = new BlockPos(0);
                    }
                    else if (paramType.IsValueType)
                    {
                        invokeArgs[i] = Activator.CreateInstance(paramType);
                    }
                    else
                    {
                        invokeArgs[i] = null;
                    }
                }

                // Exceptions, including those thrown inside the invoked method, end up in the
                // catch and are only logged.
                method.Invoke(cmdLandInstance, invokeArgs);
            }
            catch (Exception ex)
            {
                OverlapClaimsModSystem.Warn("TryResendClaimHighlights error: " + ex.Message);
            }
        }

        /// <summary>
        /// Pushes the claim list to one player by invoking a SendClaims method found on the land
        /// command or an object reachable from it. Returns true only when the invoke completed
        /// without throwing.
        /// </summary>
        internal static bool TrySendClaimsSync(object cmdLandInstance, IServerPlayer player)
        {
            long startedAt = OverlapClaimsModSystem.StartTiming();
            string playerUid = player.PlayerUID ?? string.Empty;
            try
            {
                if (cmdLandInstance == null)
                {
                    return false;
                }

                // A fresh identity-based visited set per call keeps the field walk from looping on
                // cyclic object graphs.
                object effective = TryResolveClaimsDispatcher(cmdLandInstance, new HashSet<object>(ReferenceEqualityComparer.Instance), 0);
                if (effective == null)
                {
                    return false;
                }

                // Picks the first SendClaims overload whose first parameter accepts an
                // IServerPlayer and which has at least one more parameter.
                var method = effective.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .FirstOrDefault(m =>
                    {
                        if (!string.Equals(m.Name, "SendClaims", StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }

                        var methodParameters = m.GetParameters();
                        return methodParameters.Length >= 2
                            && typeof(IServerPlayer).IsAssignableFrom(methodParameters[0].ParameterType);
                    });
                if (method == null)
                {
                    return false;
                }

                // Without a server API an empty list is passed, so the call still runs but sends
                // no claims.
                var allClaims = OverlapClaimsModSystem.ServerApi != null
                    ? ClaimHierarchyResolverHelper.GetAllClaimsCached(OverlapClaimsModSystem.ServerApi) ?? new List<LandClaim>()
                    : new List<LandClaim>();

                var parameters = method.GetParameters();
                object[] args = new object[parameters.Length];
                args[0] = player;
                bool firstClaimsListAssigned = false;
                // Example: SendClaims(player, List<LandClaim> a, List<LandClaim> b) receives all
                // claims as a and an empty list as b; only the first claim collection gets the
                // real list.
                for (int i = 1; i < parameters.Length; i++)
                {
                    Type paramType = parameters[i].ParameterType;
                    if (IsLandClaimEnumerableType(paramType))
                    {
                        args[i] = firstClaimsListAssigned ? new List<LandClaim>() : allClaims;
                        firstClaimsListAssigned = true;
                    }
                    else if (paramType == typeof(BlockPos))
                    {
                        args[i] = new BlockPos(0);
                    }
                    else if (paramType.IsValueType)
                    {
                        args[i] = Activator.CreateInstance(paramType);
                    }
                    else
                    {
                        args[i] = null;
                    }
                }

                method.Invoke(effective, args);
                OverlapClaimsModSystem.DeepDebug(OverlapClaimsModSystem.AppendElapsed("CHANGEOWNER sendclaims invoked: player=" + playerUid, startedAt));
                return true;
            }
            catch (Exception ex)
            {
                OverlapClaimsModSystem.Warn("TrySendClaimsSync error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Depth-first search through instance fields for the first object whose type has any
        /// instance method named SendClaims, whatever its signature. Depth 0 is the command
        /// instance itself; levels up to 4 are examined and deeper ones are not.
        /// </summary>
        private static object TryResolveClaimsDispatcher(object candidate, HashSet<object> visited, int depth)
        {
            if (candidate == null || depth > 4)
            {
                return null;
            }

            // An already seen object ends that branch, which stops cycles between fields.
            if (!visited.Add(candidate))
            {
                return null;
            }

            var type = candidate.GetType();
            var methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (methods.Any(m => string.Equals(m.Name, "SendClaims", StringComparison.OrdinalIgnoreCase)))
            {
                return candidate;
            }

            var fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var field in fields)
            {
                Type fieldType = field.FieldType;
                // Primitive and string fields cannot hold a dispatcher, so they are skipped
                // without reading.
                if (fieldType.IsPrimitive || fieldType == typeof(string))
                {
                    continue;
                }

                object fieldValue;
                try
                {
                    // Unreadable fields are skipped rather than aborting the whole search.
                    fieldValue = field.GetValue(candidate);
                }
                catch
                {
                    continue;
                }

                object resolved = TryResolveClaimsDispatcher(fieldValue, visited, depth + 1);
                if (resolved != null)
                {
                    return resolved;
                }
            }

            return null;
        }

        /// <summary>
        /// Decides which SendClaims parameters receive the claims list. String is excluded even
        /// though it is enumerable.
        /// </summary>
        private static bool IsLandClaimEnumerableType(Type type)
        {
            if (type == typeof(string))
            {
                return false;
            }

            // Arrays qualify only when their element type is LandClaim or derived from it.
            if (type.IsArray)
            {
                return typeof(LandClaim).IsAssignableFrom(type.GetElementType());
            }

            // Any generic argument of LandClaim type qualifies, so both List<LandClaim> and
            // Dictionary<long, LandClaim> count.
            if (type.IsGenericType)
            {
                foreach (var genericArg in type.GetGenericArguments())
                {
                    if (typeof(LandClaim).IsAssignableFrom(genericArg))
                    {
                        return true;
                    }
                }
            }

            // Every other enumerable type also counts as a claims collection.
            return typeof(System.Collections.IEnumerable).IsAssignableFrom(type);
        }

        /// <summary>
        /// Writes the new owner into every target claim in list order; the first claim that cannot
        /// be set throws and the method returns false.
        /// </summary>
        private static bool ApplyOwnerTransfer(List<LandClaim> transferClaims, IServerPlayer newOwner, LandClaim editingClaim = null)
        {
            var targets = transferClaims.Count > 0
                ? transferClaims
                : new List<LandClaim>();
            try
            {
                foreach (var claim in targets)
                {
                    if (!TrySetClaimOwner(claim, newOwner.PlayerUID, newOwner.PlayerName))
                    {
                        throw new InvalidOperationException("owner-set-failed:" + ClaimIdentityHelper.GetClaimKey(claim));
                    }
                }

                // An editing claim is handled only when it is not already among the targets,
                // checked by reference, so it is never written twice.
                if (editingClaim != null && !targets.Any(claim => ReferenceEquals(claim, editingClaim)))
                {
                    if (!TrySetClaimOwner(editingClaim, newOwner.PlayerUID, newOwner.PlayerName))
                    {
                        throw new InvalidOperationException("owner-set-failed:editing:" + ClaimIdentityHelper.GetClaimKey(editingClaim));
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                OverlapClaimsModSystem.Warn("ApplyOwnerTransfer failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes the previous owner's own permission entries from every transferred claim, so
        /// they keep no leftover access.
        /// </summary>
        private static void RemoveOldOwnerPermissionsFromTransferredClaims(List<LandClaim> transferClaims, LandClaim rootClaim, string previousOwnerUid, string previousOwnerName, string newOwnerUid)
        {
            long startedAt = OverlapClaimsModSystem.StartTiming();
            try
            {
                // Without a known previous owner UID there is nothing to match, so nothing is
                // removed.
                if (string.IsNullOrWhiteSpace(previousOwnerUid))
                {
                    return;
                }

                // A pure no-op command (same owner=target) must not remove permissions.
                if (!string.IsNullOrWhiteSpace(newOwnerUid) && string.Equals(previousOwnerUid, newOwnerUid, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (transferClaims == null || transferClaims.Count == 0)
                {
                    return;
                }

                int removed = 0;
                foreach (var claim in transferClaims)
                {
                    // Try the previous owner's UID first; fall back to the owner name only when the UID matched nothing.
                    bool removedFromClaim = RemovePermissionForSubject(claim, previousOwnerUid, 0, false, false);
                    if (!removedFromClaim && !string.IsNullOrWhiteSpace(previousOwnerName))
                    {
                        removedFromClaim = RemovePermissionForSubject(claim, previousOwnerName, 0, false, false);
                    }

                    if (removedFromClaim)
                    {
                        removed++;
                    }
                }

                // The count is used only to decide whether to log.
                if (removed > 0)
                {
                    OverlapClaimsModSystem.DeepDebug(OverlapClaimsModSystem.AppendElapsed($"CHANGEOWNER removed previous owner permissions from transferred claims: root={ClaimIdentityHelper.GetClaimKey(rootClaim)}, claims={transferClaims.Count}, previousOwner={previousOwnerUid}", startedAt));
                }
            }
            catch (Exception ex)
            {
                OverlapClaimsModSystem.Warn("RemoveOldOwnerPermissionsFromTransferredClaims error: " + ex.Message);
            }
        }

        /// <summary>
        /// Public entry for a full cache rebuild and sync to every online player after a committed
        /// claim change; the reason is passed on and also embedded in the log text.
        /// </summary>
        public static void RefreshClaimCacheAndResendToAllOnlinePlayers(object cmdLandInstance, string reason)
        {
            try
            {
                ClaimWorldChangeSyncHelper.RefreshAfterCommittedWorldChangeAndSyncAll(
                    cmdLandInstance,
                    reason,
                    "CLAIM SAVE cache rebuilt and synced to online players: reason=" + reason);
            }
            catch (Exception ex)
            {
                OverlapClaimsModSystem.Warn("RefreshClaimCacheAndResendToAllOnlinePlayers error: " + ex.Message);
            }
        }

        private static void ResendUpdatedClaimStateToAllOnlinePlayers(object cmdLandInstance, LandClaim rootClaim)
        {
            try
            {
                // Always publish a fresh public claim snapshot to everyone after a committed ChangeOwner save.
                ClaimWorldChangeSyncHelper.RefreshAfterCommittedWorldChangeAndSyncAll(
                    cmdLandInstance,
                    "changeowner-save-final",
                    "CHANGEOWNER cache rebuilt and synced to online players: root=" + ClaimIdentityHelper.GetClaimKey(rootClaim));
            }
            catch (Exception ex)
            {
                OverlapClaimsModSystem.Warn("ResendUpdatedClaimStateToAllOnlinePlayers error: " + ex.Message);
            }
        }

        /// <summary>
        /// Scans every instance member of the claim for IDictionary values and picks them by name.
        /// For players it takes names containing player, uid, permit or grant (for example
        /// permittedplayeruids); for groups it takes names containing group. It returns true when
        /// any chosen dictionary held the subject.
        /// </summary>
        private static bool RemovePermissionForSubject(LandClaim claim, string subjectKey, EnumBlockAccessFlags flags, bool hasFlags, bool isGroup)
        {
            bool removed = false;
            foreach (var member in claim.GetType().GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                // Non-dictionary members, including null values, are skipped by the cast below.
                var value = ReflectionCacheHelper.GetMemberValue(claim, member);
                var dict = value as IDictionary;
                if (dict == null)
                {
                    continue;
                }

                string lowered = member.Name.ToLowerInvariant();
                bool looksLikeGroupMember = lowered.Contains("group");
                bool looksLikePlayerMember = lowered.Contains("player") || lowered.Contains("uid") || lowered.Contains("permit") || lowered.Contains("grant");
                if (isGroup && !looksLikeGroupMember)
                {
                    continue;
                }

                if (!isGroup && !looksLikePlayerMember)
                {
                    continue;
                }

                // |= keeps scanning, so the subject is removed from every matching dictionary, not
                // only the first.
                removed |= RemoveDictionaryEntry(dict, subjectKey, flags, hasFlags);
            }

            return removed;
        }

        /// <summary>
        /// Finds the first key whose trimmed string form equals the subject, ignoring case. It
        /// drops or narrows that entry and returns true whenever a key matched.
        /// </summary>
        private static bool RemoveDictionaryEntry(IDictionary dict, string key, EnumBlockAccessFlags flags, bool hasFlags)
        {
            object matchedKey = null;
            object matchedValue = null;
            foreach (DictionaryEntry entry in dict)
            {
                string entryKey = entry.Key?.ToString()?.Trim();
                if (string.Equals(entryKey, key, StringComparison.OrdinalIgnoreCase))
                {
                    matchedKey = entry.Key;
                    matchedValue = entry.Value;
                    // Removal happens after the loop, so the dictionary is never changed while it
                    // is being enumerated.
                    break;
                }
            }

            if (matchedKey == null)
            {
                return false;
            }

            // Without flags, or with a null value, the whole entry goes.
            if (!hasFlags || matchedValue == null)
            {
                dict.Remove(matchedKey);
                return true;
            }

            // Only the requested bits are cleared. Example: a value with two bits set where one is
            // requested keeps the other bit; if none are left, the entry is removed.
            if (matchedValue is EnumBlockAccessFlags accessFlags)
            {
                var remaining = accessFlags & ~flags;
                if (remaining == 0)
                {
                    dict.Remove(matchedKey);
                }
                else
                {
                    dict[matchedKey] = remaining;
                }
                return true;
            }

            // Other enum types are narrowed numerically; if conversion fails the entry is removed
            // outright.
            if (matchedValue.GetType().IsEnum)
            {
                try
                {
                    long numeric = Convert.ToInt64(matchedValue) & ~Convert.ToInt64(flags);
                    if (numeric == 0)
                    {
                        dict.Remove(matchedKey);
                    }
                    else
                    {
                        dict[matchedKey] = Enum.ToObject(matchedValue.GetType(), numeric);
                    }
                    return true;
                }
                catch
                {
                    dict.Remove(matchedKey);
                    return true;
                }
            }

            // Non-enum values cannot be narrowed, so the entry is removed.
            dict.Remove(matchedKey);
            return true;
        }

        /// <summary>
        /// Writes a new owner into a claim by member name in three passes: fixed UID names, fixed
        /// name names, then every member matched by pattern, including nested owner-like objects.
        /// Returns true if any write succeeded, or if the claim already reports the target as
        /// owner.
        /// </summary>
        private static bool TrySetClaimOwner(LandClaim claim, string newOwnerUid, string newOwnerName)
        {
            bool hasOwnerUid = false;
            bool hasOwnerName = false;

            string[] ownerUidNames =
            {
                "OwnerUID", "OwnerUid", "OwnerPlayerUid", "PlayerUid", "PlayerUID", "Uid", "UID",
                "OwnedByPlayerUid", "OwnedByUid", "ClaimantUid", "LastKnownOwnerUid"
            };
            string[] ownerNameNames =
            {
                "OwnerName", "LastKnownOwnerName", "PlayerName", "LastKnownPlayername", "LastKnownPlayerName",
                "OwnedByPlayerName", "ClaimantName"
            };

            // Every listed name that exists and accepts the value is set; the loop does not stop
            // at the first hit.
            foreach (var memberName in ownerUidNames)
            {
                if (ReflectionCacheHelper.TrySetMemberValue(claim, memberName, newOwnerUid))
                {
                    hasOwnerUid = true;
                }
            }

            foreach (var memberName in ownerNameNames)
            {
                if (ReflectionCacheHelper.TrySetMemberValue(claim, memberName, newOwnerName))
                {
                    hasOwnerName = true;
                }
            }

            // One visited set for the whole call, so a nested object reachable through several
            // members is updated only once.
            var visitedOwners = new HashSet<object>(ReferenceEqualityComparer.Instance);
            // Static members are included in the scan alongside instance members.
            foreach (var member in ReflectionCacheHelper.GetMembers(claim.GetType(), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
            {
                var value = ReflectionCacheHelper.GetMemberValue(claim, member);
                Type memberType = GetMemberType(member);
                string lowered = member.Name.ToLowerInvariant();
                bool looksLikeOwnerContainer = IsOwnerContainerMemberName(lowered);

                // String members are routed by name: UID-like names get the UID and name-like
                // names get the player name; other strings are left alone.
                if (memberType == typeof(string))
                {
                    if (IsOwnerUidMemberName(lowered))
                    {
                        hasOwnerUid |= ReflectionCacheHelper.TrySetMemberValue(claim, member, newOwnerUid);
                    }
                    else if (IsOwnerNameMemberName(lowered))
                    {
                        hasOwnerName |= ReflectionCacheHelper.TrySetMemberValue(claim, member, newOwnerName);
                    }

                    continue;
                }

                // Ownership may live in an inner owner object; initialize null owner containers when possible.
                if (value == null)
                {
                    // Only owner-like members get a new instance; it is assigned only when it was
                    // filled with at least one owner value.
                    if (looksLikeOwnerContainer)
                    {
                        object activated = TryCreateOwnerContainer(memberType);
                        if (activated != null && SetNestedOwnerLikeMembers(activated, newOwnerUid, newOwnerName, 0, visitedOwners, true))
                        {
                            if (ReflectionCacheHelper.TrySetMemberValue(claim, member, activated))
                            {
                                hasOwnerUid = true;
                                hasOwnerName = true;
                            }
                        }
                    }
                    continue;
                }

                // Other non-null object members are searched recursively. Owner scope starts out
                // true only when the member's own name looks owner-like.
                if (!memberType.IsPrimitive && !memberType.IsEnum)
                {
                    if (SetNestedOwnerLikeMembers(value, newOwnerUid, newOwnerName, 0, visitedOwners, looksLikeOwnerContainer))
                    {
                        hasOwnerUid = true;
                        hasOwnerName = true;
                    }
                }
            }

            // Example: transferring to the current owner with no writable members still returns
            // true through the final comparison.
            return hasOwnerUid || hasOwnerName || string.Equals(ClaimReflectionHelper.TryGetOwnerUid(claim), newOwnerUid, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recursive owner writer for nested objects. Depth 0 is the object handed over by
        /// TrySetClaimOwner and levels up to 4 are searched. Reference objects are tracked in
        /// visited so cycles stop.
        /// </summary>
        private static bool SetNestedOwnerLikeMembers(object target, string newOwnerUid, string newOwnerName, int depth, HashSet<object> visited, bool ownerScoped)
        {
            if (target == null || depth > 4)
            {
                return false;
            }

            Type type = target.GetType();
            if (type == typeof(string) || type.IsPrimitive || type.IsEnum)
            {
                return false;
            }

            if (!type.IsValueType && !visited.Add(target))
            {
                return false;
            }

            bool changed = false;
            foreach (var member in ReflectionCacheHelper.GetMembers(type, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
            {
                Type memberType = GetMemberType(member);
                string lowered = member.Name.ToLowerInvariant();
                object value = ReflectionCacheHelper.GetMemberValue(target, member);
                // Owner scope is inherited downward, so fields inside an owner object are treated
                // as owner fields.
                bool containerScoped = ownerScoped || IsOwnerContainerMemberName(lowered);

                if (memberType == typeof(string))
                {
                    // Inside owner scope, plain uid, id and playeruid names take the UID. Example:
                    // a claim member Owner whose type has string fields Id and Name gets both set.
                    if (IsOwnerUidMemberName(lowered) || (containerScoped && (lowered == "uid" || lowered == "id" || lowered == "playeruid")))
                    {
                        changed |= ReflectionCacheHelper.TrySetMemberValue(target, member, newOwnerUid);
                    }
                    else if (IsOwnerNameMemberName(lowered) || (containerScoped && lowered == "name"))
                    {
                        changed |= ReflectionCacheHelper.TrySetMemberValue(target, member, newOwnerName);
                    }
                    continue;
                }

                if (value == null)
                {
                    // Null members are filled only inside owner scope, and assigned only when the
                    // new object received a value.
                    if (containerScoped)
                    {
                        object created = TryCreateOwnerContainer(memberType);
                        if (created != null && SetNestedOwnerLikeMembers(created, newOwnerUid, newOwnerName, depth + 1, visited, containerScoped))
                        {
                            changed |= ReflectionCacheHelper.TrySetMemberValue(target, member, created);
                        }
                    }
                    continue;
                }

                // Complex non-null members recurse one level deeper with the current scope.
                if (!memberType.IsPrimitive && !memberType.IsEnum)
                {
                    changed |= SetNestedOwnerLikeMembers(value, newOwnerUid, newOwnerName, depth + 1, visited, containerScoped);
                }
            }

            return changed;
        }

        /// <summary>
        /// Exact names match directly; otherwise a name counts when it contains owner, ownedby or
        /// claimant and either contains uid or ends in id. Example: ownerplayerid matches,
        /// ownername does not.
        /// </summary>
        private static bool IsOwnerUidMemberName(string lowered)
        {
            return lowered == "owneruid"
                || lowered == "ownerplayeruid"
                || lowered == "playeruid"
                || lowered == "uid"
                || lowered == "ownedbyplayeruid"
                || lowered == "ownedbyuid"
                || lowered == "claimantuid"
                || lowered == "lastknownowneruid"
                || ((lowered.Contains("owner") || lowered.Contains("ownedby") || lowered.Contains("claimant"))
                    && (lowered.Contains("uid") || lowered.EndsWith("id", StringComparison.Ordinal)));
        }

        /// <summary>
        /// Checked only after the UID test fails. Example: ownerdisplayname contains owner and
        /// name, so it receives the player name.
        /// </summary>
        private static bool IsOwnerNameMemberName(string lowered)
        {
            return lowered == "ownername"
                || lowered == "lastknownownername"
                || lowered == "playername"
                || lowered == "lastknownplayername"
                || lowered == "ownedbyplayername"
                || lowered == "claimantname"
                || ((lowered.Contains("owner") || lowered.Contains("ownedby") || lowered.Contains("claimant"))
                    && lowered.Contains("name"));
        }

        /// <summary>
        /// Substring tests mark members as owner containers, for example ownedbyinfo or
        /// owningplayerdata.
        /// </summary>
        private static bool IsOwnerContainerMemberName(string lowered)
        {
            return lowered.Contains("owner", StringComparison.Ordinal)
                || lowered.Contains("ownedby", StringComparison.Ordinal)
                || lowered.Contains("claimant", StringComparison.Ordinal)
                || lowered.Contains("owningplayer", StringComparison.Ordinal);
        }

        /// <summary>
        /// Unwraps Nullable&lt;T&gt; and refuses strings, primitives, enums, abstract types and
        /// interfaces. Types that Activator cannot build without arguments yield null instead of an
        /// exception.
        /// </summary>
        private static object TryCreateOwnerContainer(Type memberType)
        {
            Type actual = Nullable.GetUnderlyingType(memberType) ?? memberType;
            if (actual == typeof(string) || actual.IsPrimitive || actual.IsEnum || actual.IsAbstract || actual.IsInterface)
            {
                return null;
            }

            try
            {
                return Activator.CreateInstance(actual);
            }
            catch
            {
                return null;
            }
        }

        private static Type GetMemberType(MemberInfo member)
        {
            // Properties and fields report their declared type; any other member kind is treated
            // as object.
            return member is PropertyInfo property ? property.PropertyType : member is FieldInfo field ? field.FieldType : typeof(object);
        }

        private static string TryGetOwnerName(LandClaim claim)
        {
            // The first non-blank value in this name order is returned trimmed; null if none is
            // set.
            foreach (var memberName in new[] { "OwnerName", "LastKnownOwnerName", "PlayerName", "LastKnownPlayername", "LastKnownPlayerName" })
            {
                if (ReflectionCacheHelper.GetMemberValue(claim, memberName) is string value && !string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
            return null;
        }

        private static void RevertPreparedEditingClaim(PreparedSaveTransfer prepared)
        {
            // Writes the captured previous owner back only into a claim the prepare step actually
            // changed.
            if (prepared?.EditingClaim != null)
            {
                TrySetClaimOwner(prepared.EditingClaim, prepared.PreviousOwnerUid, prepared.PreviousOwnerName);
            }
        }

        private static void FailPendingTransfer(string playerUid, IServerPlayer player)
        {
            // The default message is the generic prepare-error text.
            FailPendingTransfer(playerUid, player, ModText.Get("overlapclaims.changeowner.prepare-error"));
        }

        private static void FailPendingTransfer(string playerUid, IServerPlayer player, string message)
        {
            // The pending transfer is dropped even when the player is gone.
            PendingTransfersByPlayerUid.TryRemove(playerUid, out _);
            if (player != null)
            {
                // A blank message falls back to the generic prepare-error text; it is sent in the
                // general chat group as EnumChatType.CommandSuccess.
                player.SendMessage(
                    GlobalConstants.GeneralChatGroup,
                    string.IsNullOrWhiteSpace(message) ? ModText.Get("overlapclaims.changeowner.prepare-error") : message,
                    EnumChatType.CommandSuccess);
            }
        }

        private static LandClaim ResolveLoadedClaimForPlayer(string playerUid, List<LandClaim> allClaims)
        {
            // Uses the remembered key and resolves it to the live claim in allClaims; without a
            // key or a match, returns null.
            if (LoadedClaimKeyByPlayerUid.TryGetValue(playerUid, out var claimKey) && !string.IsNullOrWhiteSpace(claimKey))
            {
                var claimFromKey = ResolveClaimByKey(claimKey, allClaims);
                if (claimFromKey != null)
                {
                    // The sync cache's canonical root is preferred; otherwise the hierarchy
                    // resolver walks up from the claim.
                    if (ClaimClientSyncCacheHelper.TryResolveCanonicalRootClaim(claimFromKey, out var canonicalRoot, out _))
                    {
                        return canonicalRoot;
                    }
                    return ClaimHierarchyResolverHelper.ResolveRootClaim(claimFromKey, allClaims, OverlapClaimsModSystem.Config);
                }
            }

            return null;
        }

        /// <summary>
        /// Keys shaped like id:42 go through the claim id lookup. When the number parses, that
        /// lookup alone decides the result; other keys, including id:abc, use the full key lookup.
        /// </summary>
        private static LandClaim ResolveClaimByKey(string claimKey, List<LandClaim> allClaims)
        {
            if (string.IsNullOrWhiteSpace(claimKey) || allClaims == null || allClaims.Count == 0)
            {
                return null;
            }

            if (claimKey.StartsWith("id:", StringComparison.Ordinal))
            {
                string idPart = claimKey.Substring(3);
                if (long.TryParse(idPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out long claimId))
                {
                    var byId = ClaimHierarchyResolverHelper.GetClaimIdLookup(allClaims);
                    return byId.TryGetValue(claimId, out var claimById) ? claimById : null;
                }
            }

            var byKey = ClaimHierarchyResolverHelper.GetClaimKeyLookup(allClaims, ClaimIdentityHelper.GetClaimKey);
            return byKey.TryGetValue(claimKey, out var claimByKey) ? claimByKey : null;
        }

        // ChangeOwner must only operate on an official unsplit overlap/claim root.
        // A highlighted or loaded claim may be a split child or intermediate overlap node; such nodes are
        // normalized to their canonical root first, and BuildTransferClaimSet(...) collects the full subtree around it.
        private static LandClaim ResolveCanonicalRootClaim(LandClaim claim, List<LandClaim> allClaims)
        {
            // Null claim or empty list gives null, so callers treat both as no root.
            if (claim == null || allClaims == null || allClaims.Count == 0)
            {
                return null;
            }

            // A root found in the sync cache is mapped back to the live instance in allClaims,
            // first by id and then by key. The cached object is returned only when neither
            // matches.
            if (ClaimClientSyncCacheHelper.TryResolveCanonicalRootClaim(claim, out var canonicalRoot, out _))
            {
                if (ClaimReflectionHelper.TryGetClaimId(canonicalRoot) is long rootId &&
                    ClaimHierarchyResolverHelper.GetClaimIdLookup(allClaims).TryGetValue(rootId, out var liveRootById) &&
                    liveRootById != null)
                {
                    return liveRootById;
                }
                var liveRootByKey = ResolveClaimByKey(ClaimIdentityHelper.GetClaimKey(canonicalRoot), allClaims);
                return liveRootByKey ?? canonicalRoot;
            }

            LandClaim source = claim;
            // A claim object not in allClaims (by reference) is swapped for its live counterpart,
            // by id first and then by key, and the cache lookup is retried with it.
            if (!allClaims.Contains(claim, ClaimReflectionHelper.LandClaimReferenceComparer.Instance))
            {
                if (ClaimReflectionHelper.TryGetClaimId(claim) is long claimId)
                {
                    source = ClaimHierarchyResolverHelper.GetClaimIdLookup(allClaims).TryGetValue(claimId, out var liveById) ? liveById : null;
                }
                source ??= ResolveClaimByKey(ClaimIdentityHelper.GetClaimKey(claim), allClaims);
                if (source != null && ClaimClientSyncCacheHelper.TryResolveCanonicalRootClaim(source, out canonicalRoot, out _))
                {
                    return canonicalRoot;
                }
            }

            // The last resort walks up from the live claim with the hierarchy resolver; without a
            // live claim the result is null.
            return source != null
                ? ClaimHierarchyResolverHelper.ResolveRootClaim(source, allClaims, OverlapClaimsModSystem.Config)
                : null;
        }

        /// <summary>
        /// Fallback when no loaded claim is remembered: a numeric command argument selects one of
        /// the caller's own claims.
        /// </summary>
        private static LandClaim TryResolveClaimFromCallingArgs(TextCommandCallingArgs args, List<LandClaim> allClaims)
        {
            if (args == null)
            {
                return null;
            }

            IServerPlayer player = ExtractServerPlayer(args);
            if (player == null || string.IsNullOrWhiteSpace(player.PlayerUID))
            {
                return null;
            }

            int? displayedIndex = ExtractDisplayedIndex(args);
            if (displayedIndex == null)
            {
                return null;
            }

            // Fallback: pick the claim by displayed index among the player's own claims.
            List<LandClaim> ownClaims = allClaims
                .Where(c => string.Equals(ClaimReflectionHelper.TryGetOwnerUid(c), player.PlayerUID, StringComparison.OrdinalIgnoreCase))
                .ToList();

            int idx = displayedIndex.Value;
            // The zero-based reading is tried first, then the one-based one. Example: with 3 own
            // claims, 2 selects ownClaims[2] and 3 selects ownClaims[2] through the one-based
            // reading.
            if (idx >= 0 && idx < ownClaims.Count)
            {
                return ownClaims[idx];
            }

            int oneBasedIndex = idx - 1;
            if (oneBasedIndex >= 0 && oneBasedIndex < ownClaims.Count)
            {
                return ownClaims[oneBasedIndex];
            }

            return null;
        }

        private static int? ExtractDisplayedIndex(TextCommandCallingArgs args)
        {
            if (args == null)
            {
                return null;
            }

            try
            {
                // LastArg is read by reflection and wins when convertible; otherwise the first
                // convertible argument in order is used.
                var lastArg = ReflectionCacheHelper.GetMemberValue(args, "LastArg");
                int? parsedLastArg = TryConvertToInt(lastArg);
                if (parsedLastArg != null)
                {
                    return parsedLastArg.Value;
                }
            }
            catch
            {
            }

            try
            {
                if (args.ArgCount > 0)
                {
                    for (int i = 0; i < args.ArgCount; i++)
                    {
                        var raw = args[i];
                        int? parsed = TryConvertToInt(raw);
                        if (parsed != null)
                        {
                            return parsed.Value;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Returns null for null input or anything that cannot become an int.
        /// </summary>
        private static int? TryConvertToInt(object value)
        {
            if (value == null)
            {
                return null;
            }

            try
            {
                switch (value)
                {
                    case int i:
                        return i;
                    // Longs outside int range fall to the default branch, where Convert throws and
                    // null results.
                    case long l when l >= int.MinValue && l <= int.MaxValue:
                        return (int)l;
                    case short s:
                        return s;
                    case byte b:
                        return b;
                    case string s when int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed):
                        return parsed;
                    default:
                        // Other values go through Convert, which rounds; for example the double
                        // 2.6 gives 3. Non-numeric strings and unconvertible objects throw here
                        // and yield null.
                        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                }
            }
            catch
            {
                return null;
            }
        }

        private static IServerPlayer TryFindOnlineServerPlayerByName(string playerName)
        {
            // Blank names never match. The first online player whose name equals the input,
            // ignoring case, is returned.
            if (string.IsNullOrWhiteSpace(playerName))
            {
                return null;
            }

            return EnumerateOnlineServerPlayers()
                .FirstOrDefault(player => string.Equals(player.PlayerName, playerName, StringComparison.OrdinalIgnoreCase));
        }

        private static IServerPlayer TryFindOnlineServerPlayerByUid(string playerUid)
        {
            // Blank UIDs never match. Comparison ignores case, consistent with the dictionaries
            // above.
            if (string.IsNullOrWhiteSpace(playerUid))
            {
                return null;
            }

            return EnumerateOnlineServerPlayers()
                .FirstOrDefault(player => string.Equals(player.PlayerUID, playerUid, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Lazy iterator: the server API is read when enumeration starts. Only IServerPlayer
        /// instances are yielded, and a missing API, world or player list gives an empty sequence.
        /// </summary>
        internal static IEnumerable<IServerPlayer> EnumerateOnlineServerPlayers()
        {
            var api = OverlapClaimsModSystem.ServerApi;
            if (api?.World?.AllOnlinePlayers == null)
            {
                yield break;
            }

            foreach (var candidate in api.World.AllOnlinePlayers)
            {
                if (candidate is IServerPlayer serverPlayer)
                {
                    yield return serverPlayer;
                }
            }
        }

        private static IServerPlayer ExtractServerPlayer(TextCommandCallingArgs args)
        {
            if (args == null)
            {
                return null;
            }

            // The caller's player is read as Caller.Player by reflection; a non-server player
            // results in null.
            var caller = ReflectionCacheHelper.GetMemberValue(args, "Caller");
            var player = caller != null ? ReflectionCacheHelper.GetMemberValue(caller, "Player") : null;
            return player as IServerPlayer;
        }

        /// <summary>
        /// Returns the first argument that is a server player or that carries one under
        /// Caller.Player; arguments are checked in order.
        /// </summary>
        private static IServerPlayer ExtractServerPlayer(object[] args)
        {
            if (args == null)
            {
                return null;
            }

            foreach (var arg in args)
            {
                if (arg is IServerPlayer direct)
                {
                    return direct;
                }

                if (arg is IPlayer ip && ip is IServerPlayer sp)
                {
                    return sp;
                }

                var caller = arg != null ? ReflectionCacheHelper.GetMemberValue(arg, "Caller") : null;
                var player = caller != null ? ReflectionCacheHelper.GetMemberValue(caller, "Player") : null;
                if (player is IServerPlayer playerCallerValue)
                {
                    return playerCallerValue;
                }
            }

            return null;
        }

        /// <summary>
        /// Trims whitespace, then strips one matching pair of double or single quotes and trims
        /// again. Example: "  'Some Player' " becomes Some Player, while mismatched quotes or a
        /// single quote character are left as they are.
        /// </summary>
        private static string TrimQuotes(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string trimmed = value.Trim();
            if (trimmed.Length >= 2)
            {
                char first = trimmed[0];
                char last = trimmed[trimmed.Length - 1];
                if ((first == '"' && last == '"') || (first == '\'' && last == '\''))
                {
                    return trimmed.Substring(1, trimmed.Length - 2).Trim();
                }
            }

            return trimmed;
        }
    }
}
