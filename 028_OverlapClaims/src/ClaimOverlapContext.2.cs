/*
 * Holds per-thread context that separate code paths read and write while a land claim is
 * evaluated, added, deleted, loaded or saved, plus caches of claim lookups for the current command
 * scope. Nested operations use Push/Pop pairs that keep depth counters and never let them drop
 * below zero. Popping some counters to zero also clears dependent state: the save scope drops its
 * pending refresh flag, and the command scope drops every cached lookup. One process-wide
 * concurrent map sits apart from the per-thread state and records, per player, the claims last
 * shown to them. ClearAll resets most per-thread state and that map.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using System.Collections.Concurrent;
using System;

namespace OverlapClaims;

internal static class ClaimOverlapContext
{
    /// <summary>
    /// Each [ThreadStatic] field below has a separate value on every thread and starts as null,
    /// false or zero there, so state set on one thread is never seen by another.
    /// </summary>
    [ThreadStatic]
    private static LandClaim? currentCandidateClaim;

    [ThreadStatic]
    private static Cuboidi? currentCandidateArea;

    [ThreadStatic]
    private static string? currentCandidateOwnerUid;

    [ThreadStatic]
    private static LandClaim? pendingDeletedParentClaim;

    [ThreadStatic]
    private static List<LandClaim>? pendingDeletedChildClaims;

    [ThreadStatic]
    private static bool isInAddCurrentArea;

    [ThreadStatic]
    private static Cuboidi? pendingAddCurrentArea;

    [ThreadStatic]
    private static string? pendingAddCurrentAreaOwnerUid;

    /// <summary>
    /// Push/Pop and the depth setter recompute this flag as depth &gt; 0, but the
    /// SuppressNestedClaimFiltering setter writes it directly without touching the depth.
    /// </summary>
    [ThreadStatic]
    private static bool suppressNestedClaimFiltering;

    [ThreadStatic]
    private static int suppressNestedClaimFilteringDepth;

    /// <summary>
    /// Only one reason is kept for all nesting levels; it is dropped once the suppression depth
    /// falls back to zero.
    /// </summary>
    [ThreadStatic]
    private static string? nestedClaimFilteringReason;

    [ThreadStatic]
    private static bool suppressLandInfoExpansion;

    [ThreadStatic]
    private static int activeLoadClaimDepth;

    [ThreadStatic]
    private static int ignoreClaimResizeCommandDepth;

    [ThreadStatic]
    private static int saveCommandDepth;

    [ThreadStatic]
    private static bool pendingSaveRefreshAndSync;

    [ThreadStatic]
    private static int commandScopeDepth;

    /// <summary>
    /// The cached fields from here down live only while commandScopeDepth is above zero;
    /// PopCommandScope nulls them when the outermost scope ends.
    /// </summary>
    [ThreadStatic]
    private static List<LandClaim>? cachedAllClaimsForCommandScope;

    [ThreadStatic]
    private static Dictionary<LandClaim, LandClaim>? cachedDirectParentMapForCommandScope;

    [ThreadStatic]
    private static Dictionary<LandClaim, List<LandClaim>>? cachedChildClaimsByParentForCommandScope;

    [ThreadStatic]
    private static Dictionary<LandClaim, List<LandClaim>>? cachedAncestorClaimsForCommandScope;

    [ThreadStatic]
    private static Dictionary<LandClaim, List<LandClaim>>? cachedDescendantClaimsForCommandScope;

    [ThreadStatic]
    private static Dictionary<string, OwnerRootClaimAllowanceSnapshot>? cachedOwnerRootAllowanceByUidForCommandScope;

    [ThreadStatic]
    private static Dictionary<LandClaim, List<ClaimReflectionHelper.Box>>? cachedClaimBoxesForCommandScope;

    [ThreadStatic]
    private static Dictionary<LandClaim, long>? cachedClaimVolumeByClaimForCommandScope;

    [ThreadStatic]
    private static Dictionary<string, List<LandClaim>>? cachedContainingClaimsByPositionForCommandScope;

    [ThreadStatic]
    private static Dictionary<long, LandClaim>? cachedClaimsByIdForCommandScope;

    [ThreadStatic]
    private static Dictionary<string, LandClaim>? cachedClaimsByKeyForCommandScope;

    [ThreadStatic]
    private static bool suppressNextSaveRefreshAndSync;

    [ThreadStatic]
    private static int vanillaHighlightFastPathCommandDepth;

    /// <summary>
    /// Plain pass-through accessors to this thread's field; each thread reads and writes its own
    /// copy.
    /// </summary>
    public static LandClaim? CurrentCandidateClaim
    {
        get => currentCandidateClaim;
        set => currentCandidateClaim = value;
    }

    public static Cuboidi? CurrentCandidateArea
    {
        get => currentCandidateArea;
        set => currentCandidateArea = value;
    }

    public static string? CurrentCandidateOwnerUid
    {
        get => currentCandidateOwnerUid;
        set => currentCandidateOwnerUid = value;
    }

    public static LandClaim? PendingDeletedParentClaim
    {
        get => pendingDeletedParentClaim;
        set => pendingDeletedParentClaim = value;
    }

    public static List<LandClaim>? PendingDeletedChildClaims
    {
        get => pendingDeletedChildClaims;
        set => pendingDeletedChildClaims = value;
    }

    public static bool IsInAddCurrentArea
    {
        get => isInAddCurrentArea;
        set => isInAddCurrentArea = value;
    }

    public static Cuboidi? PendingAddCurrentArea
    {
        get => pendingAddCurrentArea;
        set => pendingAddCurrentArea = value;
    }

    public static string? PendingAddCurrentAreaOwnerUid
    {
        get => pendingAddCurrentAreaOwnerUid;
        set => pendingAddCurrentAreaOwnerUid = value;
    }

    public static bool SuppressNestedClaimFiltering
    {
        get => suppressNestedClaimFiltering;
        set => suppressNestedClaimFiltering = value;
    }

    /// <summary>
    /// Setting the depth directly also keeps the flag and reason consistent. For example, assigning
    /// -3 stores 0, sets the flag to false and clears the reason; assigning 2 stores 2 and sets the
    /// flag to true.
    /// </summary>
    public static int SuppressNestedClaimFilteringDepth
    {
        get => suppressNestedClaimFilteringDepth;
        set
        {
            suppressNestedClaimFilteringDepth = value < 0 ? 0 : value;
            suppressNestedClaimFiltering = suppressNestedClaimFilteringDepth > 0;
            if (!suppressNestedClaimFiltering)
            {
                nestedClaimFilteringReason = null;
            }
        }
    }

    public static string? NestedClaimFilteringReason
    {
        get => nestedClaimFilteringReason;
        // Blank or whitespace-only reasons are stored as null, so a reason is either meaningful
        // text or absent.
        set => nestedClaimFilteringReason = string.IsNullOrWhiteSpace(value) ? null : value;
    }

    public static bool SuppressLandInfoExpansion
    {
        get => suppressLandInfoExpansion;
        set => suppressLandInfoExpansion = value;
    }

    /// <summary>
    /// True while at least one PushLoadClaimContext call on this thread has not yet been matched by
    /// a pop.
    /// </summary>
    public static bool IsInLoadClaim => activeLoadClaimDepth > 0;

    public static bool IsIgnoringClaimResizeCommands => ignoreClaimResizeCommandDepth > 0;

    public static int IgnoreClaimResizeCommandDepth => ignoreClaimResizeCommandDepth;


    /// <summary>
    /// Returns the depth after incrementing. Pushing twice gives 1 then 2; popping three times then
    /// gives 1, 0 and 0, because a pop at zero changes nothing.
    /// </summary>
    public static int PushIgnoreClaimResizeCommands()
    {
        ignoreClaimResizeCommandDepth += 1;
        return ignoreClaimResizeCommandDepth;
    }

    public static int PopIgnoreClaimResizeCommands()
    {
        if (ignoreClaimResizeCommandDepth > 0)
        {
            ignoreClaimResizeCommandDepth -= 1;
        }

        return ignoreClaimResizeCommandDepth;
    }

    public static int PushSaveCommandContext()
    {
        saveCommandDepth += 1;
        return saveCommandDepth;
    }

    /// <summary>
    /// When the outermost save scope ends, any refresh-and-sync request made inside it is
    /// discarded, even if nothing consumed it.
    /// </summary>
    public static int PopSaveCommandContext()
    {
        if (saveCommandDepth > 0)
        {
            saveCommandDepth -= 1;
        }

        if (saveCommandDepth == 0)
        {
            pendingSaveRefreshAndSync = false;
        }

        return saveCommandDepth;
    }

    public static bool IsInSaveCommand => saveCommandDepth > 0;

    public static int SaveCommandDepth => saveCommandDepth;

    public static bool PendingSaveRefreshAndSync
    {
        get => pendingSaveRefreshAndSync;
        set => pendingSaveRefreshAndSync = value;
    }

    public static int PushCommandScope()
    {
        commandScopeDepth += 1;
        return commandScopeDepth;
    }

    /// <summary>
    /// Only the outermost pop, at depth 0, runs ClearCommandScopedCaches. Inner pops leave the
    /// caches in place so nested scopes share one set of lookups.
    /// </summary>
    public static int PopCommandScope()
    {
        if (commandScopeDepth > 0)
        {
            commandScopeDepth -= 1;
        }

        if (commandScopeDepth == 0)
        {
            ClearCommandScopedCaches();
        }

        return commandScopeDepth;
    }

    public static int CommandScopeDepth => commandScopeDepth;

    public static List<LandClaim>? CachedAllClaimsForCommandScope
    {
        get => cachedAllClaimsForCommandScope;
        set => cachedAllClaimsForCommandScope = value;
    }

    public static Dictionary<LandClaim, LandClaim>? CachedDirectParentMapForCommandScope
    {
        get => cachedDirectParentMapForCommandScope;
        set => cachedDirectParentMapForCommandScope = value;
    }

    public static Dictionary<LandClaim, List<LandClaim>>? CachedChildClaimsByParentForCommandScope
    {
        get => cachedChildClaimsByParentForCommandScope;
        set => cachedChildClaimsByParentForCommandScope = value;
    }

    public static Dictionary<LandClaim, List<LandClaim>>? CachedAncestorClaimsForCommandScope
    {
        get => cachedAncestorClaimsForCommandScope;
        set => cachedAncestorClaimsForCommandScope = value;
    }

    public static Dictionary<LandClaim, List<LandClaim>>? CachedDescendantClaimsForCommandScope
    {
        get => cachedDescendantClaimsForCommandScope;
        set => cachedDescendantClaimsForCommandScope = value;
    }

    /// <summary>
    /// Keyed by owner UID, these snapshots are built and filled by callers; this class only stores
    /// and clears them.
    /// </summary>
    public static Dictionary<string, OwnerRootClaimAllowanceSnapshot>? CachedOwnerRootAllowanceByUidForCommandScope
    {
        get => cachedOwnerRootAllowanceByUidForCommandScope;
        set => cachedOwnerRootAllowanceByUidForCommandScope = value;
    }

    public static Dictionary<LandClaim, List<ClaimReflectionHelper.Box>>? CachedClaimBoxesForCommandScope
    {
        get => cachedClaimBoxesForCommandScope;
        set => cachedClaimBoxesForCommandScope = value;
    }

    public static Dictionary<LandClaim, long>? CachedClaimVolumeByClaimForCommandScope
    {
        get => cachedClaimVolumeByClaimForCommandScope;
        set => cachedClaimVolumeByClaimForCommandScope = value;
    }

    public static Dictionary<string, List<LandClaim>>? CachedContainingClaimsByPositionForCommandScope
    {
        get => cachedContainingClaimsByPositionForCommandScope;
        set => cachedContainingClaimsByPositionForCommandScope = value;
    }

    public static Dictionary<long, LandClaim>? CachedClaimsByIdForCommandScope
    {
        get => cachedClaimsByIdForCommandScope;
        set => cachedClaimsByIdForCommandScope = value;
    }

    public static Dictionary<string, LandClaim>? CachedClaimsByKeyForCommandScope
    {
        get => cachedClaimsByKeyForCommandScope;
        set => cachedClaimsByKeyForCommandScope = value;
    }

    public static bool SuppressNextSaveRefreshAndSync
    {
        get => suppressNextSaveRefreshAndSync;
        set => suppressNextSaveRefreshAndSync = value;
    }

    /// <summary>
    /// Unlike the other counters, this depth is also forced to zero by ClearCommandScopedCaches, so
    /// it cannot outlive the outermost command scope.
    /// </summary>
    public static bool IsInVanillaHighlightFastPathCommand => vanillaHighlightFastPathCommandDepth > 0;

    public static int PushVanillaHighlightFastPathCommand()
    {
        vanillaHighlightFastPathCommandDepth += 1;
        return vanillaHighlightFastPathCommandDepth;
    }

    public static int PopVanillaHighlightFastPathCommand()
    {
        if (vanillaHighlightFastPathCommandDepth > 0)
        {
            vanillaHighlightFastPathCommandDepth -= 1;
        }

        return vanillaHighlightFastPathCommandDepth;
    }


    /// <summary>
    /// Besides nulling every cached lookup, this resets suppressNextSaveRefreshAndSync and the
    /// highlight fast-path depth. It leaves commandScopeDepth itself unchanged.
    /// </summary>
    public static void ClearCommandScopedCaches()
    {
        cachedAllClaimsForCommandScope = null;
        cachedDirectParentMapForCommandScope = null;
        cachedChildClaimsByParentForCommandScope = null;
        cachedAncestorClaimsForCommandScope = null;
        cachedDescendantClaimsForCommandScope = null;
        cachedOwnerRootAllowanceByUidForCommandScope = null;
        cachedClaimBoxesForCommandScope = null;
        cachedClaimVolumeByClaimForCommandScope = null;
        cachedContainingClaimsByPositionForCommandScope = null;
        cachedClaimsByIdForCommandScope = null;
        cachedClaimsByKeyForCommandScope = null;
        suppressNextSaveRefreshAndSync = false;
        vanillaHighlightFastPathCommandDepth = 0;
    }

    public static int PushLoadClaimContext()
    {
        activeLoadClaimDepth += 1;
        return activeLoadClaimDepth;
    }

    public static int PopLoadClaimContext()
    {
        if (activeLoadClaimDepth > 0)
        {
            activeLoadClaimDepth -= 1;
        }

        return activeLoadClaimDepth;
    }

    /// <summary>
    /// Every push sets the flag, but only a non-blank reason replaces the stored one. Pushing "a"
    /// and then null leaves "a" in place; the last non-blank reason wins until the depth returns to
    /// zero.
    /// </summary>
    public static int PushNestedClaimFilteringSuppression(string? reason)
    {
        suppressNestedClaimFilteringDepth += 1;
        suppressNestedClaimFiltering = true;

        if (!string.IsNullOrWhiteSpace(reason))
        {
            nestedClaimFilteringReason = reason;
        }

        return suppressNestedClaimFilteringDepth;
    }

    /// <summary>
    /// The reason is not restored to an outer level's value on pop. It stays as the last pushed
    /// reason until the final pop clears it.
    /// </summary>
    public static int PopNestedClaimFilteringSuppression()
    {
        if (suppressNestedClaimFilteringDepth > 0)
        {
            suppressNestedClaimFilteringDepth -= 1;
        }

        suppressNestedClaimFiltering = suppressNestedClaimFilteringDepth > 0;
        if (!suppressNestedClaimFiltering)
        {
            nestedClaimFilteringReason = null;
        }

        return suppressNestedClaimFilteringDepth;
    }

    /// <summary>
    /// This field is not [ThreadStatic], so every thread shares it; the ConcurrentDictionary
    /// handles concurrent access. Player UID keys are compared case-insensitively.
    /// </summary>
    private static readonly ConcurrentDictionary<string, List<LandClaim>> DisplayedLandClaimsByPlayerUid = new(StringComparer.OrdinalIgnoreCase);

    public static void UpdateDisplayedLandClaims(string? playerUid, List<LandClaim>? claims)
    {
        if (string.IsNullOrWhiteSpace(playerUid))
        {
            return;
        }

        // A null or empty list means nothing is displayed, so the entry is removed rather than
        // stored empty.
        if (claims == null || claims.Count == 0)
        {
            DisplayedLandClaimsByPlayerUid.TryRemove(playerUid, out _);
            return;
        }

        // The caller's list is copied, so later changes to it do not affect the stored entry.
        DisplayedLandClaimsByPlayerUid[playerUid] = new List<LandClaim>(claims);
    }

    public static bool TryGetDisplayedLandClaims(string? playerUid, out List<LandClaim>? claims)
    {
        claims = null;
        if (string.IsNullOrWhiteSpace(playerUid))
        {
            return false;
        }

        // Returns false for a blank UID, a missing entry, or a stored list that is null or empty.
        // Otherwise it hands back the stored copy itself, not a new list.
        if (!DisplayedLandClaimsByPlayerUid.TryGetValue(playerUid, out var stored) || stored == null || stored.Count == 0)
        {
            return false;
        }

        claims = stored;
        return true;
    }

    /// <summary>
    /// Clears only the candidate area and leaves the candidate claim and owner UID set.
    /// </summary>
    public static void ClearArea()
    {
        currentCandidateArea = null;
    }

    /// <summary>
    /// Clears both halves of the delete context together so a parent is never left paired with
    /// another operation's children.
    /// </summary>
    public static void ClearDeleteContext()
    {
        pendingDeletedParentClaim = null;
        pendingDeletedChildClaims = null;
    }

    /// <summary>
    /// Resets this thread's claim, delete, add, suppression, load, resize and save state and
    /// empties the shared display map for all threads. It leaves commandScopeDepth, the
    /// command-scoped caches and the highlight fast-path depth as they are.
    /// </summary>
    public static void ClearAll()
    {
        currentCandidateClaim = null;
        currentCandidateArea = null;
        currentCandidateOwnerUid = null;
        pendingDeletedParentClaim = null;
        pendingDeletedChildClaims = null;
        isInAddCurrentArea = false;
        pendingAddCurrentArea = null;
        pendingAddCurrentAreaOwnerUid = null;
        suppressNestedClaimFiltering = false;
        suppressNestedClaimFilteringDepth = 0;
        nestedClaimFilteringReason = null;
        suppressLandInfoExpansion = false;
        activeLoadClaimDepth = 0;
        ignoreClaimResizeCommandDepth = 0;
        saveCommandDepth = 0;
        pendingSaveRefreshAndSync = false;
        DisplayedLandClaimsByPlayerUid.Clear();
    }

    /// <summary>
    /// A mutable per-owner aggregate that callers fill in. RootKeys compares case-insensitively, so
    /// keys differing only in case count as one entry.
    /// </summary>
    internal sealed class OwnerRootClaimAllowanceSnapshot
    {
        public HashSet<string> RootKeys { get; } = new(StringComparer.OrdinalIgnoreCase);

        public int RootCount { get; set; }

        public long TotalVolume { get; set; }
    }

}
