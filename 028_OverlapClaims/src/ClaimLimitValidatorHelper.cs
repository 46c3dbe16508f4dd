/*
 * Counts the distinct root claims an owner holds and adds up their volumes, caching one snapshot
 * per owner uid for the command scope. Roots come from the client sync cache when it can resolve
 * them; otherwise each claim stands as its own root.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace OverlapClaims;

internal static class ClaimLimitValidatorHelper
{
    public static ClaimOverlapContext.OwnerRootClaimAllowanceSnapshot BuildOwnerRootAllowanceSnapshotForOwner(
        List<LandClaim> allClaims,
        string ownerUid)
    {
        var normalizedOwnerUid = ownerUid ?? string.Empty;
        // A blank owner or an empty list gets a new zero snapshot that is not cached.
        if (string.IsNullOrWhiteSpace(normalizedOwnerUid) || allClaims is null || allClaims.Count == 0)
            return new ClaimOverlapContext.OwnerRootClaimAllowanceSnapshot();

        var cache = ClaimOverlapContext.CachedOwnerRootAllowanceByUidForCommandScope;
        cache ??= new Dictionary<string, ClaimOverlapContext.OwnerRootClaimAllowanceSnapshot>(StringComparer.OrdinalIgnoreCase);
        ClaimOverlapContext.CachedOwnerRootAllowanceByUidForCommandScope = cache;

        if (cache.TryGetValue(normalizedOwnerUid, out var cachedSnapshot) && cachedSnapshot is not null)
            return cachedSnapshot;

        var snapshot = new ClaimOverlapContext.OwnerRootClaimAllowanceSnapshot();
        var seenRootKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var claim in allClaims)
        {
            var claimOwnerUid = ClaimReflectionHelper.TryGetOwnerUid(claim) ?? string.Empty;
            // Owner matching ignores case, as do the snapshot cache and the root-key set.
            if (!string.Equals(claimOwnerUid, normalizedOwnerUid, StringComparison.OrdinalIgnoreCase))
                continue;

            // When the client sync cache cannot resolve a root, the claim itself is treated as the
            // root under its own claim key.
            if (!ClaimClientSyncCacheHelper.TryResolveCanonicalRootClaim(claim, out var rootClaim, out var rootKey) ||
                rootClaim is null ||
                string.IsNullOrWhiteSpace(rootKey))
            {
                rootClaim = claim;
                rootKey = ClaimIdentityHelper.GetClaimKey(claim);
            }

            // Each root is counted once: two owned claims under root "id:1" add 1 to RootCount and
            // add that root's volume once.
            if (!seenRootKeys.Add(rootKey))
                continue;

            snapshot.RootCount++;
            snapshot.RootKeys.Add(rootKey);
            // A negative volume is clamped to zero before it is added.
            snapshot.TotalVolume += Math.Max(0, ClaimHierarchyResolverHelper.GetClaimVolume(rootClaim!));
        }

        cache[normalizedOwnerUid] = snapshot;
        return snapshot;
    }
}
