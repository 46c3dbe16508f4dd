/*
 * Holds per-thread caches that the hierarchy and allowance helpers fill during one command, plus
 * the snapshot type for owner root allowances. Each cache starts as null on every thread, is
 * created lazily by the code that uses it, and lives until ClearCommandScopedCaches resets all of
 * them together.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace OverlapClaims;

/// <summary>
/// Command-scoped caches and shared result model for claim overlap analysis.
/// </summary>
internal static class ClaimOverlapContext
{
    /// <summary>
    /// ThreadStatic gives each thread its own copy of these fields, so work on one thread does not
    /// see another thread's caches, and each field starts as null on every thread.
    /// </summary>
    [ThreadStatic]
    private static List<LandClaim>? t_cachedAllClaimsForCommandScope;

    [ThreadStatic]
    private static Dictionary<LandClaim, LandClaim?>? t_cachedDirectParentMapForCommandScope;

    [ThreadStatic]
    private static Dictionary<LandClaim, List<LandClaim>>? t_cachedChildClaimsByParentForCommandScope;

    [ThreadStatic]
    private static Dictionary<long, LandClaim>? t_cachedClaimsByIdForCommandScope;

    [ThreadStatic]
    private static Dictionary<string, LandClaim>? t_cachedClaimsByKeyForCommandScope;

    [ThreadStatic]
    private static Dictionary<LandClaim, List<LandClaim>>? t_cachedAncestorClaimsForCommandScope;

    [ThreadStatic]
    private static Dictionary<LandClaim, List<LandClaim>>? t_cachedDescendantClaimsForCommandScope;

    [ThreadStatic]
    private static Dictionary<LandClaim, List<ClaimReflectionHelper.Box>>? t_cachedClaimBoxesForCommandScope;

    [ThreadStatic]
    private static Dictionary<LandClaim, long>? t_cachedClaimVolumeByClaimForCommandScope;

    /// <summary>
    /// Keyed by the floored "x:y:z" block string rather than by the exact position.
    /// </summary>
    [ThreadStatic]
    private static Dictionary<string, List<LandClaim>>? t_cachedContainingClaimsByPositionForCommandScope;

    /// <summary>
    /// Keyed by owner uid, case-insensitively when the allowance builder creates it.
    /// </summary>
    [ThreadStatic]
    private static Dictionary<string, OwnerRootClaimAllowanceSnapshot>? t_cachedOwnerRootAllowanceByUidForCommandScope;

    /// <summary>
    /// These properties only forward to the thread-static fields, so assigning null clears one
    /// cache and leaves the others untouched.
    /// </summary>
    public static List<LandClaim>? CachedAllClaimsForCommandScope
    {
        get => t_cachedAllClaimsForCommandScope;
        set => t_cachedAllClaimsForCommandScope = value;
    }

    public static Dictionary<LandClaim, LandClaim?>? CachedDirectParentMapForCommandScope
    {
        get => t_cachedDirectParentMapForCommandScope;
        set => t_cachedDirectParentMapForCommandScope = value;
    }

    public static Dictionary<LandClaim, List<LandClaim>>? CachedChildClaimsByParentForCommandScope
    {
        get => t_cachedChildClaimsByParentForCommandScope;
        set => t_cachedChildClaimsByParentForCommandScope = value;
    }

    public static Dictionary<long, LandClaim>? CachedClaimsByIdForCommandScope
    {
        get => t_cachedClaimsByIdForCommandScope;
        set => t_cachedClaimsByIdForCommandScope = value;
    }

    public static Dictionary<string, LandClaim>? CachedClaimsByKeyForCommandScope
    {
        get => t_cachedClaimsByKeyForCommandScope;
        set => t_cachedClaimsByKeyForCommandScope = value;
    }

    public static Dictionary<LandClaim, List<LandClaim>>? CachedAncestorClaimsForCommandScope
    {
        get => t_cachedAncestorClaimsForCommandScope;
        set => t_cachedAncestorClaimsForCommandScope = value;
    }

    public static Dictionary<LandClaim, List<LandClaim>>? CachedDescendantClaimsForCommandScope
    {
        get => t_cachedDescendantClaimsForCommandScope;
        set => t_cachedDescendantClaimsForCommandScope = value;
    }

    public static Dictionary<LandClaim, List<ClaimReflectionHelper.Box>>? CachedClaimBoxesForCommandScope
    {
        get => t_cachedClaimBoxesForCommandScope;
        set => t_cachedClaimBoxesForCommandScope = value;
    }

    public static Dictionary<LandClaim, long>? CachedClaimVolumeByClaimForCommandScope
    {
        get => t_cachedClaimVolumeByClaimForCommandScope;
        set => t_cachedClaimVolumeByClaimForCommandScope = value;
    }

    public static Dictionary<string, List<LandClaim>>? CachedContainingClaimsByPositionForCommandScope
    {
        get => t_cachedContainingClaimsByPositionForCommandScope;
        set => t_cachedContainingClaimsByPositionForCommandScope = value;
    }

    public static Dictionary<string, OwnerRootClaimAllowanceSnapshot>? CachedOwnerRootAllowanceByUidForCommandScope
    {
        get => t_cachedOwnerRootAllowanceByUidForCommandScope;
        set => t_cachedOwnerRootAllowanceByUidForCommandScope = value;
    }

    /// <summary>
    /// Resets all eleven caches at once, so derived data such as parent maps, volumes and allowance
    /// snapshots cannot outlive the claim list they were built from.
    /// </summary>
    public static void ClearCommandScopedCaches()
    {
        t_cachedAllClaimsForCommandScope = null;
        t_cachedDirectParentMapForCommandScope = null;
        t_cachedChildClaimsByParentForCommandScope = null;
        t_cachedClaimsByIdForCommandScope = null;
        t_cachedClaimsByKeyForCommandScope = null;
        t_cachedAncestorClaimsForCommandScope = null;
        t_cachedDescendantClaimsForCommandScope = null;
        t_cachedClaimBoxesForCommandScope = null;
        t_cachedClaimVolumeByClaimForCommandScope = null;
        t_cachedContainingClaimsByPositionForCommandScope = null;
        t_cachedOwnerRootAllowanceByUidForCommandScope = null;
    }

    /// <summary>
    /// A mutable allowance result; the cached instance itself is handed to callers, so any change
    /// to it persists for the scope.
    /// </summary>
    public sealed class OwnerRootClaimAllowanceSnapshot
    {
        /// <summary>
        /// When filled by BuildOwnerRootAllowanceSnapshotForOwner, this always equals
        /// RootKeys.Count, because both are updated only for a new root key.
        /// </summary>
        public int RootCount { get; set; }
        public long TotalVolume { get; set; }
        /// <summary>
        /// Root keys compare case-insensitively, matching the root-key set used while the snapshot
        /// is built.
        /// </summary>
        public HashSet<string> RootKeys { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
