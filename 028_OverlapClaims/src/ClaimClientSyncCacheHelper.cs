/*
 * Keeps a snapshot of derived data for every land claim and answers lookups from it: each claim's
 * parent, its ancestor chain, its descendants, its outline with subclaims cut out, a copy of the
 * claim with permissions merged from its ancestors, and a coarse X/Z spatial index. Query methods
 * take the current snapshot reference under the lock and then read it without locking. Refresh
 * builds a new snapshot and swaps it in under the lock, raising the version each time. Changes
 * arrive through MarkDirty followed by EnsureFresh, which tries an incremental update around the
 * changed claims and falls back to a full rebuild when too much changed. Initialize must run
 * before dirty marks are accepted, and Clear returns to an empty, uninitialised state.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace OverlapClaims;

internal static class ClaimClientSyncCacheHelper
{
    /// <summary>
    /// Guards CurrentSnapshot, Initialized, Dirty, DirtyReason and SnapshotVersion. It is held for
    /// flag updates and reference swaps, and also while the incremental path builds its spatial
    /// index, but not while claims are read or compared.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// object.MemberwiseClone is protected, so it is looked up by reflection once and invoked by
    /// CloneClaim to make shallow copies of LandClaim objects; if this lookup yields null,
    /// CloneClaim returns null and no precomputed clones are made.
    /// </summary>
    private static readonly MethodInfo? MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Replaced as a whole on every swap rather than edited. Because the incremental path creates
    /// new topology nodes instead of changing old ones, a reader holding an older reference keeps a
    /// consistent view.
    /// </summary>
    private static CacheSnapshot CurrentSnapshot = CacheSnapshot.Empty;
    /// <summary>
    /// False until Initialize runs and again after Clear; while false, MarkDirty does nothing and
    /// EnsureFresh never refreshes.
    /// </summary>
    private static bool Initialized;
    /// <summary>
    /// Cleared only after a successful swap, or after an incremental pass that finds no
    /// differences. A refresh that throws leaves it set, so the next EnsureFresh retries.
    /// </summary>
    private static bool Dirty;
    /// <summary>
    /// Holds the most recent MarkDirty reason; a later mark overwrites an earlier one instead of
    /// adding to it.
    /// </summary>
    private static string? DirtyReason;
    /// <summary>
    /// Incremented on every swap and copied into the snapshot's Version; Clear resets it to 0, the
    /// same value CacheSnapshot.Empty carries.
    /// </summary>
    private static long SnapshotVersion;
    /// <summary>
    /// A segmented outline with more pieces than this is discarded, so the claim is then reported
    /// as unsegmented.
    /// </summary>
    private const int MaxVisibleBoxesPerClaim = 256;
    /// <summary>
    /// When more keys than this differ from the previous snapshot, the incremental path returns
    /// false and a full rebuild runs instead.
    /// </summary>
    private const int MaxIncrementalDirectChanges = 32;
    /// <summary>
    /// Limit on the expanded set (changed claims, their old hierarchy and the claims nested with
    /// them); above it the full rebuild is used.
    /// </summary>
    private const int MaxIncrementalAffectedClaims = 192;
    /// <summary>
    /// Nesting limit for SerializeValue. Levels 0 to 3 are written in full, and anything deeper
    /// collapses to its type name, so differences that deep do not change a permission fingerprint.
    /// </summary>
    private const int MaxSerializationDepth = 3;
    /// <summary>
    /// Width in blocks of one square cell of the spatial index on X and Z; the Y axis is not
    /// indexed.
    /// </summary>
    private const int SpatialIndexChunkSize = 32;
    /// <summary>
    /// Limit on the cells one claim may occupy; a claim beyond it goes into SpatialOverflow, which
    /// every position query scans in full.
    /// </summary>
    private const int MaxSpatialChunksPerClaim = 4096;

    /// <summary>
    /// Per-claim value returned by GetOrderedClaimSyncStatesSnapshot; its SegmentedBoxes is a new
    /// list copied from the cached node, so callers can change it without touching the cache.
    /// </summary>
    public readonly struct ClaimSyncState
    {
        public ClaimSyncState(LandClaim claim, string key, long revision, bool isSubclaim, List<ClaimReflectionHelper.Box>? segmentedBoxes)
        {
            Claim = claim;
            Key = key;
            Revision = revision;
            IsSubclaim = isSubclaim;
            SegmentedBoxes = segmentedBoxes;
        }

        public LandClaim Claim { get; }
        public string Key { get; }
        public long Revision { get; }
        public bool IsSubclaim { get; }
        public List<ClaimReflectionHelper.Box>? SegmentedBoxes { get; }
        /// <summary>
        /// A null list and an empty list both count as unsegmented.
        /// </summary>
        public bool IsSegmented => SegmentedBoxes is { Count: > 0 };
    }

    /// <summary>
    /// Sets the flags first so MarkDirty is accepted from this point, drops any pending mark, then
    /// always performs a full rebuild with incremental updates disabled.
    /// </summary>
    public static void Initialize()
    {
        lock (Sync)
        {
            Initialized = true;
            Dirty = false;
            DirtyReason = null;
        }

        Refresh(reason: "startup", allowIncremental: false);
    }

    /// <summary>
    /// Forces a full rebuild even when nothing is marked dirty and whether or not Initialize has
    /// run; a blank reason is logged as startup-warmup.
    /// </summary>
    public static void WarmupFullCache(string reason)
    {
        ClaimOverlapContext.ClearCommandScopedCaches();
        Refresh(string.IsNullOrWhiteSpace(reason) ? "startup-warmup" : reason, allowIncremental: false);
    }

    /// <summary>
    /// Counts the claim list captured by the current snapshot, so the result is 0 before the first
    /// successful refresh and after Clear.
    /// </summary>
    public static int GetCachedClaimCount()
    {
        return GetSnapshot().AllClaims.Count;
    }

    /// <summary>
    /// Only records the request; nothing is rebuilt until EnsureFresh runs. A blank reason is
    /// stored as unspecified.
    /// </summary>
    public static void MarkDirty(string reason)
    {
        lock (Sync)
        {
            if (!Initialized)
            {
                return;
            }

            Dirty = true;
            DirtyReason = string.IsNullOrWhiteSpace(reason) ? "unspecified" : reason;
        }
    }

    /// <summary>
    /// The lock is held only to read the flag and build the log reason, and the refresh itself runs
    /// outside it. Example: a stored reason of claim-resize and a call with sync log as
    /// "claim-resize =&gt; sync"; with no stored reason only the caller's reason is used.
    /// </summary>
    public static void EnsureFresh(string reason)
    {
        bool refreshNeeded;
        string mergedReason;

        lock (Sync)
        {
            refreshNeeded = Initialized && Dirty;
            mergedReason = string.IsNullOrWhiteSpace(DirtyReason) ? reason : $"{DirtyReason} => {reason}";
        }

        if (!refreshNeeded)
        {
            return;
        }

        Refresh(mergedReason, allowIncremental: true);
    }

    /// <summary>
    /// Equivalent to MarkDirty followed by EnsureFresh, so the incremental path is allowed; before
    /// Initialize both steps do nothing.
    /// </summary>
    public static void RefreshAfterCommittedWorldChange(string reason)
    {
        ClaimOverlapContext.ClearCommandScopedCaches();
        MarkDirty(reason);
        EnsureFresh(reason);
    }

    /// <summary>
    /// Puts back the shared empty snapshot and resets the version, so later version comparisons
    /// start again from 0.
    /// </summary>
    public static void Clear()
    {
        lock (Sync)
        {
            CurrentSnapshot = CacheSnapshot.Empty;
            SnapshotVersion = 0;
            Initialized = false;
            Dirty = false;
            DirtyReason = null;
        }
    }

    /// <summary>
    /// Returns true whenever the snapshot knows the claim, even if it has no segmented outline; in
    /// that case segmentedBoxes stays null. A non-empty result is a copy of the cached list.
    /// </summary>
    public static bool TryGetSegmentedBoxes(LandClaim claim, out List<ClaimReflectionHelper.Box>? segmentedBoxes)
    {
        segmentedBoxes = null;

        if (!TryGetTopology(GetSnapshot(), claim, out ClaimTopology? topology) || topology == null)
        {
            return false;
        }

        if (topology.SegmentedBoxes is { Count: > 0 })
        {
            segmentedBoxes = [.. topology.SegmentedBoxes];
        }

        return true;
    }

    /// <summary>
    /// A root claim returns true with a null parent. False means either the claim is unknown or its
    /// recorded parent key is missing from ByKey.
    /// </summary>
    public static bool TryGetDirectParentClaim(LandClaim claim, out LandClaim? parentClaim)
    {
        parentClaim = null;

        CacheSnapshot snapshot = GetSnapshot();
        if (!TryGetTopology(snapshot, claim, out ClaimTopology? topology) || topology == null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(topology.ParentKey))
        {
            return true;
        }

        if (!snapshot.ByKey.TryGetValue(topology.ParentKey, out ClaimTopology? parentTopology) || parentTopology == null)
        {
            return false;
        }

        parentClaim = parentTopology.Claim;
        return true;
    }

    /// <summary>
    /// Counts all levels below the claim, not only direct children, though any descendant implies
    /// at least one child.
    /// </summary>
    public static bool TryHasDescendants(LandClaim claim, out bool hasDescendants)
    {
        hasDescendants = false;

        if (!TryGetTopology(GetSnapshot(), claim, out ClaimTopology? topology) || topology == null)
        {
            return false;
        }

        hasDescendants = topology.DescendantKeys.Count > 0;
        return true;
    }


    /// <summary>
    /// Only ByKey is searched, so the key must be in the same form ClaimIdentityHelper.GetClaimKey
    /// gave when the snapshot was built.
    /// </summary>
    public static bool TryResolveClaimByKey(string key, out LandClaim? claim)
    {
        claim = null;
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        CacheSnapshot snapshot = GetSnapshot();
        if (!snapshot.ByKey.TryGetValue(key, out ClaimTopology? topology) || topology == null || topology.Claim == null)
        {
            return false;
        }

        claim = topology.Claim;
        return true;
    }

    /// <summary>
    /// ChainKeys is ordered root first, so element 0 is the outermost enclosing claim, and a claim
    /// with an empty chain is its own root. On failure rootKey is an empty string rather than null.
    /// </summary>
    public static bool TryResolveCanonicalRootClaim(LandClaim claim, out LandClaim? rootClaim, out string? rootKey)
    {
        rootClaim = null;
        rootKey = string.Empty;

        CacheSnapshot snapshot = GetSnapshot();
        if (!TryGetTopology(snapshot, claim, out ClaimTopology? topology) || topology == null)
        {
            return false;
        }

        string canonicalRootKey = topology.ChainKeys != null && topology.ChainKeys.Count > 0
            ? topology.ChainKeys[0]
            : topology.Key;

        if (!snapshot.ByKey.TryGetValue(canonicalRootKey, out ClaimTopology? rootTopology) || rootTopology == null)
        {
            return false;
        }

        rootClaim = rootTopology.Claim;
        rootKey = rootTopology.Key;
        return true;
    }


    /// <summary>
    /// Returns the claim's whole tree, starting from its root, as objects taken from the caller's
    /// list rather than the cached ones. It returns false when an input is missing, when the claim
    /// is unknown to the snapshot, or when the root cannot be matched to an entry in allClaims.
    /// </summary>
    public static bool TryGetCanonicalSubtreeClaims(
        LandClaim claim,
        List<LandClaim>? allClaims,
        Func<LandClaim, string> getClaimKey,
        out List<LandClaim> subtreeClaims)
    {
        subtreeClaims = new List<LandClaim>();
        if (claim == null || allClaims == null || allClaims.Count == 0 || getClaimKey == null)
        {
            return false;
        }

        CacheSnapshot snapshot = GetSnapshot();
        if (!TryGetTopology(snapshot, claim, out ClaimTopology? topology) || topology == null)
        {
            return false;
        }

        string canonicalRootKey = topology.ChainKeys != null && topology.ChainKeys.Count > 0
            ? topology.ChainKeys[0]
            : topology.Key;

        if (!snapshot.ByKey.TryGetValue(canonicalRootKey, out ClaimTopology? rootTopology) || rootTopology == null)
        {
            return false;
        }

        // Three lookups over the caller's list, each keeping the first claim for a repeated key or
        // id. They let a cached node be matched back to the caller's own LandClaim object, by
        // claim id first, then by the caller's key, then by the cache's key.
        Dictionary<string, LandClaim> externalByKey = new(StringComparer.Ordinal);
        Dictionary<string, LandClaim> cacheByKey = new(StringComparer.Ordinal);
        Dictionary<long, LandClaim> externalByClaimId = [];
        foreach (LandClaim current in allClaims)
        {
            string externalKey = getClaimKey(current);
            if (!string.IsNullOrWhiteSpace(externalKey) && !externalByKey.ContainsKey(externalKey))
            {
                externalByKey[externalKey] = current;
            }

            string cacheKey = ClaimIdentityHelper.GetClaimKey(current);
            if (!string.IsNullOrWhiteSpace(cacheKey) && !cacheByKey.ContainsKey(cacheKey))
            {
                cacheByKey[cacheKey] = current;
            }

            long? claimId = ClaimReflectionHelper.TryGetClaimId(current);
            if (claimId.HasValue && !externalByClaimId.ContainsKey(claimId.Value))
            {
                externalByClaimId[claimId.Value] = current;
            }
        }

        // The root must match an entry in the caller's list; otherwise the call fails even though
        // the cache knows the claim.
        if (!TryResolveTopologyClaim(rootTopology, externalByKey, cacheByKey, externalByClaimId, out LandClaim? rootClaim) || rootClaim == null)
        {
            return false;
        }

        subtreeClaims.Add(rootClaim);
        // Compares by reference, so when two nodes match the same caller object, for example
        // through a shared claim id, that object is added only once.
        HashSet<LandClaim> visited = new(ClaimReflectionHelper.LandClaimReferenceComparer.Instance) { rootClaim };

        if (rootTopology.DescendantKeys != null)
        {
            // DescendantKeys is filled breadth first, so children come before grandchildren in the
            // result. Descendants that cannot be matched to the caller's list are skipped without
            // failing the call.
            foreach (string descendantKey in rootTopology.DescendantKeys)
            {
                if (string.IsNullOrWhiteSpace(descendantKey) || !snapshot.ByKey.TryGetValue(descendantKey, out ClaimTopology? descendantTopology) || descendantTopology == null)
                {
                    continue;
                }

                if (!TryResolveTopologyClaim(descendantTopology, externalByKey, cacheByKey, externalByClaimId, out LandClaim? resolvedDescendant) || resolvedDescendant == null)
                {
                    continue;
                }

                if (visited.Add(resolvedDescendant))
                {
                    subtreeClaims.Add(resolvedDescendant);
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Only claims with at least one ancestor carry a precomputed clone, so root claims return
    /// false. The cached clone is copied again by MemberwiseClone, which is shallow: reference-type
    /// members of the result, including the merged permission dictionaries, are the same objects as
    /// in the cached clone.
    /// </summary>
    public static bool TryClonePrecomputedClientClaim(LandClaim claim, out LandClaim? clone)
    {
        clone = null;

        if (!TryGetTopology(GetSnapshot(), claim, out ClaimTopology? topology) || topology?.PrecomputedClientClaim == null)
        {
            return false;
        }

        LandClaim? copy = CloneClaim(topology.PrecomputedClientClaim);

        if (copy == null)
        {
            return false;
        }

        clone = copy;
        return true;
    }

    /// <summary>
    /// Returns the snapshot's own list instance, not a copy.
    /// </summary>
    public static List<LandClaim> GetAllClaimsSnapshot()
    {
        return GetSnapshot().AllClaims;
    }

    /// <summary>
    /// Changes on every swap, including incremental swaps, but stays the same when an incremental
    /// pass finds no differences.
    /// </summary>
    public static long GetSnapshotVersion()
    {
        lock (Sync)
        {
            return CurrentSnapshot.Version;
        }
    }

    /// <summary>
    /// A claim counts as a subclaim when its chain root differs from its own key, which is the case
    /// exactly when it has a resolved parent.
    /// </summary>
    public static bool TryGetClaimSyncState(LandClaim claim, out bool isSubclaim, out List<ClaimReflectionHelper.Box>? segmentedBoxes, out string key, out long revision)
    {
        isSubclaim = false;
        segmentedBoxes = null;
        key = string.Empty;
        revision = 0;

        if (!TryGetTopology(GetSnapshot(), claim, out ClaimTopology? topology) || topology == null)
        {
            return false;
        }

        key = topology.Key;
        revision = topology.Revision;
        string canonicalRootKey = topology.ChainKeys != null && topology.ChainKeys.Count > 0
            ? topology.ChainKeys[0]
            : topology.Key;
        isSubclaim = !string.Equals(canonicalRootKey, topology.Key, StringComparison.Ordinal);

        if (topology.SegmentedBoxes is { Count: > 0 })
        {
            segmentedBoxes = [.. topology.SegmentedBoxes];
        }

        return true;
    }

    /// <summary>
    /// Builds a text stamp from everything that shapes what is sent for this claim.
    /// RuntimeHelpers.GetHashCode is an identity hash of the object, so replacing the claim object
    /// normally changes the stamp even when its data is equal. Shape:
    /// key|owner=uid|claimRef=hash|perm=fingerprint|parent=|boxes=0,0,0,16,256,16;|chain=root&gt;uid&gt;fp;key&gt;uid&gt;fp;|seg=-.
    /// </summary>
    public static bool TryGetOutgoingClaimCacheStamp(LandClaim claim, out string stamp)
    {
        stamp = string.Empty;

        CacheSnapshot snapshot = GetSnapshot();
        if (!TryGetTopology(snapshot, claim, out ClaimTopology? topology) || topology == null)
        {
            return false;
        }

        StringBuilder sb = new(256);
        sb.Append(topology.Key)
          .Append("|owner=").Append(topology.OwnerUid ?? string.Empty)
          .Append("|claimRef=").Append(RuntimeHelpers.GetHashCode(topology.Claim))
          .Append("|perm=").Append(topology.PermissionFingerprint)
          .Append("|parent=").Append(topology.ParentKey ?? string.Empty)
          .Append("|boxes=");
        AppendRangeBoxesFingerprint(sb, topology.Boxes);
        sb.Append("|chain=");
        // Every chain node's owner and fingerprint are included, the claim itself last, so a
        // permission change on any ancestor changes the stamp of every claim beneath it.
        if (topology.ChainKeys != null)
        {
            foreach (string chainKey in topology.ChainKeys)
            {
                if (!snapshot.ByKey.TryGetValue(chainKey, out ClaimTopology? chainNode) || chainNode == null)
                {
                    continue;
                }

                sb.Append(chainNode.Key).Append('>')
                  .Append(chainNode.OwnerUid ?? string.Empty).Append('>')
                  .Append(chainNode.PermissionFingerprint).Append(';');
            }
        }

        sb.Append("|seg=");
        AppendSegmentedBoxesFingerprint(sb, topology.SegmentedBoxes);

        stamp = sb.ToString();
        return true;
    }

    /// <summary>
    /// Revision restarts at 1 after a full rebuild, so the key and revision together identify a
    /// state only within one run of incremental updates.
    /// </summary>
    public static bool TryGetClaimCacheIdentity(LandClaim claim, out string key, out long revision)
    {
        key = string.Empty;
        revision = 0;

        if (!TryGetTopology(GetSnapshot(), claim, out ClaimTopology? topology) || topology == null)
        {
            return false;
        }

        key = topology.Key;
        revision = topology.Revision;
        return true;
    }

    /// <summary>
    /// Entries follow the order of AllClaims. Each claim is resolved by reference first and then by
    /// key, and claims that resolve neither way are left out.
    /// </summary>
    public static List<ClaimSyncState> GetOrderedClaimSyncStatesSnapshot()
    {
        CacheSnapshot snapshot = GetSnapshot();
        List<ClaimSyncState> states = new(snapshot.AllClaims.Count);
        foreach (LandClaim claim in snapshot.AllClaims)
        {
            if (!TryGetTopology(snapshot, claim, out ClaimTopology? topology) || topology == null)
            {
                continue;
            }

            bool isSubclaim = !string.Equals(topology.ChainKeys != null && topology.ChainKeys.Count > 0 ? topology.ChainKeys[0] : topology.Key, topology.Key, StringComparison.Ordinal);
            List<ClaimReflectionHelper.Box>? segmentedBoxes = topology.SegmentedBoxes is { Count: > 0 }
                ? [.. topology.SegmentedBoxes]
                : null;

            states.Add(new ClaimSyncState(claim, topology.Key, topology.Revision, isSubclaim, segmentedBoxes));
        }

        return states;
    }


    /// <summary>
    /// A copy of the keys whose revision moved in the last swap: all keys after a full rebuild,
    /// only the expanded set after an incremental update. An incremental pass that finds no
    /// differences leaves the previous set in place.
    /// </summary>
    public static HashSet<string> GetRevisedKeysSnapshot()
    {
        return new HashSet<string>(GetSnapshot().RevisedKeys, StringComparer.Ordinal);
    }

    /// <summary>
    /// The lock only keeps the reference read in step with swaps; callers then use the returned
    /// object without holding it.
    /// </summary>
    private static CacheSnapshot GetSnapshot()
    {
        lock (Sync)
        {
            return CurrentSnapshot;
        }
    }

    /// <summary>
    /// Reads all claims, then either applies an incremental update or builds and swaps in a full
    /// snapshot, logging which path ran and how long it took.
    /// </summary>
    private static void Refresh(string reason, bool allowIncremental)
    {
        long perfStart = OverlapClaimsModSystem.StartTiming();
        try
        {
            // Without a server API there is nothing to read, so the current snapshot and the dirty
            // flag are left untouched.
            ICoreServerAPI? api = OverlapClaimsModSystem.ServerApi;
            if (api == null)
            {
                return;
            }

            // A null claim list is treated as no claims, which rebuilds to an empty snapshot.
            List<LandClaim> allClaims = ClaimHierarchyResolverHelper.GetAllClaimsCached(api) ?? [];
            CacheSnapshot previousSnapshot = GetSnapshot();

            // With an empty previous snapshot there is nothing to compare against, so incremental
            // updates start only once a snapshot exists. A false result means the change was too
            // large, and control falls through to the full rebuild.
            if (allowIncremental && previousSnapshot.ByKey.Count > 0 && TryApplyIncrementalUpdate(previousSnapshot, allClaims, reason))
            {
                return;
            }

            // A full rebuild starts every claim at revision 1, and RevisedKeys below is set to
            // every key, so consumers treat all claims as changed.
            CacheSnapshot newSnapshot = BuildSnapshot(allClaims, 1);
            lock (Sync)
            {
                SnapshotVersion++;
                CurrentSnapshot = new CacheSnapshot(
                    SnapshotVersion,
                    allClaims,
                    newSnapshot.ByReference,
                    newSnapshot.ByKey,
                    new HashSet<string>(newSnapshot.ByKey.Keys, StringComparer.Ordinal),
                    newSnapshot.SpatialIndex,
                    newSnapshot.SpatialOverflow);
                Dirty = false;
                DirtyReason = null;
            }

            int segmentedCount = newSnapshot.ByKey.Values.Count(static node => node.SegmentedBoxes is { Count: > 0 });
            OverlapClaimsModSystem.Log(OverlapClaimsModSystem.AppendElapsed(
                $"CLAIM CLIENT VIEW CACHE FULL REBUILD: reason={reason}, claims={allClaims.Count}, segmentedParents={segmentedCount}",
                perfStart));
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed. Dirty is not cleared on this path, so the next
            // EnsureFresh retries.
            OverlapClaimsModSystem.Warn("Ошибка при обновлении claim client view cache: " + ex);
        }
    }

    /// <summary>
    /// Compares current claims with the previous snapshot. It then widens the changed keys to the
    /// claims they can affect, recomputes parents only for those, and rebuilds the hierarchy lists
    /// for all. Finally it raises revisions and recomputes outlines for the widened set, then
    /// swaps. It returns false, leaving the full rebuild to the caller, when either the direct or
    /// the widened set is over its limit.
    /// </summary>
    private static bool TryApplyIncrementalUpdate(CacheSnapshot previous, List<LandClaim> allClaims, string reason)
    {
        long perfStart = OverlapClaimsModSystem.StartTiming();
        Dictionary<string, CurrentClaimState> currentStates = BuildCurrentStates(allClaims);
        HashSet<string> directChanged = CollectDirectChanges(previous, currentStates);
        // Nothing differs: the snapshot, its version and its RevisedKeys stay as they are, and
        // only the dirty mark is cleared.
        if (directChanged.Count == 0)
        {
            lock (Sync)
            {
                Dirty = false;
                DirtyReason = null;
            }

            return true;
        }

        if (directChanged.Count > MaxIncrementalDirectChanges)
        {
            return false;
        }

        HashSet<string> affected = CollectAffectedKeys(previous, currentStates, directChanged);
        if (affected.Count > MaxIncrementalAffectedClaims)
        {
            return false;
        }

        // Every current claim gets a new node that copies the parent key, revision and outline of
        // its old node, so the previous snapshot's nodes are never modified and claims that were
        // removed simply drop out.
        Dictionary<string, ClaimTopology> nextByKey = BuildNextTopologyMap(previous, currentStates);

        // The candidate list holds every node, so an affected claim can still find a parent
        // outside the affected set. Claims that are not affected keep the parent copied from their
        // old node.
        List<ClaimTopology> nodes = nextByKey.Values.ToList();
        foreach (string key in affected)
        {
            if (nextByKey.TryGetValue(key, out ClaimTopology? node))
            {
                node.ParentKey = ResolveParentKey(node, nodes);
            }
        }

        // Children, chains and descendants are rebuilt for all nodes, because one changed parent
        // alters the chains of its whole subtree.
        ResolveHierarchy(nodes, nextByKey);
        HashSet<string> revisedKeys = ExpandRevisionAffectedKeys(previous, nextByKey, affected, directChanged);

        foreach (ClaimTopology node in nodes)
        {
            if (!revisedKeys.Contains(node.Key))
            {
                continue;
            }

            // New nodes start at revision 0 and move to 1. Existing nodes, copied with at least 1,
            // move up by one. Only revised nodes get a recomputed outline; the others keep the
            // outline copied from the old node.
            node.Revision = Math.Max(1, node.Revision + 1);
            node.SegmentedBoxes = ResolveSegmentedBoxes(node, nextByKey);
        }

        // Precomputed clones are rebuilt for every node that has a parent, not only revised ones,
        // because CloneTopology does not carry them over.
        PopulatePrecomputedClientClaims(nodes, nextByKey);

        Dictionary<LandClaim, ClaimTopology> byReference = new(ClaimReflectionHelper.LandClaimReferenceComparer.Instance);
        foreach (ClaimTopology node in nodes)
        {
            byReference[node.Claim] = node;
        }

        lock (Sync)
        {
            SnapshotVersion++;
            // Built while the lock is held, so any reader calling GetSnapshot waits until the
            // index is done.
            BuildSpatialIndex(nodes, out Dictionary<SpatialChunkKey, List<ClaimTopology>> spatialIndex, out List<ClaimTopology> spatialOverflow);
            CurrentSnapshot = new CacheSnapshot(SnapshotVersion, allClaims, byReference, nextByKey, new HashSet<string>(revisedKeys, StringComparer.Ordinal), spatialIndex, spatialOverflow);
            Dirty = false;
            DirtyReason = null;
        }

        int segmentedProdCount = nodes.Count(node => node.SegmentedBoxes is { Count: > 0 });
        OverlapClaimsModSystem.Log(OverlapClaimsModSystem.AppendElapsed(
            $"CLAIM CLIENT VIEW CACHE INCREMENTAL UPDATE: reason={reason}, claims={allClaims.Count}, directChanged={directChanged.Count}, affected={affected.Count}, revised={revisedKeys.Count}, segmentedParents={segmentedProdCount}",
            perfStart));
        return true;
    }

    /// <summary>
    /// Builds a complete snapshot from scratch with every node at baseRevision. The order of steps
    /// matters: parents come first, then the hierarchy lists that need parents, then outlines that
    /// need descendants, then clones that need chains. The returned version is 0, and Refresh
    /// re-wraps the parts with the real version and revised keys.
    /// </summary>
    private static CacheSnapshot BuildSnapshot(List<LandClaim> allClaims, long baseRevision)
    {
        Dictionary<string, CurrentClaimState> currentStates = BuildCurrentStates(allClaims);
        Dictionary<LandClaim, ClaimTopology> byReference = new(ClaimReflectionHelper.LandClaimReferenceComparer.Instance);
        Dictionary<string, ClaimTopology> byKey = new(StringComparer.Ordinal);
        List<ClaimTopology> nodes = new(currentStates.Count);

        foreach (CurrentClaimState state in currentStates.Values)
        {
            ClaimTopology topology = CreateTopology(state, baseRevision);
            byReference[state.Claim] = topology;
            byKey[state.Key] = topology;
            nodes.Add(topology);
        }

        ResolveParents(nodes);
        ResolveHierarchy(nodes, byKey);
        foreach (ClaimTopology node in nodes)
        {
            node.SegmentedBoxes = ResolveSegmentedBoxes(node, byKey);
        }

        PopulatePrecomputedClientClaims(nodes, byKey);

        BuildSpatialIndex(nodes, out Dictionary<SpatialChunkKey, List<ClaimTopology>> spatialIndex, out List<ClaimTopology> spatialOverflow);
        return new CacheSnapshot(0, allClaims, byReference, byKey, new HashSet<string>(byKey.Keys, StringComparer.Ordinal), spatialIndex, spatialOverflow);
    }

    /// <summary>
    /// Returns false only when the snapshot is empty. Otherwise it returns true, with the claims
    /// whose boxes contain the block at the position, taken from the position's index cell plus the
    /// overflow list.
    /// </summary>
    public static bool TryGetContainingClaimsOrdered(Vec3d position, out List<LandClaim> claims)
    {
        claims = [];
        CacheSnapshot snapshot = GetSnapshot();
        if (snapshot.ByKey.Count == 0)
        {
            return false;
        }

        // The position is floored to a block on each axis. Example: (-0.5, 70.2, 33.9) gives block
        // (-1, 70, 33), which lies in cell (-1, 1).
        long posX = (long)Math.Floor(position.X);
        long posY = (long)Math.Floor(position.Y);
        long posZ = (long)Math.Floor(position.Z);

        // Keyed by claim key, so a claim found both in the cell and in the overflow list is tested
        // once.
        Dictionary<string, ClaimTopology> candidatesByKey = new(StringComparer.Ordinal);
        SpatialChunkKey chunkKey = new(GetSpatialChunkCoordinate(posX), GetSpatialChunkCoordinate(posZ));

        if (snapshot.SpatialIndex.TryGetValue(chunkKey, out List<ClaimTopology>? chunkCandidates))
        {
            foreach (ClaimTopology candidate in chunkCandidates)
            {
                candidatesByKey[candidate.Key] = candidate;
            }
        }

        // Overflow claims are in no cell, so they are candidates for every position.
        foreach (ClaimTopology overflowCandidate in snapshot.SpatialOverflow)
        {
            candidatesByKey[overflowCandidate.Key] = overflowCandidate;
        }

        if (candidatesByKey.Count == 0)
        {
            // Пусто в позиционном индексе, но позиция была проиндексирована ⇒ точно нет clientview-claim-ов
            return true;
        }

        List<ClaimTopology> containing = [];

        // ContainsPoint includes the Max edge on every axis, so a block lying on a box's far face
        // counts as inside.
        foreach (ClaimTopology node in candidatesByKey.Values)
        {
            foreach (RangeBox rangeBox in node.Boxes)
            {
                if (rangeBox.ContainsPoint(posX, posY, posZ))
                {
                    containing.Add(node);
                    break;
                }
            }
        }

        // Largest volume first, so outer claims come before the claims nested in them. Ties go to
        // the lower claim id, with a missing id last, and then to the key in ordinal order.
        claims = containing
            .OrderByDescending(static node => node.Volume)
            .ThenBy(static node => node.ClaimId ?? long.MaxValue)
            .ThenBy(static node => node.Key, StringComparer.Ordinal)
            .Select(static node => node.Claim)
            .ToList();

        return true;
    }


    /// <summary>
    /// Adds each claim to every X/Z cell its boxes touch, or to the overflow list when it would
    /// occupy too many cells. Claims without boxes appear in neither, so position queries never
    /// find them.
    /// </summary>
    private static void BuildSpatialIndex(List<ClaimTopology> nodes, out Dictionary<SpatialChunkKey, List<ClaimTopology>> spatialIndex, out List<ClaimTopology> spatialOverflow)
    {
        spatialIndex = [];
        spatialOverflow = [];

        foreach (ClaimTopology node in nodes)
        {
            if (node.Boxes.Count == 0)
            {
                continue;
            }

            HashSet<SpatialChunkKey> chunkKeys = [];
            bool overflow = false;

            foreach (RangeBox rangeBox in node.Boxes)
            {
                if (!rangeBox.IsValid)
                {
                    continue;
                }

                long minChunkX = GetSpatialChunkCoordinate(rangeBox.MinX);
                long maxChunkX = GetSpatialChunkCoordinate(rangeBox.MaxX);
                long minChunkZ = GetSpatialChunkCoordinate(rangeBox.MinZ);
                long maxChunkZ = GetSpatialChunkCoordinate(rangeBox.MaxZ);
                // Cells covered by this box, counting both end cells. Example: X 0 to 4096 and Z 0
                // to 1024 give cells 0 to 128 and 0 to 32, so 129 × 33 = 4257, above the limit,
                // and the claim overflows.
                long chunkSpan = (maxChunkX - minChunkX + 1) * (maxChunkZ - minChunkZ + 1);
                // The running count is of distinct cells so far, while the new span may repeat
                // some of them, so several overlapping boxes can overflow before the distinct
                // total actually reaches the limit.
                if (chunkSpan > MaxSpatialChunksPerClaim || chunkKeys.Count + chunkSpan > MaxSpatialChunksPerClaim)
                {
                    overflow = true;
                    break;
                }

                for (long chunkX = minChunkX; chunkX <= maxChunkX; chunkX++)
                {
                    for (long chunkZ = minChunkZ; chunkZ <= maxChunkZ; chunkZ++)
                    {
                        chunkKeys.Add(new SpatialChunkKey(chunkX, chunkZ));
                    }
                }
            }

            if (overflow)
            {
                spatialOverflow.Add(node);
                continue;
            }

            foreach (SpatialChunkKey chunkKey in chunkKeys)
            {
                if (!spatialIndex.TryGetValue(chunkKey, out List<ClaimTopology>? bucket))
                {
                    bucket = [];
                    spatialIndex[chunkKey] = bucket;
                }

                bucket.Add(node);
            }
        }
    }

    /// <summary>
    /// Floor division, so negative coordinates map to the correct cell: 31 gives 0, 32 gives 1, -1
    /// gives -1 and -33 gives -2.
    /// </summary>
    private static long GetSpatialChunkCoordinate(long blockCoordinate)
    {
        return (long)Math.Floor(blockCoordinate / (double)SpatialIndexChunkSize);
    }

    /// <summary>
    /// Keyed by claim key, so if two claims share a key the later one in the list replaces the
    /// earlier. Volume is the sum of box volumes, which means overlapping boxes of one claim are
    /// counted twice.
    /// </summary>
    private static Dictionary<string, CurrentClaimState> BuildCurrentStates(List<LandClaim> allClaims)
    {
        Dictionary<string, CurrentClaimState> currentStates = new(StringComparer.Ordinal);
        foreach (LandClaim claim in allClaims)
        {
            List<RangeBox> boxes = GetRangeBoxes(claim);
            string key = ClaimIdentityHelper.GetClaimKey(claim);
            currentStates[key] = new CurrentClaimState
            {
                Key = key,
                ClaimId = ClaimReflectionHelper.TryGetClaimId(claim),
                Claim = claim,
                OwnerUid = ClaimReflectionHelper.TryGetOwnerUid(claim),
                Boxes = boxes,
                PermissionFingerprint = BuildPermissionFingerprint(claim),
                Volume = boxes.Sum(static box => box.Volume)
            };
        }

        return currentStates;
    }

    /// <summary>
    /// A key is a direct change when it is new, when it was removed, or when its owner, permission
    /// fingerprint, volume or box set differs. The claim object reference is not compared, so an
    /// equal claim held in a new object is no change, although its node still picks up the new
    /// object.
    /// </summary>
    private static HashSet<string> CollectDirectChanges(CacheSnapshot previous, Dictionary<string, CurrentClaimState> currentStates)
    {
        HashSet<string> changed = new(StringComparer.Ordinal);

        foreach (KeyValuePair<string, CurrentClaimState> pair in currentStates)
        {
            string key = pair.Key;
            CurrentClaimState current = pair.Value;

            if (!previous.ByKey.TryGetValue(key, out ClaimTopology? oldNode))
            {
                changed.Add(key);
                continue;
            }

            if (HasTopologyChanged(oldNode, current))
            {
                changed.Add(key);
            }
        }

        foreach (string key in previous.ByKey.Keys)
        {
            if (!currentStates.ContainsKey(key))
            {
                changed.Add(key);
            }
        }

        return changed;
    }

    private static bool HasTopologyChanged(ClaimTopology previous, CurrentClaimState current)
    {
        // Owner ids compare without regard to case; fingerprints must match exactly.
        if (!string.Equals(previous.OwnerUid, current.OwnerUid, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.Equals(previous.PermissionFingerprint, current.PermissionFingerprint, StringComparison.Ordinal))
        {
            return true;
        }

        // Volume is a cheap check before the set comparison below.
        if (previous.Volume != current.Volume)
        {
            return true;
        }

        if (!SameBoxes(previous.Boxes, current.Boxes))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Lists from GetRangeBoxes have no duplicates, so equal counts plus every box of a being found
    /// in b mean the two sets are equal, whatever their order.
    /// </summary>
    private static bool SameBoxes(List<RangeBox> a, List<RangeBox> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }

        HashSet<RangeBox> bset = new(b, RangeBoxComparer.Instance);
        foreach (RangeBox box in a)
        {
            if (!bset.Contains(box))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Starts from the direct changes and adds each changed claim's old parent, chain and
    /// descendants. It also adds current claims nested with the claim's old or new boxes, since
    /// those are the claims whose parent could now differ.
    /// </summary>
    private static HashSet<string> CollectAffectedKeys(
        CacheSnapshot previous,
        Dictionary<string, CurrentClaimState> currentStates,
        HashSet<string> directChangedKeys)
    {
        HashSet<string> affected = new(directChangedKeys, StringComparer.Ordinal);
        List<CurrentClaimState> allCurrents = currentStates.Values.ToList();

        foreach (string changedKey in directChangedKeys)
        {
            _ = previous.ByKey.TryGetValue(changedKey, out ClaimTopology? oldNode);
            _ = currentStates.TryGetValue(changedKey, out CurrentClaimState? currentNode);

            if (oldNode != null)
            {
                AddOldHierarchyClosure(affected, oldNode);
                // Both the old and the new footprint are checked, so a claim that moved out of, or
                // into, another claim brings that claim into the set.
                AddRelatedCurrentKeys(affected, allCurrents, oldNode.OwnerUid, oldNode.Boxes, changedKey);
            }

            if (currentNode != null)
            {
                AddRelatedCurrentKeys(affected, allCurrents, currentNode.OwnerUid, currentNode.Boxes, changedKey);
            }
        }

        return affected;
    }

    /// <summary>
    /// Covers claims whose parent or chain pointed at this claim before the change, including ones
    /// that may now need a different parent.
    /// </summary>
    private static void AddOldHierarchyClosure(HashSet<string> affected, ClaimTopology oldNode)
    {
        affected.Add(oldNode.Key);
        if (!string.IsNullOrWhiteSpace(oldNode.ParentKey))
        {
            affected.Add(oldNode.ParentKey!);
        }

        foreach (string key in oldNode.ChainKeys)
        {
            affected.Add(key);
        }

        foreach (string key in oldNode.DescendantKeys)
        {
            affected.Add(key);
        }
    }

    /// <summary>
    /// Adds every other current claim whose boxes fully cover, or are fully covered by, the changed
    /// boxes. Partial overlaps are not added, matching the containment test ResolveParentKey uses.
    /// With RequireSameOwner on, other owners are skipped, as they cannot be parent or child
    /// either.
    /// </summary>
    private static void AddRelatedCurrentKeys(HashSet<string> affected, List<CurrentClaimState> currentStates, string? changedOwnerUid, List<RangeBox> changedBoxes, string changedKey)
    {
        if (changedBoxes.Count == 0)
        {
            return;
        }

        foreach (CurrentClaimState state in currentStates)
        {
            if (string.Equals(state.Key, changedKey, StringComparison.Ordinal))
            {
                continue;
            }

            if (OverlapClaimsModSystem.Config.RequireSameOwner &&
                !string.Equals(state.OwnerUid, changedOwnerUid, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (ContainsByUnion(state.Boxes, changedBoxes) || ContainsByUnion(changedBoxes, state.Boxes))
            {
                affected.Add(state.Key);
            }
        }
    }

    /// <summary>
    /// Claims that are no longer present get no entry, so any parent key still naming one resolves
    /// to nothing in ResolveHierarchy.
    /// </summary>
    private static Dictionary<string, ClaimTopology> BuildNextTopologyMap(CacheSnapshot previous, Dictionary<string, CurrentClaimState> currentStates)
    {
        Dictionary<string, ClaimTopology> map = new(StringComparer.Ordinal);

        foreach (CurrentClaimState state in currentStates.Values)
        {
            if (previous.ByKey.TryGetValue(state.Key, out ClaimTopology? oldNode))
            {
                map[state.Key] = CloneTopology(oldNode, state);
            }
            else
            {
                map[state.Key] = CreateTopology(state, revision: 0);
            }
        }

        return map;
    }

    /// <summary>
    /// ChildKeys, ChainKeys, DescendantKeys, ParentKey and SegmentedBoxes start empty or null, to
    /// be filled by the later steps.
    /// </summary>
    private static ClaimTopology CreateTopology(CurrentClaimState state, long revision)
    {
        return new ClaimTopology
        {
            Key = state.Key,
            ClaimId = state.ClaimId,
            Claim = state.Claim,
            OwnerUid = state.OwnerUid,
            Boxes = CloneBoxes(state.Boxes),
            PermissionFingerprint = state.PermissionFingerprint,
            Volume = state.Volume,
            Revision = revision
        };
    }

    /// <summary>
    /// Takes fresh data from the current state but keeps the old parent key, outline and revision.
    /// The hierarchy lists start empty and ResolveHierarchy refills them. The revision is raised to
    /// at least 1.
    /// </summary>
    private static ClaimTopology CloneTopology(ClaimTopology oldNode, CurrentClaimState state)
    {
        return new ClaimTopology
        {
            Key = oldNode.Key,
            ClaimId = state.ClaimId,
            Claim = state.Claim,
            OwnerUid = state.OwnerUid,
            Boxes = CloneBoxes(state.Boxes),
            PermissionFingerprint = state.PermissionFingerprint,
            Volume = state.Volume,
            ParentKey = oldNode.ParentKey,
            SegmentedBoxes = oldNode.SegmentedBoxes == null ? null : new List<ClaimReflectionHelper.Box>(oldNode.SegmentedBoxes),
            Revision = Math.Max(1, oldNode.Revision)
        };
    }

    /// <summary>
    /// Copies the list so the node does not share it with the state it came from.
    /// </summary>
    private static List<RangeBox> CloneBoxes(List<RangeBox> boxes)
    {
        return boxes.Count == 0 ? [] : [.. boxes];
    }

    /// <summary>
    /// Picks the smallest claim that is strictly larger than the child and fully covers all of the
    /// child's boxes. Example: for a child of volume 1000 with covering candidates of 8000 (id 5),
    /// 4000 (id 9) and 4000 (id 3), the result is the 4000 claim with id 3. A child without boxes
    /// has no parent.
    /// </summary>
    private static string? ResolveParentKey(ClaimTopology child, List<ClaimTopology> nodes)
    {
        if (child.Boxes.Count == 0)
        {
            return null;
        }

        ClaimTopology? strongest = null;
        long strongestVolume = long.MaxValue;
        long strongestId = long.MaxValue;

        foreach (ClaimTopology parent in nodes)
        {
            if (ReferenceEquals(parent, child))
            {
                continue;
            }

            if (parent.Boxes.Count == 0)
            {
                continue;
            }

            if (OverlapClaimsModSystem.Config.RequireSameOwner &&
                !string.Equals(parent.OwnerUid, child.OwnerUid, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A strictly larger volume is required, so two claims of equal volume never parent
            // each other and parents found this way cannot form a loop.
            if (parent.Volume <= child.Volume)
            {
                continue;
            }

            if (!ContainsByUnion(parent.Boxes, child.Boxes))
            {
                continue;
            }

            // A missing claim id ranks after every real id when volumes tie.
            long parentId = parent.ClaimId ?? long.MaxValue;
            if (strongest == null ||
                parent.Volume < strongestVolume ||
                (parent.Volume == strongestVolume && parentId < strongestId))
            {
                strongest = parent;
                strongestVolume = parent.Volume;
                strongestId = parentId;
            }
        }

        return strongest?.Key;
    }

    private static void ResolveParents(List<ClaimTopology> nodes)
    {
        foreach (ClaimTopology node in nodes)
        {
            node.ParentKey = ResolveParentKey(node, nodes);
        }
    }

    /// <summary>
    /// Clears and refills the three lists on all nodes from the ParentKey values alone. Parent keys
    /// that are not in byKey are ignored, so such a node acts as a root.
    /// </summary>
    private static void ResolveHierarchy(List<ClaimTopology> nodes, Dictionary<string, ClaimTopology> byKey)
    {
        foreach (ClaimTopology node in nodes)
        {
            node.ChildKeys.Clear();
            node.ChainKeys.Clear();
            node.DescendantKeys.Clear();
        }

        foreach (ClaimTopology node in nodes)
        {
            if (node.ParentKey != null && byKey.TryGetValue(node.ParentKey, out ClaimTopology? parent))
            {
                parent.ChildKeys.Add(node.Key);
            }
        }

        foreach (ClaimTopology node in nodes)
        {
            List<string> chain = [];
            ClaimTopology? current = node;
            int guard = 0;
            // The guard stops the walk after nodes.Count + 1 steps, so a parent loop among kept
            // parent keys cannot hang it.
            while (current != null && guard++ < nodes.Count + 1)
            {
                chain.Add(current.Key);
                if (current.ParentKey == null || !byKey.TryGetValue(current.ParentKey, out current))
                {
                    break;
                }
            }

            // Reversed so the root comes first and the node itself last. Example: if A contains B
            // and B contains C, C's chain is [A, B, C].
            chain.Reverse();
            node.ChainKeys.AddRange(chain);
        }

        foreach (ClaimTopology node in nodes)
        {
            // Breadth-first walk over ChildKeys. The visited set stops repeats, so in the example
            // above A's descendants are [B, C].
            Queue<string> queue = new(node.ChildKeys);
            HashSet<string> visited = new(StringComparer.Ordinal);
            while (queue.Count > 0)
            {
                string childKey = queue.Dequeue();
                if (!visited.Add(childKey))
                {
                    continue;
                }

                node.DescendantKeys.Add(childKey);
                if (byKey.TryGetValue(childKey, out ClaimTopology? childNode))
                {
                    foreach (string grandKey in childNode.ChildKeys)
                    {
                        queue.Enqueue(grandKey);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Grows the affected set until every node whose chain or descendants include a revised key is
    /// revised, so each tree touching a change is revised as a whole. The old chains of directly
    /// changed claims are added at the end.
    /// </summary>
    private static HashSet<string> ExpandRevisionAffectedKeys(
        CacheSnapshot previous,
        Dictionary<string, ClaimTopology> nextByKey,
        HashSet<string> affectedKeys,
        HashSet<string> directChangedKeys)
    {
        HashSet<string> revised = new(affectedKeys, StringComparer.Ordinal);

        bool grow;
        do
        {
            grow = false;
            foreach (ClaimTopology node in nextByKey.Values)
            {
                if (revised.Contains(node.Key))
                {
                    continue;
                }

                // Example: if only C changed in the tree A, B, C, then B and A join because C is
                // among their descendants. A sibling D of C joins because A is in its chain. The
                // loop repeats until a pass adds nothing.
                if (node.ChainKeys.Any(revised.Contains) || node.DescendantKeys.Any(revised.Contains))
                {
                    revised.Add(node.Key);
                    grow = true;
                }
            }
        }
        while (grow);

        // Former ancestors of a changed claim are revised even when the claim is no longer below
        // them, because they are found only through the old snapshot.
        foreach (string changedKey in directChangedKeys)
        {
            if (previous.ByKey.TryGetValue(changedKey, out ClaimTopology? oldNode))
            {
                foreach (string key in oldNode.ChainKeys)
                {
                    revised.Add(key);
                }
            }
        }

        return revised;
    }

    /// <summary>
    /// Computes the claim's outline with all descendants' boxes removed. It returns null when the
    /// claim has no boxes or no descendants, when nothing is removed, when nothing is left, or when
    /// the pieces exceed the limit. Example: parent X 0 to 100, Y 0 to 10, Z 0 to 100, minus a
    /// child X 40 to 60, Z 40 to 60 with the same Y, leaves four boxes.
    /// </summary>
    private static List<ClaimReflectionHelper.Box>? ResolveSegmentedBoxes(ClaimTopology node, Dictionary<string, ClaimTopology> byKey)
    {
        if (node.Boxes.Count == 0 || node.DescendantKeys.Count == 0)
        {
            return null;
        }

        List<RangeBox> cutBoxes = [];
        foreach (string childKey in node.DescendantKeys)
        {
            if (!byKey.TryGetValue(childKey, out ClaimTopology? child))
            {
                continue;
            }

            if (child.Boxes.Count == 0)
            {
                continue;
            }

            cutBoxes.AddRange(child.Boxes);
        }

        if (cutBoxes.Count == 0)
        {
            return null;
        }

        // Merging the cut boxes first means fewer cuts, and so fewer splits, in SubtractUnion.
        cutBoxes = SimplifyBoxes(cutBoxes);

        List<RangeBox> segmented = SubtractUnion(node.Boxes, cutBoxes);
        segmented = SimplifyBoxes(segmented);

        // An empty result means the descendants cover the whole claim. In that case, as with too
        // many pieces, no outline is kept.
        if (segmented.Count == 0 || segmented.Count > MaxVisibleBoxesPerClaim)
        {
            return null;
        }

        // When the descendants do not actually remove any volume, the plain boxes already describe
        // the claim and no outline is stored.
        if (HaveSameCoverage(node.Boxes, segmented))
        {
            return null;
        }

        return segmented.Select(static box => box.ToClaimBox()).ToList();
    }

    /// <summary>
    /// Looks up the exact object first and then falls back to the claim key, so a claim held as a
    /// different object with the same key still finds its node.
    /// </summary>
    private static bool TryGetTopology(CacheSnapshot snapshot, LandClaim claim, out ClaimTopology? topology)
    {
        if (snapshot.ByReference.TryGetValue(claim, out topology))
        {
            return true;
        }

        string key = ClaimIdentityHelper.GetClaimKey(claim);
        return snapshot.ByKey.TryGetValue(key, out topology);
    }

    /// <summary>
    /// Converts the claim's boxes, dropping any with zero thickness on an axis and any exact
    /// duplicates; the RangeBox constructor also swaps reversed corners. A claim whose boxes cannot
    /// be read gets an empty list, which keeps it out of parenting and the spatial index.
    /// </summary>
    private static List<RangeBox> GetRangeBoxes(LandClaim claim)
    {
        if (!ClaimReflectionHelper.TryGetClaimBoxes(claim, out List<ClaimReflectionHelper.Box>? rawBoxes) || rawBoxes is not { Count: > 0 })
        {
            return [];
        }

        return rawBoxes
            .Select(static raw => new RangeBox(raw.MinX, raw.MinY, raw.MinZ, raw.MaxX, raw.MaxY, raw.MaxZ))
            .Where(static box => box.IsValid)
            .Distinct(RangeBoxComparer.Instance)
            .ToList();
    }

    /// <summary>
    /// True when every valid child box is fully covered by the union of the parent boxes, even if
    /// no single parent box covers it. Each parent box is subtracted from what remains of the child
    /// box in turn. Example: child X 0 to 10, parents X 0 to 6 and X 5 to 10 with the same Y and Z,
    /// leaves nothing, so it is covered. An empty child list gives true.
    /// </summary>
    private static bool ContainsByUnion(List<RangeBox> parentBoxes, List<RangeBox> childBoxes)
    {
        foreach (RangeBox childBox in childBoxes.Where(static box => box.IsValid))
        {
            List<RangeBox> remainder = [childBox];

            foreach (RangeBox parentBox in parentBoxes)
            {
                if (remainder.Count == 0)
                {
                    break;
                }

                List<RangeBox> next = new(remainder.Count);
                foreach (RangeBox leftover in remainder)
                {
                    if (!leftover.Intersects(parentBox))
                    {
                        next.Add(leftover);
                        continue;
                    }

                    RangeBox overlap = Intersect(leftover, parentBox);
                    if (!overlap.IsValid)
                    {
                        next.Add(leftover);
                        continue;
                    }

                    next.AddRange(Subtract(leftover, overlap));
                }

                remainder = next;
            }

            if (remainder.Count > 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Subtracts each cut from every remaining piece in turn and returns the pieces left. The
    /// pieces made from one source box do not overlap, because the slabs Subtract produces are
    /// disjoint.
    /// </summary>
    private static List<RangeBox> SubtractUnion(List<RangeBox> sources, List<RangeBox> cuts)
    {
        List<RangeBox> result = new(sources.Where(static box => box.IsValid));
        foreach (RangeBox cut in cuts.Where(static box => box.IsValid))
        {
            if (result.Count == 0)
            {
                break;
            }

            // One piece splits into at most six, hence the extra room.
            List<RangeBox> next = new(result.Count + 6);
            foreach (RangeBox source in result)
            {
                if (!source.Intersects(cut))
                {
                    next.Add(source);
                    continue;
                }

                RangeBox overlap = Intersect(source, cut);
                if (!overlap.IsValid)
                {
                    next.Add(source);
                    continue;
                }

                next.AddRange(Subtract(source, overlap));
            }

            result = next;
        }

        return result;
    }

    /// <summary>
    /// Returns an invalid, empty box when a and b do not overlap; callers check IsValid before
    /// using it.
    /// </summary>
    private static RangeBox Intersect(in RangeBox a, in RangeBox b)
    {
        return new RangeBox(
            Math.Max(a.MinX, b.MinX),
            Math.Max(a.MinY, b.MinY),
            Math.Max(a.MinZ, b.MinZ),
            Math.Min(a.MaxX, b.MaxX),
            Math.Min(a.MaxY, b.MaxY),
            Math.Min(a.MaxZ, b.MaxZ));
    }

    /// <summary>
    /// Splits the source around the cut into up to six disjoint slabs: two on X spanning the full Y
    /// and Z, two on Y within the X overlap, then two on Z within the X and Y overlap. Example:
    /// source 0 to 10 on each axis minus a cut X 2 to 4 that spans all of Y and Z leaves X 0 to 2
    /// and X 4 to 10.
    /// </summary>
    private static List<RangeBox> Subtract(in RangeBox source, in RangeBox cut)
    {
        List<RangeBox> result = new(6);
        if (!source.Intersects(cut))
        {
            result.Add(source);
            return result;
        }

        if (cut.Contains(source))
        {
            return result;
        }

        if (source.MinX < cut.MinX)
        {
            AddIfValid(source.MinX, source.MinY, source.MinZ, cut.MinX, source.MaxY, source.MaxZ);
        }
        if (cut.MaxX < source.MaxX)
        {
            AddIfValid(cut.MaxX, source.MinY, source.MinZ, source.MaxX, source.MaxY, source.MaxZ);
        }

        long overlapMinX = Math.Max(source.MinX, cut.MinX);
        long overlapMaxX = Math.Min(source.MaxX, cut.MaxX);

        if (source.MinY < cut.MinY)
        {
            AddIfValid(overlapMinX, source.MinY, source.MinZ, overlapMaxX, cut.MinY, source.MaxZ);
        }
        if (cut.MaxY < source.MaxY)
        {
            AddIfValid(overlapMinX, cut.MaxY, source.MinZ, overlapMaxX, source.MaxY, source.MaxZ);
        }

        long overlapMinY = Math.Max(source.MinY, cut.MinY);
        long overlapMaxY = Math.Min(source.MaxY, cut.MaxY);

        if (source.MinZ < cut.MinZ)
        {
            AddIfValid(overlapMinX, overlapMinY, source.MinZ, overlapMaxX, overlapMaxY, cut.MinZ);
        }
        if (cut.MaxZ < source.MaxZ)
        {
            AddIfValid(overlapMinX, overlapMinY, cut.MaxZ, overlapMaxX, overlapMaxY, source.MaxZ);
        }

        return result;

        void AddIfValid(long minX, long minY, long minZ, long maxX, long maxY, long maxZ)
        {
            RangeBox candidate = new(minX, minY, minZ, maxX, maxY, maxZ);
            if (candidate.IsValid)
            {
                result.Add(candidate);
            }
        }
    }

    /// <summary>
    /// Drops invalid boxes and duplicates, then keeps merging pairs that share a whole face until a
    /// full pass merges none. Example: X 0 to 2 and X 2 to 5 with equal Y and Z ranges become X 0
    /// to 5. The merging is greedy, so the result can hold more boxes than the fewest possible.
    /// </summary>
    private static List<RangeBox> SimplifyBoxes(List<RangeBox> boxes)
    {
        List<RangeBox> working = boxes.Where(static box => box.IsValid).Distinct(RangeBoxComparer.Instance).ToList();
        if (working.Count <= 1)
        {
            return working;
        }

        bool mergedAny;
        do
        {
            mergedAny = false;
            List<RangeBox> next = [];

            while (working.Count > 0)
            {
                RangeBox current = working[0];
                working.RemoveAt(0);

                bool replaced;
                do
                {
                    replaced = false;
                    for (int i = 0; i < working.Count; i++)
                    {
                        RangeBox candidate = working[i];
                        if (!TryMergeAdjacent(current, candidate, out RangeBox merged))
                        {
                            continue;
                        }

                        current = merged;
                        working.RemoveAt(i);
                        replaced = true;
                        mergedAny = true;
                        break;
                    }
                }
                while (replaced);

                next.Add(current);
            }

            working = next;
        }
        while (mergedAny);

        return working;
    }

    /// <summary>
    /// Merges two boxes only when they touch along one axis and match exactly on the other two, so
    /// the union is itself a single box. The six cases are b after a, and a after b, on X, Y and Z.
    /// </summary>
    private static bool TryMergeAdjacent(in RangeBox a, in RangeBox b, out RangeBox merged)
    {
        if (a.MinY == b.MinY && a.MaxY == b.MaxY && a.MinZ == b.MinZ && a.MaxZ == b.MaxZ && a.MaxX == b.MinX)
        {
            merged = new RangeBox(a.MinX, a.MinY, a.MinZ, b.MaxX, a.MaxY, a.MaxZ);
            return true;
        }
        if (a.MinY == b.MinY && a.MaxY == b.MaxY && a.MinZ == b.MinZ && a.MaxZ == b.MaxZ && b.MaxX == a.MinX)
        {
            merged = new RangeBox(b.MinX, a.MinY, a.MinZ, a.MaxX, a.MaxY, a.MaxZ);
            return true;
        }
        if (a.MinX == b.MinX && a.MaxX == b.MaxX && a.MinZ == b.MinZ && a.MaxZ == b.MaxZ && a.MaxY == b.MinY)
        {
            merged = new RangeBox(a.MinX, a.MinY, a.MinZ, a.MaxX, b.MaxY, a.MaxZ);
            return true;
        }
        if (a.MinX == b.MinX && a.MaxX == b.MaxX && a.MinZ == b.MinZ && a.MaxZ == b.MaxZ && b.MaxY == a.MinY)
        {
            merged = new RangeBox(a.MinX, b.MinY, a.MinZ, a.MaxX, a.MaxY, a.MaxZ);
            return true;
        }
        if (a.MinX == b.MinX && a.MaxX == b.MaxX && a.MinY == b.MinY && a.MaxY == b.MaxY && a.MaxZ == b.MinZ)
        {
            merged = new RangeBox(a.MinX, a.MinY, a.MinZ, a.MaxX, a.MaxY, b.MaxZ);
            return true;
        }
        if (a.MinX == b.MinX && a.MaxX == b.MaxX && a.MinY == b.MinY && a.MaxY == b.MaxY && b.MaxZ == a.MinZ)
        {
            merged = new RangeBox(a.MinX, a.MinY, b.MinZ, a.MaxX, a.MaxY, a.MaxZ);
            return true;
        }

        merged = default;
        return false;
    }

    /// <summary>
    /// Equal coverage means each box set fully covers the other.
    /// </summary>
    private static bool HaveSameCoverage(List<RangeBox> a, List<RangeBox> b)
    {
        return ContainsByUnion(a, b) && ContainsByUnion(b, a);
    }

    /// <summary>
    /// Writes a dash for no boxes; otherwise each box as six numbers followed by a semicolon, in
    /// list order.
    /// </summary>
    private static void AppendRangeBoxesFingerprint(StringBuilder sb, List<RangeBox>? boxes)
    {
        if (boxes == null || boxes.Count == 0)
        {
            sb.Append('-');
            return;
        }

        foreach (RangeBox box in boxes)
        {
            sb.Append(box.MinX).Append(',').Append(box.MinY).Append(',').Append(box.MinZ).Append(',')
              .Append(box.MaxX).Append(',').Append(box.MaxY).Append(',').Append(box.MaxZ).Append(';');
        }
    }

    private static void AppendSegmentedBoxesFingerprint(StringBuilder sb, List<ClaimReflectionHelper.Box>? boxes)
    {
        if (boxes == null || boxes.Count == 0)
        {
            sb.Append('-');
            return;
        }

        foreach (ClaimReflectionHelper.Box box in boxes)
        {
            sb.Append(box.MinX).Append(',').Append(box.MinY).Append(',').Append(box.MinZ).Append(',')
              .Append(box.MaxX).Append(',').Append(box.MaxY).Append(',').Append(box.MaxZ).Append(';');
        }
    }

    /// <summary>
    /// Gives each claim that has a parent a shallow clone whose permission-like dictionaries merge
    /// the values of its whole chain. Root claims and claims whose clone fails end up with null.
    /// </summary>
    private static void PopulatePrecomputedClientClaims(List<ClaimTopology> nodes, Dictionary<string, ClaimTopology> byKey)
    {
        foreach (ClaimTopology node in nodes)
        {
            node.PrecomputedClientClaim = null;

            if (node.ChainKeys == null || node.ChainKeys.Count <= 1)
            {
                continue;
            }

            LandClaim? clone = CloneClaim(node.Claim);
            if (clone == null)
            {
                continue;
            }

            TryApplyPrecomputedEffectivePermissions(clone, node, byKey);
            node.PrecomputedClientClaim = clone;
        }
    }

    /// <summary>
    /// Handles only readable and writable properties, and fields, whose names pass
    /// LooksLikePermissionMember and whose type is a dictionary. Returns true if at least one
    /// merged dictionary was written to the clone.
    /// </summary>
    private static bool TryApplyPrecomputedEffectivePermissions(object targetObject, ClaimTopology topology, Dictionary<string, ClaimTopology> byKey)
    {
        bool applied = false;

        foreach (MemberInfo member in ReflectionCacheHelper.GetMembers(targetObject.GetType(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            Type? portType;

            if (member is PropertyInfo property)
            {
                if (!property.CanRead || !property.CanWrite || !LooksLikePermissionMember(property.Name))
                {
                    continue;
                }

                if (!typeof(IDictionary).IsAssignableFrom(property.PropertyType))
                {
                    continue;
                }

                portType = property.PropertyType;
            }
            else if (member is FieldInfo field)
            {
                if (!LooksLikePermissionMember(field.Name) || !typeof(IDictionary).IsAssignableFrom(field.FieldType))
                {
                    continue;
                }

                portType = field.FieldType;
            }
            else
            {
                continue;
            }

            // Starts from an empty dictionary of the member's own type, so the values come only
            // from the chain, root first and the claim itself last. A Hashtable is used when no
            // instance can be made.
            IDictionary merged = CreateDictionaryInstance(portType) ?? new Hashtable();
            bool anySource = false;

            foreach (string key in topology.ChainKeys!)
            {
                if (!byKey.TryGetValue(key, out ClaimTopology? chainNode) || chainNode == null)
                {
                    continue;
                }

                IDictionary? source = ReflectionCacheHelper.GetMemberValue(chainNode.Claim, member) as IDictionary;
                if (source == null || source.Count == 0)
                {
                    continue;
                }

                MergePermissionDictionary(merged, source, portType);
                anySource = true;
            }

            // When no claim in the chain has entries, the member is left as MemberwiseClone set
            // it, sharing the original claim's object.
            if (!anySource)
            {
                continue;
            }

            if (ReflectionCacheHelper.TrySetMemberValue(targetObject, member, merged))
            {
                applied = true;
            }
        }

        return applied;
    }

    /// <summary>
    /// Merges source into target, matching keys after trimming and without regard to case. A
    /// matched key keeps the spelling first stored, and its values are combined by
    /// MergePermissionValue. Example: target {Build: true} and source {" build ": false, Use: true}
    /// give {Build: true, Use: true}.
    /// </summary>
    private static void MergePermissionDictionary(IDictionary target, IDictionary source, Type memberType)
    {
        Type valueType = InferDictionaryValueType(target, memberType);
        Dictionary<string, object?> existingByNormalized = new(StringComparer.OrdinalIgnoreCase);
        foreach (DictionaryEntry entry in target)
        {
            string normalizedKey = Norm(entry.Key?.ToString());
            if (!string.IsNullOrWhiteSpace(normalizedKey) && !existingByNormalized.ContainsKey(normalizedKey))
            {
                existingByNormalized[normalizedKey] = entry.Key;
            }
        }

        foreach (DictionaryEntry sourceEntry in source)
        {
            string sourceKey = Norm(sourceEntry.Key?.ToString());
            if (string.IsNullOrWhiteSpace(sourceKey))
            {
                continue;
            }

            existingByNormalized.TryGetValue(sourceKey, out object? actualKey);
            object mergedKey = actualKey ?? sourceEntry.Key ?? sourceKey;

            object? existingValue = actualKey is null ? null : target[actualKey];
            object? inheritedValue = sourceEntry.Value;
            target[mergedKey] = MergePermissionValue(existingValue, inheritedValue, valueType);
            if (!existingByNormalized.ContainsKey(sourceKey))
            {
                existingByNormalized[sourceKey] = mergedKey;
            }
        }
    }

    /// <summary>
    /// Combines two values for one permission key. Flags enums and bools are ORed, text lists are
    /// merged, and dictionaries are merged recursively. For any other type the existing value wins.
    /// A missing existing value takes a copy of the inherited one, and a missing inherited value
    /// keeps the existing one.
    /// </summary>
    private static object? MergePermissionValue(object? existingValue, object? inheritedValue, Type targetType)
    {
        if (existingValue == null)
        {
            return CloneSimpleValue(inheritedValue, targetType);
        }

        if (inheritedValue == null)
        {
            return existingValue;
        }

        Type existingType = existingValue.GetType();

        if (existingType.IsEnum)
        {
            try
            {
                // If either value cannot be converted to an unsigned 64-bit number, for example a
                // negative enum value, the catch keeps the existing value. Example: 0b01 with 0b10
                // gives 0b11.
                ulong left = Convert.ToUInt64(existingValue, CultureInfo.InvariantCulture);
                ulong right = Convert.ToUInt64(inheritedValue, CultureInfo.InvariantCulture);
                return Enum.ToObject(existingType, left | right);
            }
            catch
            {
                return existingValue;
            }
        }

        if (existingValue is bool left2 && inheritedValue is bool right2)
        {
            return left2 || right2;
        }

        if (existingValue is string left3 && inheritedValue is string right3)
        {
            // Both texts are split on comma, semicolon or bar, trimmed, and joined as a sorted
            // set. Example: "build, use" with "USE;chest" gives "build, chest, use", with the
            // first spelling of use kept.
            HashSet<string> parts = new(StringComparer.OrdinalIgnoreCase);
            foreach (string part in left3.Split([',', ';', '|'], StringSplitOptions.RemoveEmptyEntries).Select(static s => s.Trim()))
            {
                parts.Add(part);
            }

            foreach (string part in right3.Split([',', ';', '|'], StringSplitOptions.RemoveEmptyEntries).Select(static s => s.Trim()))
            {
                parts.Add(part);
            }

            return string.Join(", ", parts.OrderBy(static x => x, StringComparer.OrdinalIgnoreCase));
        }

        if (existingValue is IDictionary leftDict && inheritedValue is IDictionary rightDict)
        {
            // The existing dictionary is copied first, so the merged result is a new object.
            IDictionary merged = CreateDictionaryInstance(leftDict.GetType()) ?? new Hashtable();
            foreach (DictionaryEntry existingEntry in leftDict)
            {
                merged[existingEntry.Key] = CloneSimpleValue(existingEntry.Value, existingEntry.Value?.GetType() ?? typeof(object));
            }

            MergePermissionDictionary(merged, rightDict, leftDict.GetType());
            return merged;
        }

        return existingValue;
    }

    /// <summary>
    /// Copies dictionaries deeply, recursing into nested dictionaries. Primitives, strings,
    /// decimals, enums and Guids are returned as they are; any other object is returned as the same
    /// reference. A null value becomes an empty dictionary when the target type is a dictionary
    /// type, and null otherwise.
    /// </summary>
    private static object? CloneSimpleValue(object? value, Type targetType)
    {
        if (value == null)
        {
            return typeof(IDictionary).IsAssignableFrom(targetType) ? CreateDictionaryInstance(targetType) ?? new Hashtable() : null;
        }

        Type actualType = value.GetType();
        if (actualType.IsPrimitive || value is string or decimal || actualType.IsEnum || value is Guid)
        {
            return value;
        }

        if (value is IDictionary dict)
        {
            IDictionary clone = CreateDictionaryInstance(targetType) ?? new Hashtable();
            foreach (DictionaryEntry entry in dict)
            {
                clone[entry.Key] = CloneSimpleValue(entry.Value, entry.Value?.GetType() ?? typeof(object));
            }

            return clone;
        }

        return value;
    }

    /// <summary>
    /// Concrete types are built with their parameterless constructor. An interface or abstract type
    /// with two generic arguments becomes the matching Dictionary, and anything else becomes a
    /// Hashtable. Any exception, such as a missing constructor, gives null, and callers then fall
    /// back to Hashtable.
    /// </summary>
    private static IDictionary? CreateDictionaryInstance(Type t)
    {
        try
        {
            if (!typeof(IDictionary).IsAssignableFrom(t))
            {
                return null;
            }

            if (!t.IsInterface && !t.IsAbstract)
            {
                return Activator.CreateInstance(t) as IDictionary;
            }

            if (t.IsGenericType)
            {
                Type[] genericArgs = t.GetGenericArguments();
                if (genericArgs.Length == 2)
                {
                    Type target = typeof(Dictionary<,>).MakeGenericType(genericArgs[0], genericArgs[1]);
                    return Activator.CreateInstance(target) as IDictionary;
                }
            }

            return new Hashtable();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the runtime type of the first non-null value. Otherwise it uses the member type's
    /// second generic argument, and otherwise object. A freshly created target has no values, so on
    /// the first merge the member type decides.
    /// </summary>
    private static Type InferDictionaryValueType(IDictionary dict, Type memberType)
    {
        foreach (DictionaryEntry entry in dict)
        {
            if (entry.Value != null)
            {
                return entry.Value.GetType();
            }
        }

        if (memberType.IsGenericType)
        {
            Type[] generic = memberType.GetGenericArguments();
            if (generic.Length == 2)
            {
                return generic[1];
            }
        }

        return typeof(object);
    }


    /// <summary>
    /// Trims only; case is handled by the OrdinalIgnoreCase comparers that use this result.
    /// </summary>
    private static string Norm(string? value)
    {
        return value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// A shallow copy: reference-type members of the copy are the same objects as in the source. A
    /// failed invocation returns null instead of throwing.
    /// </summary>
    private static LandClaim? CloneClaim(LandClaim claim)
    {
        try
        {
            return MemberwiseCloneMethod?.Invoke(claim, null) as LandClaim;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Concatenates name=value; for each permission-like member in the order GetMembers returns
    /// them. Two claims compare equal only when their members come back in the same order with the
    /// same serialized values.
    /// </summary>
    private static string BuildPermissionFingerprint(LandClaim claim)
    {
        List<string> parts = [];
        foreach (MemberInfo member in ReflectionCacheHelper.GetMembers(claim.GetType(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (!LooksLikePermissionMember(member.Name))
            {
                continue;
            }

            object? value = ReflectionCacheHelper.GetMemberValue(claim, member);
            parts.Add(member.Name);
            parts.Add("=");
            parts.Add(SerializeValue(value, 0));
            parts.Add(";");
        }

        return string.Join(string.Empty, parts);
    }

    /// <summary>
    /// Exclusion is checked before inclusion, so OwnerName is rejected for containing name, and
    /// Description for desc. PermittedPlayerUids passes through permit. Matching is by substring,
    /// so use also matches names such as UserCount.
    /// </summary>
    private static bool LooksLikePermissionMember(string memberName)
    {
        string lower = memberName.ToLowerInvariant();
        if (lower.Contains("area") || lower.Contains("cuboid") || lower.Contains("bound") || lower == "box")
        {
            return false;
        }

        if (lower.Contains("name") || lower.Contains("title") || lower.Contains("desc") || lower.Contains("color"))
        {
            return false;
        }

        return lower.Contains("owner") ||
               lower.Contains("player") ||
               lower.Contains("uid") ||
               lower.Contains("member") ||
               lower.Contains("grant") ||
               lower.Contains("permit") ||
               lower.Contains("allow") ||
               lower.Contains("deny") ||
               lower.Contains("revoke") ||
               lower.Contains("access") ||
               lower.Contains("group") ||
               lower.Contains("role") ||
               lower.Contains("build") ||
               lower.Contains("use");
    }

    /// <summary>
    /// Produces a stable text form for comparison. Dictionary entries and list items are sorted, so
    /// enumeration order does not matter: {b:1, a:true} becomes {a:true,b:1}. Other objects are
    /// written as their type name followed by their permission-like members, recursively.
    /// </summary>
    private static string SerializeValue(object? value, int depth)
    {
        if (value == null)
        {
            return "null";
        }

        if (depth > MaxSerializationDepth)
        {
            return value.GetType().FullName ?? value.GetType().Name;
        }

        switch (value)
        {
            case string s:
                return s;
            case bool b:
                return b ? "true" : "false";
            case Enum enumValue:
                return enumValue.ToString();
        }

        Type type = value.GetType();
        if (type.IsPrimitive || value is decimal)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        if (value is IDictionary dict)
        {
            List<string> items = [];
            foreach (DictionaryEntry entry in dict)
            {
                items.Add(SerializeValue(entry.Key, depth + 1) + ":" + SerializeValue(entry.Value, depth + 1));
            }

            items.Sort(StringComparer.Ordinal);
            return "{" + string.Join(",", items) + "}";
        }

        if (value is IEnumerable enumerable && value is not string)
        {
            List<string> items = [];
            foreach (object? item in enumerable)
            {
                items.Add(SerializeValue(item, depth + 1));
            }

            items.Sort(StringComparer.Ordinal);
            return "[" + string.Join(",", items) + "]";
        }

        StringBuilder builder = new();
        builder.Append(type.FullName ?? type.Name).Append('{');
        foreach (MemberInfo member in ReflectionCacheHelper.GetMembers(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (!LooksLikePermissionMember(member.Name))
            {
                continue;
            }

            object? nested = ReflectionCacheHelper.GetMemberValue(value, member);
            builder.Append(member.Name).Append('=').Append(SerializeValue(nested, depth + 1)).Append(';');
        }
        builder.Append('}');
        return builder.ToString();
    }


    /// <summary>
    /// One immutable set of lookups built together. ByReference and ByKey point to the same nodes,
    /// and SpatialIndex and SpatialOverflow between them hold every claim that has boxes.
    /// </summary>
    private sealed class CacheSnapshot
    {
        public static readonly CacheSnapshot Empty = new(0, [], new Dictionary<LandClaim, ClaimTopology>(ClaimReflectionHelper.LandClaimReferenceComparer.Instance), new Dictionary<string, ClaimTopology>(StringComparer.Ordinal), new HashSet<string>(StringComparer.Ordinal), new Dictionary<SpatialChunkKey, List<ClaimTopology>>(), new List<ClaimTopology>());

        public CacheSnapshot(long version, List<LandClaim> allClaims, Dictionary<LandClaim, ClaimTopology> byReference, Dictionary<string, ClaimTopology> byKey, HashSet<string> revisedKeys, Dictionary<SpatialChunkKey, List<ClaimTopology>> spatialIndex, List<ClaimTopology> spatialOverflow)
        {
            Version = version;
            AllClaims = allClaims;
            ByReference = byReference;
            ByKey = byKey;
            RevisedKeys = revisedKeys;
            SpatialIndex = spatialIndex;
            SpatialOverflow = spatialOverflow;
        }

        public long Version { get; }
        public List<LandClaim> AllClaims { get; }
        public Dictionary<LandClaim, ClaimTopology> ByReference { get; }
        public Dictionary<string, ClaimTopology> ByKey { get; }
        public HashSet<string> RevisedKeys { get; }
        public Dictionary<SpatialChunkKey, List<ClaimTopology>> SpatialIndex { get; }
        public List<ClaimTopology> SpatialOverflow { get; }
    }

    /// <summary>
    /// Cached result for one claim. ParentKey, the three key lists, SegmentedBoxes, Revision and
    /// PrecomputedClientClaim are filled in after creation by the hierarchy, outline and clone
    /// steps, in that order.
    /// </summary>
    private sealed class ClaimTopology
    {
        public string Key { get; init; } = string.Empty;
        public long? ClaimId { get; init; }
        public LandClaim Claim { get; set; } = null!;
        public string? OwnerUid { get; set; }
        public List<RangeBox> Boxes { get; set; } = [];
        public string PermissionFingerprint { get; set; } = string.Empty;
        public long Volume { get; set; }
        public string? ParentKey { get; set; }
        public List<string> ChildKeys { get; } = [];
        public List<string> ChainKeys { get; } = [];
        public List<string> DescendantKeys { get; } = [];
        public List<ClaimReflectionHelper.Box>? SegmentedBoxes { get; set; }
        public long Revision { get; set; }
        public LandClaim? PrecomputedClientClaim { get; set; }
    }

    /// <summary>
    /// Data read from a claim on this pass, compared against the previous snapshot's node to detect
    /// changes.
    /// </summary>
    private sealed class CurrentClaimState
    {
        public string Key { get; init; } = string.Empty;
        public long? ClaimId { get; init; }
        public LandClaim Claim { get; init; } = null!;
        public string? OwnerUid { get; init; }
        public List<RangeBox> Boxes { get; init; } = [];
        public string PermissionFingerprint { get; init; } = string.Empty;
        public long Volume { get; init; }
    }

    /// <summary>
    /// Coordinates act as edges: Intersects and Volume treat two boxes that share a face as
    /// touching without overlap, and a box with equal Min and Max on an axis as empty.
    /// </summary>
    private readonly struct RangeBox
    {
        public readonly long MinX;
        public readonly long MinY;
        public readonly long MinZ;
        public readonly long MaxX;
        public readonly long MaxY;
        public readonly long MaxZ;

        /// <summary>
        /// Swaps reversed corners, so Min is never greater than Max on any axis.
        /// </summary>
        public RangeBox(long minX, long minY, long minZ, long maxX, long maxY, long maxZ)
        {
            MinX = Math.Min(minX, maxX);
            MinY = Math.Min(minY, maxY);
            MinZ = Math.Min(minZ, maxZ);
            MaxX = Math.Max(minX, maxX);
            MaxY = Math.Max(minY, maxY);
            MaxZ = Math.Max(minZ, maxZ);
        }

        /// <summary>
        /// A box with zero thickness on any axis is invalid and is dropped by most callers.
        /// </summary>
        public bool IsValid => MinX < MaxX && MinY < MaxY && MinZ < MaxZ;
        public long Volume
        {
            get
            {
                long dx = Math.Max(0L, MaxX - MinX);
                long dy = Math.Max(0L, MaxY - MinY);
                long dz = Math.Max(0L, MaxZ - MinZ);
                return dx * dy * dz;
            }
        }

        /// <summary>
        /// Strict comparisons, so boxes that only share a face do not intersect.
        /// </summary>
        public bool Intersects(in RangeBox other)
        {
            return MinX < other.MaxX && MaxX > other.MinX &&
                   MinY < other.MaxY && MaxY > other.MinY &&
                   MinZ < other.MaxZ && MaxZ > other.MinZ;
        }

        public bool Contains(in RangeBox other)
        {
            return MinX <= other.MinX && MaxX >= other.MaxX &&
                   MinY <= other.MinY && MaxY >= other.MaxY &&
                   MinZ <= other.MinZ && MaxZ >= other.MaxZ;
        }

        public ClaimReflectionHelper.Box ToClaimBox()
        {
            return new ClaimReflectionHelper.Box(MinX, MinY, MinZ, MaxX, MaxY, MaxZ);
        }

        /// <summary>
        /// Inclusive on both ends, unlike Intersects, so a point on the Max face counts as inside.
        /// </summary>
        public bool ContainsPoint(long x, long y, long z)
        {
            return x >= MinX && x <= MaxX
                && y >= MinY && y <= MaxY
                && z >= MinZ && z <= MaxZ;
        }

    }

    /// <summary>
    /// Value key for one cell of the spatial index; equality and hashing use both cell coordinates.
    /// </summary>
    private readonly struct SpatialChunkKey : IEquatable<SpatialChunkKey>
    {
        public SpatialChunkKey(long chunkX, long chunkZ)
        {
            ChunkX = chunkX;
            ChunkZ = chunkZ;
        }

        public long ChunkX { get; }
        public long ChunkZ { get; }

        public bool Equals(SpatialChunkKey other)
        {
            return ChunkX == other.ChunkX && ChunkZ == other.ChunkZ;
        }

        public override bool Equals(object? obj)
        {
            return obj is SpatialChunkKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(ChunkX, ChunkZ);
        }
    }

    /// <summary>
    /// Exact equality on all six coordinates, used to remove duplicate boxes and to compare box
    /// sets.
    /// </summary>
    private sealed class RangeBoxComparer : IEqualityComparer<RangeBox>
    {
        public static readonly RangeBoxComparer Instance = new();

        public bool Equals(RangeBox x, RangeBox y)
        {
            return x.MinX == y.MinX
                && x.MinY == y.MinY
                && x.MinZ == y.MinZ
                && x.MaxX == y.MaxX
                && x.MaxY == y.MaxY
                && x.MaxZ == y.MaxZ;
        }

        public int GetHashCode(RangeBox obj)
        {
            return HashCode.Combine(obj.MinX, obj.MinY, obj.MinZ, obj.MaxX, obj.MaxY, obj.MaxZ);
        }
    }

    /// <summary>
    /// Matches a cached node to an object in the caller's list, by claim id first, then by the
    /// caller's key, then by the cache's own key. It returns false when none of the three matches.
    /// </summary>
    private static bool TryResolveTopologyClaim(
        ClaimTopology topologyNode,
        Dictionary<string, LandClaim> externalByKey,
        Dictionary<string, LandClaim> cacheByKey,
        Dictionary<long, LandClaim> externalByClaimId,
        out LandClaim? canonicalClaim)
    {
        canonicalClaim = null;

        if (topologyNode.ClaimId.HasValue && externalByClaimId.TryGetValue(topologyNode.ClaimId.Value, out LandClaim? byId) && byId != null)
        {
            canonicalClaim = byId;
            return true;
        }

        if (!string.IsNullOrWhiteSpace(topologyNode.Key))
        {
            if (externalByKey.TryGetValue(topologyNode.Key, out LandClaim? byExternalKey) && byExternalKey != null)
            {
                canonicalClaim = byExternalKey;
                return true;
            }

            if (cacheByKey.TryGetValue(topologyNode.Key, out LandClaim? byCacheKey) && byCacheKey != null)
            {
                canonicalClaim = byCacheKey;
                return true;
            }
        }

        return false;
    }
}
