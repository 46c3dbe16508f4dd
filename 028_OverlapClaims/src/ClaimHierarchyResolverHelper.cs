/*
 * Builds and navigates a parent and child hierarchy over land claims, and finds the claims that
 * cover a world position. Most lookups first check ClaimOverlapContext's thread-static caches.
 * Parent, ancestor and containing-claim lookups also check the client sync cache. Only after that
 * does a lookup compute from the claim list and store its result back. The direct parent map is
 * the base structure: the child lookup, ancestors, descendants and root resolution all come from
 * it, while boxes and volumes feed the position ordering. Cached results persist until
 * ClearCommandScopedCaches runs, so callers must clear the caches, or use GetAllClaimsFresh,
 * before reading changed claims.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace OverlapClaims;

/// <summary>
/// Shared hierarchy resolution helpers used by both the server mod system and client-side command responses.
/// </summary>
internal static class ClaimHierarchyResolverHelper
{
    /// <summary>
    /// On the server this reads through the scoped cache. Otherwise it returns the world's claim
    /// list from the common API, or null when the API, the world or the claims collection is null.
    /// </summary>
    public static List<LandClaim>? GetAllClaimsForCurrentSide()
    {
        if (OverlapClaimsModSystem.ServerApi is not null)
            return GetAllClaimsCached(OverlapClaimsModSystem.ServerApi);

        var commonApi = OverlapClaimsModSystem.CommonApi;
        return commonApi?.World?.Claims?.All;
    }

    /// <summary>
    /// Claims are loaded through reflection once per scope, and later calls return that same list
    /// instance until the caches are cleared.
    /// </summary>
    public static List<LandClaim> GetAllClaimsCached(ICoreServerAPI sapi)
    {
        var cached = ClaimOverlapContext.CachedAllClaimsForCommandScope;
        if (cached is not null)
            return cached;

        cached = ClaimReflectionHelper.TryGetAllClaims(sapi);
        ClaimOverlapContext.CachedAllClaimsForCommandScope = cached;
        return cached;
    }

    public static List<LandClaim> GetAllClaimsFresh(ICoreServerAPI sapi)
    {
        // Every scoped cache is dropped, not just the claim list, so parent maps, boxes and
        // volumes built from the old list are not reused.
        ClaimOverlapContext.ClearCommandScopedCaches();
        return GetAllClaimsCached(sapi);
    }

    /// <summary>
    /// Resolves one direct parent for each claim using claim bounds/owner identity heuristics.
    /// Selection is deterministic and prefers the smallest matching parent volume and lowest id.
    /// </summary>
    public static Dictionary<LandClaim, LandClaim?> GetDirectParentMap(List<LandClaim> allClaims, ModConfig config)
    {
        // Once built, this map is returned for the rest of the scope without reading allClaims or
        // config, so a different list or config needs a cache clear first.
        var cached = ClaimOverlapContext.CachedDirectParentMapForCommandScope;
        if (cached is not null)
            return cached;

        var parentByClaim = new Dictionary<LandClaim, LandClaim?>(ClaimReflectionHelper.LandClaimReferenceComparer.Instance);
        // Every claim gets an entry, and a top-level claim gets a null value.
        foreach (var claim in allClaims)
            parentByClaim[claim] = ClaimReflectionHelper.GetDirectParentClaim(claim, allClaims, config);

        ClaimOverlapContext.CachedDirectParentMapForCommandScope = parentByClaim;
        return parentByClaim;
    }

    /// <summary>
    /// Builds an inverse map of parent claim to direct children in a single O(n) pass.
    /// </summary>
    public static Dictionary<LandClaim, List<LandClaim>> GetChildLookup(List<LandClaim> allClaims, ModConfig config)
    {
        var cached = ClaimOverlapContext.CachedChildClaimsByParentForCommandScope;
        if (cached is not null)
            return cached;

        // The child lookup is built from the same cached parent map, so the two stay consistent
        // within a scope.
        var directParentMap = GetDirectParentMap(allClaims, config);
        var childrenByParent = new Dictionary<LandClaim, List<LandClaim>>(ClaimReflectionHelper.LandClaimReferenceComparer.Instance);
        foreach (var claim in allClaims)
        {
            // Top-level claims add no edge, and each child is appended to its parent's list in
            // allClaims order.
            if (!directParentMap.TryGetValue(claim, out var parent) || parent is null)
                continue;

            if (!childrenByParent.TryGetValue(parent, out var children))
            {
                children = new List<LandClaim>();
                childrenByParent[parent] = children;
            }

            children.Add(claim);
        }

        ClaimOverlapContext.CachedChildClaimsByParentForCommandScope = childrenByParent;
        return childrenByParent;
    }

    public static LandClaim? GetDirectParent(LandClaim claim, List<LandClaim> allClaims, ModConfig config)
    {
        // A parent from the client sync cache takes priority over computed parents, and a synced
        // null parent is returned as is without falling back.
        if (ClaimClientSyncCacheHelper.TryGetDirectParentClaim(claim, out var cachedParent))
            return cachedParent;

        return GetDirectParentMap(allClaims, config).TryGetValue(claim, out var parent)
            ? parent
            : null;
    }

    /// <summary>
    /// Returns the ancestor chain from the parentmost root down to the requested child.
    /// The child is always the last entry in the returned list.
    /// </summary>
    public static List<LandClaim> GetRootToLeafChain(LandClaim claim, List<LandClaim> allClaims, ModConfig config)
    {
        // Ancestors arrive nearest-first, so they are reversed: for C under B under A, ancestors
        // [B, A] become the chain [A, B, C].
        var ancestors = GetAncestors(claim, allClaims, config);
        var chain = new List<LandClaim>(ancestors.Count + 1);

        for (var i = ancestors.Count - 1; i >= 0; i--)
        {
            chain.Add(ancestors[i]);
        }

        chain.Add(claim);
        return chain;
    }

    public static List<LandClaim> GetAncestors(LandClaim child, List<LandClaim> allClaims, ModConfig config)
    {
        var cache = ClaimOverlapContext.CachedAncestorClaimsForCommandScope;
        // Entries for each child accumulate in one scoped dictionary, so each child's ancestor
        // list is computed at most once per scope.
        if (cache is not null && cache.TryGetValue(child, out var cachedAncestors))
            return cachedAncestors;

        // A complete chain from the client sync cache is preferred over the computed parent map
        // and is cached the same way.
        if (TryGetAncestorsFromClientCache(child, out var syncedAncestors))
        {
            cache ??= new Dictionary<LandClaim, List<LandClaim>>(ClaimReflectionHelper.LandClaimReferenceComparer.Instance);
            cache[child] = syncedAncestors;
            ClaimOverlapContext.CachedAncestorClaimsForCommandScope = cache;
            return syncedAncestors;
        }

        var directParentMap = GetDirectParentMap(allClaims, config);

        var ancestors = new List<LandClaim>();
        var current = child;
        // Walks upward until it reaches a claim with no parent or no map entry, giving a list
        // ordered from the direct parent to the root.
        while (current is not null && directParentMap.TryGetValue(current, out var parent) && parent is not null)
        {
            ancestors.Add(parent);
            current = parent;
        }

        cache ??= new Dictionary<LandClaim, List<LandClaim>>(ClaimReflectionHelper.LandClaimReferenceComparer.Instance);
        cache[child] = ancestors;
        ClaimOverlapContext.CachedAncestorClaimsForCommandScope = cache;
        return ancestors;
    }

    /// <summary>
    /// Succeeds only when the client sync cache answers every step up to a root, and any unanswered
    /// step returns false so the caller uses the parent map instead.
    /// </summary>
    private static bool TryGetAncestorsFromClientCache(LandClaim child, out List<LandClaim> ancestors)
    {
        ancestors = new List<LandClaim>();

        var visited = new HashSet<LandClaim>(ClaimReflectionHelper.LandClaimReferenceComparer.Instance);
        var current = child;
        // The visited set stops a cyclic chain: revisiting a claim ends the loop, the partial list
        // is cleared and the method returns false.
        while (visited.Add(current))
        {
            if (!ClaimClientSyncCacheHelper.TryGetDirectParentClaim(current, out var parent))
                return false;

            if (parent is null)
                return true;

            ancestors.Add(parent);
            current = parent;
        }

        ancestors.Clear();
        return false;
    }

    /// <summary>
    /// Returns all descendants recursively (children, grandchildren, and deeper).
    /// </summary>
    public static List<LandClaim> GetDescendants(LandClaim parent, List<LandClaim> allClaims, ModConfig config)
    {
        var cache = ClaimOverlapContext.CachedDescendantClaimsForCommandScope;
        if (cache is not null && cache.TryGetValue(parent, out var cachedDescendants))
            return cachedDescendants;

        // Descendants are read from the cached child lookup, so they match the direct parent map
        // for this scope.
        var childrenByParent = GetChildLookup(allClaims, config);

        var descendants = new List<LandClaim>();
        // This is a breadth-first walk: direct children come first in their list order, then
        // grandchildren, and so on.
        var queue = new Queue<LandClaim>();

        // A claim with no children yields an empty list, and that empty list is still cached.
        if (childrenByParent.TryGetValue(parent, out var directChildren))
        {
            foreach (var child in directChildren)
                queue.Enqueue(child);
        }

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            descendants.Add(current);

            if (!childrenByParent.TryGetValue(current, out var nestedChildren))
                continue;

            foreach (var nested in nestedChildren)
                queue.Enqueue(nested);
        }

        cache ??= new Dictionary<LandClaim, List<LandClaim>>(ClaimReflectionHelper.LandClaimReferenceComparer.Instance);
        cache[parent] = descendants;
        ClaimOverlapContext.CachedDescendantClaimsForCommandScope = cache;
        return descendants;
    }

    /// <summary>
    /// Builds a claim-id lookup for quick parent resolution while preserving first-seen precedence on duplicates.
    /// </summary>
    public static Dictionary<long, LandClaim> GetClaimIdLookup(List<LandClaim> allClaims)
    {
        // Cached once per scope, so the list passed on a later call is ignored.
        var cached = ClaimOverlapContext.CachedClaimsByIdForCommandScope;
        if (cached is not null)
            return cached;

        var lookup = new Dictionary<long, LandClaim>();
        foreach (var claim in allClaims)
        {
            var claimId = ClaimReflectionHelper.TryGetClaimId(claim);
            // Claims without an id are left out, and when an id repeats, the earliest claim in
            // allClaims keeps it.
            if (claimId is null || lookup.ContainsKey(claimId.Value)) continue;
            lookup[claimId.Value] = claim;
        }

        ClaimOverlapContext.CachedClaimsByIdForCommandScope = lookup;
        return lookup;
    }

    /// <summary>
    /// Builds a generic claim-key lookup for quick parent resolution while preserving first-seen precedence on duplicates.
    /// </summary>
    public static Dictionary<string, LandClaim> GetClaimKeyLookup(
        List<LandClaim> allClaims,
        Func<LandClaim, string> getClaimKey)
    {
        // Once cached, later calls return this lookup without calling getClaimKey, so all callers
        // in a scope must use the same key function.
        var cached = ClaimOverlapContext.CachedClaimsByKeyForCommandScope;
        if (cached is not null)
            return cached;

        var lookup = new Dictionary<string, LandClaim>(StringComparer.Ordinal);
        foreach (var claim in allClaims)
        {
            var key = getClaimKey(claim);
            // Blank keys are skipped, and the first claim to produce a given key keeps it.
            if (string.IsNullOrWhiteSpace(key) || lookup.ContainsKey(key))
                continue;

            lookup[key] = claim;
        }

        ClaimOverlapContext.CachedClaimsByKeyForCommandScope = lookup;
        return lookup;
    }

    /// <summary>
    /// Resolves the topmost ancestor for the supplied child claim.
    /// </summary>
    public static LandClaim? ResolveRootClaim(LandClaim? claim, List<LandClaim> allClaims, ModConfig config)
    {
        if (claim is null)
            return null;

        // Uses only the computed parent map, not the client sync cache, and a claim with no parent
        // or no map entry is its own root.
        var directParentMap = GetDirectParentMap(allClaims, config);
        var root = claim;
        while (directParentMap.TryGetValue(root, out var parent) && parent is not null)
        {
            root = parent;
        }

        return root;
    }

    public static List<ClaimReflectionHelper.Box> GetClaimBoxes(LandClaim claim)
    {
        var cache = ClaimOverlapContext.CachedClaimBoxesForCommandScope;
        if (cache is not null && cache.TryGetValue(claim, out var cachedBoxes))
            return cachedBoxes;

        if (cache is null)
        {
            cache = new Dictionary<LandClaim, List<ClaimReflectionHelper.Box>>(ClaimReflectionHelper.LandClaimReferenceComparer.Instance);
        }

        // A claim whose boxes cannot be read is cached with an empty list, so within the scope it
        // has zero volume and contains no point.
        var boxes = ClaimReflectionHelper.TryGetClaimBoxes(claim, out var resolvedBoxes)
            ? resolvedBoxes
            : new List<ClaimReflectionHelper.Box>();

        cache[claim] = boxes;
        ClaimOverlapContext.CachedClaimBoxesForCommandScope = cache;
        return boxes;
    }

    public static long GetClaimVolume(LandClaim claim)
    {
        var cache = ClaimOverlapContext.CachedClaimVolumeByClaimForCommandScope;
        if (cache is not null && cache.TryGetValue(claim, out var cachedVolume))
            return cachedVolume;

        if (cache is null)
        {
            cache = new Dictionary<LandClaim, long>(ClaimReflectionHelper.LandClaimReferenceComparer.Instance);
        }

        // The volume is the total of VolumeInclusive over the claim's boxes, and it is 0 when
        // there are none.
        var volume = 0L;
        foreach (var box in GetClaimBoxes(claim))
        {
            volume += box.VolumeInclusive();
        }

        cache[claim] = volume;
        ClaimOverlapContext.CachedClaimVolumeByClaimForCommandScope = cache;
        return volume;
    }

    public static List<LandClaim> GetContainingClaimsOrdered(Vec3d position, IEnumerable<LandClaim> allClaims)
    {
        // A client-synced ordering takes priority and bypasses the scoped position cache.
        if (ClaimClientSyncCacheHelper.TryGetContainingClaimsOrdered(position, out var syncedContainingClaims))
            return syncedContainingClaims;

        // Flooring maps a point to its block: (-0.5, 3.9, 10.0) becomes (-1, 3, 10) with key
        // "-1:3:10", whereas a plain cast would turn -0.5 into 0.
        var x = (long)Math.Floor(position.X);
        var y = (long)Math.Floor(position.Y);
        var z = (long)Math.Floor(position.Z);
        var cacheKey = $"{x}:{y}:{z}";

        var cacheByPosition = ClaimOverlapContext.CachedContainingClaimsByPositionForCommandScope;
        if (cacheByPosition is not null && cacheByPosition.TryGetValue(cacheKey, out var cachedContainingClaims))
            return cachedContainingClaims;

        var matches = new List<(LandClaim Claim, long Volume)>();

        foreach (var claim in allClaims)
        {
            var boxes = GetClaimBoxes(claim);
            if (boxes.Count == 0) continue;

            var isMatch = false;
            foreach (var box in boxes)
            {
                // A claim matches when any one of its boxes contains the block.
                if (!box.ContainsPoint(x, y, z)) continue;
                isMatch = true;
                break;
            }

            if (!isMatch) continue;

            matches.Add((claim, GetClaimVolume(claim)));
        }

        // Ordered by largest volume first; ties go to ascending id, then claims without an id,
        // then ordinal claim key. For example, volumes 1000 (id 7), 64 (id 2) and 64 (no id) give
        // [id 7, id 2, no id].
        var containingClaims = matches
            .OrderByDescending(m => m.Volume)
            .ThenBy(m => ClaimReflectionHelper.TryGetClaimId(m.Claim) ?? long.MaxValue)
            .ThenBy(m => ClaimIdentityHelper.GetClaimKey(m.Claim), StringComparer.Ordinal)
            .Select(m => m.Claim)
            .ToList();

        // Each distinct block key gets its own entry, so points within the same block reuse one
        // result.
        cacheByPosition ??= new Dictionary<string, List<LandClaim>>(StringComparer.Ordinal);
        cacheByPosition[cacheKey] = containingClaims;
        ClaimOverlapContext.CachedContainingClaimsByPositionForCommandScope = cacheByPosition;
        return containingClaims;
    }
}
