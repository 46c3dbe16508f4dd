/*
 * Rewrites the land-claim data that server methods send to a player, so the client receives
 * reshaped claim objects instead of the server's own instances. Apply finds candidate methods by
 * reflection and attaches SerializationPrefix as a Harmony prefix to each. The prefix edits the
 * call's arguments in place. Highlight calls in the vanilla fast path pass through unchanged.
 * SendClaims calls get one full outgoing set, built from ClaimClientSyncCacheHelper sync states.
 * Other calls have each claim argument replaced by clones, which may be split into face-connected
 * cuboid pieces or carry materialized permissions. Two static caches hold the results: a full set
 * keyed by snapshot version, and per-claim outgoing sets keyed by sync key and stamp. Locks guard
 * both, and a thread-static flag stops the prefix from running again on its own re-invocations.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.MathTools;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace OverlapClaims;

internal static class ClaimClientSyncPatcher
{
    /// <summary>
    /// Guards the four CachedFullClaimSet* fields. BuildFullClaimSet holds it only while reading or
    /// storing them, not while building a new set.
    /// </summary>
    private static readonly object FullClaimSetCacheSync = new();
    /// <summary>
    /// Snapshot version the cached full set was built for. A cache hit also needs
    /// CachedFullClaimSet to be non-null, so the -1 start never hits on its own.
    /// </summary>
    private static long CachedFullClaimSetVersion = -1L;
    /// <summary>
    /// Guards CachedOutgoingClaimsByIdentity.
    /// </summary>
    private static readonly object OutgoingClaimCacheSync = new();
    /// <summary>
    /// When the per-claim cache holds this many entries and a new key arrives, the whole dictionary
    /// is cleared before the insert, so it never grows past this count.
    /// </summary>
    private const int MaxCachedOutgoingClaimSets = 4096;
    private const int MaxChildrenPerParent = 24;
    /// <summary>
    /// Limit on the intermediate segment count while child boxes are cut out of one parent. Going
    /// over it abandons segmentation for that claim.
    /// </summary>
    private const int MaxSegmentsPerClaim = 128;
    /// <summary>
    /// Limit on how many parents the legacy path may split within one prefix call. After that,
    /// claims are sent as unsplit permission clones.
    /// </summary>
    private const int MaxParentsToSegmentPerSync = 32;
    /// <summary>
    /// Per-claim outgoing results keyed by sync key, with ordinal string comparison. An entry is
    /// valid only while its stamp equals the claim's current stamp.
    /// </summary>
    private static readonly Dictionary<string, CachedOutgoingClaimSet> CachedOutgoingClaimsByIdentity = new(StringComparer.Ordinal);
    private static List<LandClaim>? CachedFullClaimSet;
    /// <summary>
    /// Sync keys in the same order as CachedFullClaimSet.
    /// </summary>
    private static List<string>? CachedFullClaimSetKeys;
    /// <summary>
    /// Maps each sync key to its position in CachedFullClaimSet. The next build uses it to reuse
    /// unchanged entries by index.
    /// </summary>
    private static Dictionary<string, int>? CachedFullClaimSetIndexByKey;

    /// <summary>
    /// Set only while InvokeOriginalForSplitClaims re-invokes a patched method. That call goes back
    /// through the Harmony patch, and this flag makes the prefix let it through. Being
    /// thread-static, it affects only the invoking thread.
    /// </summary>
    [ThreadStatic]
    private static bool _suppressSerializationPrefix;

    /// <summary>
    /// object.MemberwiseClone is protected, so it is looked up once with NonPublic and invoked by
    /// reflection in CloneClaim. It makes a shallow copy: reference members of a clone still point
    /// at the original's objects.
    /// </summary>
    private static readonly MethodInfo? MemberwiseCloneMethod = typeof(object).GetMethod(
        "MemberwiseClone",
        BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// One HarmonyMethod wrapping SerializationPrefix, shared by every patch Apply installs.
    /// </summary>
    private static readonly HarmonyMethod SerializationPrefixHarmonyMethod = new(
        typeof(ClaimClientSyncPatcher).GetMethod(
            nameof(SerializationPrefix),
            BindingFlags.Static | BindingFlags.NonPublic)!);

    /// <summary>
    /// Walks every non-client type in the Vintage Story assemblies and prefixes each matching
    /// method. It returns how many methods were patched. A failure on one method is logged and the
    /// walk continues.
    /// </summary>
    public static int Apply(Harmony harmony)
    {
        int patched = 0;
        // Identities of methods already considered in this run.
        HashSet<string> patchedMethodIdentities = new(StringComparer.Ordinal);

        foreach (Assembly asm in RuntimeReflectionHelper.EnumerateVintageStoryAssemblies())
        {
            foreach (Type type in ReflectionCacheHelper.GetTypes(asm))
            {
                if (RuntimeReflectionHelper.IsClientType(type))
                    continue;

                foreach (MethodInfo m in ReflectionCacheHelper.GetMethods(type,
                             BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                             BindingFlags.NonPublic))
                {
                    try
                    {
                        // Abstract methods, open generic methods, inherited copies and methods
                        // without an IL body are all skipped. None of them can take a prefix here,
                        // or they would be visited again under their declaring type.
                        if (m.IsAbstract)
                            continue;

                        if (m.ContainsGenericParameters)
                            continue;

                        if (m.DeclaringType != type)
                            continue;

                        if (m.GetMethodBody() == null)
                            continue;

                        // The module version id plus the metadata token identifies a method
                        // regardless of which MethodInfo object reflection returned. A method
                        // reached a second time is skipped before the candidate test.
                        string methodIdentity = $"{m.Module.ModuleVersionId}|{m.MetadataToken}";
                        if (!patchedMethodIdentities.Add(methodIdentity))
                            continue;

                        if (!IsClaimSyncCandidate(m))
                            continue;

                        // Installs a prefix only, with no postfix. The prefix decides per call
                        // whether the original runs.
                        harmony.Patch(
                            m,
                            SerializationPrefixHarmonyMethod,
                            null
                        );

                        patched++;
                        OverlapClaimsModSystem.Log(
                            $"PATCHED CLAIM CLIENT SYNC METHOD: {m.DeclaringType?.FullName}.{m}");
                    }
                    catch (Exception ex)
                    {
                        OverlapClaimsModSystem.Warn(
                            $"CLAIM CLIENT SYNC PATCH FAIL: method={type.FullName}.{m.Name}, error={ex.Message}");
                    }
                }
            }
        }

        // With zero patches, claim sync stays vanilla. Only a warning marks this, and 0 is still
        // returned to the caller.
        if (patched == 0)
        {
            OverlapClaimsModSystem.Warn("Не удалось найти методы серверной сериализации/sync land claims для патча.");
        }

        return patched;
    }

    /// <summary>
    /// A method qualifies only if it takes a player parameter and a claim or collection parameter,
    /// and its declaring type name plus method name (lowercased) contains "claim" or "land"
    /// together with a sync-like word. Example: "Foo.ClaimManager.SendToPlayer" contains "claim"
    /// and "send", so it qualifies if its parameters also match.
    /// </summary>
    private static bool IsClaimSyncCandidate(MethodInfo method)
    {
        ParameterInfo[] parameters = method.GetParameters();

        bool hasPlayer = parameters.Any(x =>
            typeof(IPlayer).IsAssignableFrom(x.ParameterType) ||
            typeof(IServerPlayer).IsAssignableFrom(x.ParameterType));

        bool hasClaims = parameters.Any(x =>
            typeof(LandClaim).IsAssignableFrom(x.ParameterType) ||
            IsClaimCollectionType(x.ParameterType));

        if (!hasPlayer || !hasClaims)
            return false;

        string full = ((method.DeclaringType?.FullName ?? "") + "." + method.Name).ToLowerInvariant();

        bool mentionsClaimLike = full.Contains("claim") || full.Contains("land");
        bool mentionsSyncLike =
            full.Contains("serialize") ||
            full.Contains("write") ||
            full.Contains("packet") ||
            full.Contains("send") ||
            full.Contains("sync") ||
            full.Contains("update") ||
            full.Contains("transmit");

        return mentionsClaimLike && mentionsSyncLike;
    }

    /// <summary>
    /// Arrays and single-argument generics qualify by their element type. Any other non-string
    /// IEnumerable also qualifies, whatever it holds, so the element checks in
    /// TryTransformClaimCollection do the real filtering.
    /// </summary>
    private static bool IsClaimCollectionType(Type type)
    {
        if (type == typeof(string))
            return false;

        if (type.IsArray)
            return typeof(LandClaim).IsAssignableFrom(type.GetElementType() ?? typeof(object));

        if (type.IsGenericType)
        {
            Type[] ga = type.GetGenericArguments();
            if (ga.Length == 1 && typeof(LandClaim).IsAssignableFrom(ga[0]))
                return true;
        }

        return typeof(System.Collections.IEnumerable).IsAssignableFrom(type);
    }

    /// <summary>
    /// The Harmony prefix. Returning true runs the original with __args as edited here, and Harmony
    /// passes those edits on to it. Returning false skips the original, which is used only after
    /// the split highlight calls have been made.
    /// </summary>
    private static bool SerializationPrefix(
        MethodBase __originalMethod,
        object? __instance,
        object?[] __args)
    {
        // Re-entrant calls from InvokeOriginalForSplitClaims, and calls made while
        // ClaimOverlapContext ignores claim resize commands, run the original untouched.
        if (_suppressSerializationPrefix || ClaimOverlapContext.IsIgnoringClaimResizeCommands)
            return true;

        long startedAt = OverlapClaimsModSystem.StartTiming();
        try
        {
            // The first IPlayer argument decides the recipient. A missing player or blank UID
            // leaves the call unmodified.
            IPlayer? player = ExtractPlayer(__args);
            string playerUid = player?.PlayerUID ?? string.Empty;
            if (string.IsNullOrWhiteSpace(playerUid))
                return true;

            // Highlight methods inside a vanilla highlight fast-path command are not rewritten.
            // During a claim load, the first LandClaim argument is still recorded for the player
            // before the original runs.
            if (IsResendHighlightsMethod(__originalMethod) && ClaimOverlapContext.IsInVanillaHighlightFastPathCommand)
            {
                string reason = ClaimOverlapContext.IsInLoadClaim ? "load" : "selection";
                if (ClaimOverlapContext.IsInLoadClaim)
                {
                    foreach (object? loadArg in __args)
                    {
                        if (loadArg is LandClaim loaded)
                        {
                            ClaimOwnerTransferHelper.RecordLoadedClaimForPlayer(playerUid, loaded);
                            break;
                        }
                    }
                }

                OverlapClaimsModSystem.DeepDebug(() =>
                    OverlapClaimsModSystem.AppendElapsed(
                        $"CLAIM CLIENT SYNC HIGHLIGHT FAST-PATH: method={__originalMethod}, player={playerUid}, reason={reason}, mode=vanilla-resendhighlights",
                        startedAt));
                return true;
            }

            // Runs before any ClaimClientSyncCacheHelper snapshot is read in this call. The label
            // carries the patched method's name.
            ClaimClientSyncCacheHelper.EnsureFresh("serialization:" + __originalMethod.Name);

            // These two start null and are filled lazily by whichever helper first needs them.
            // Passing them by ref shares them across all arguments, so each is built at most once
            // per prefix call.
            List<LandClaim>? allClaims = null;
            Dictionary<LandClaim, List<ClaimReflectionHelper.Box>>? directChildBoxesByParent = null;

            // A SendClaims call is served from the full precomputed set. If that rewrite finds
            // nothing to replace, the call falls through to the per-argument rewrite below.
            if (IsSendClaimsMethod(__originalMethod) &&
                TryRewriteSendClaimsArguments(__args, playerUid, ref allClaims, ref directChildBoxesByParent))
            {
                OverlapClaimsModSystem.DeepDebug(() =>
                    OverlapClaimsModSystem.AppendElapsed(
                        $"CLAIM CLIENT SYNC REWRITE: method={__originalMethod}, player={playerUid}, mode=full-cache-sendclaims",
                        startedAt));
                return true;
            }

            bool changed = false;
            // Counts parents split on the legacy path during this call, for comparison with
            // MaxParentsToSegmentPerSync.
            int segmentedParentsThisSync = 0;

            for (int i = 0; i < __args.Length; i++)
            {
                object? arg = __args[i];
                if (arg == null)
                    continue;

                if (arg is LandClaim oneClaim)
                {
                    // Every claim passed to a highlight method is recorded for the player, whether
                    // or not it ends up split.
                    if (IsResendHighlightsMethod(__originalMethod))
                    {
                        ClaimOwnerTransferHelper.RecordLoadedClaimForPlayer(playerUid, oneClaim);
                    }

                    List<LandClaim> outgoingClaims = BuildOutgoingClaims(
                        oneClaim,
                        ref allClaims,
                        ref directChildBoxesByParent,
                        ref segmentedParentsThisSync);

                    // One highlight call can show only one claim, so a split claim is sent as one
                    // original call per piece and the patched call itself is skipped. Any later
                    // arguments are not examined in that case.
                    if (IsResendHighlightsMethod(__originalMethod) && outgoingClaims.Count > 1)
                    {
                        InvokeOriginalForSplitClaims(__originalMethod, __instance, __args, i, outgoingClaims);
                        return false;
                    }

                    // A single different instance replaces the argument. For non-highlight
                    // methods, a result of several pieces leaves the original claim in place.
                    if (outgoingClaims.Count == 1 && !ReferenceEquals(outgoingClaims[0], oneClaim))
                    {
                        __args[i] = outgoingClaims[0];
                        changed = true;
                    }

                    continue;
                }

                // Claim collections are replaced as a whole by a new array or list. The caller's
                // collection object is left unmodified.
                if (TryTransformClaimCollection(arg, playerUid, ref allClaims, ref directChildBoxesByParent, ref segmentedParentsThisSync, out object? transformed))
                {
                    __args[i] = transformed!;
                    changed = true;
                }
            }

            if (changed)
            {
                OverlapClaimsModSystem.DeepDebug(() =>
                    OverlapClaimsModSystem.AppendElapsed(
                        $"CLAIM CLIENT SYNC REWRITE: method={__originalMethod}, player={playerUid}",
                        startedAt));
            }

            return true;
        }
        catch (Exception ex)
        {
            // Errors are logged and the original still runs. Arguments already replaced before the
            // exception stay replaced.
            OverlapClaimsModSystem.Warn("Ошибка в ClaimClientSyncPatcher.SerializationPrefix: " + ex);
            return true;
        }
    }

    /// <summary>
    /// Returns the first argument that is an IPlayer, or null.
    /// </summary>
    private static IPlayer? ExtractPlayer(object?[] args)
    {
        foreach (object? arg in args)
        {
            if (arg is IPlayer player)
                return player;
        }

        return null;
    }

    /// <summary>
    /// Matches any method whose name contains "ResendHighlights", and also any "Highlight" method
    /// on a type whose name contains "CmdLand". All comparisons ignore case.
    /// </summary>
    private static bool IsResendHighlightsMethod(MethodBase method)
    {
        string name = method.Name;
        string declaring = method.DeclaringType?.Name ?? string.Empty;
        return name.IndexOf("ResendHighlights", StringComparison.OrdinalIgnoreCase) >= 0
            || (declaring.IndexOf("CmdLand", StringComparison.OrdinalIgnoreCase) >= 0
                && name.IndexOf("Highlight", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private static bool IsSendClaimsMethod(MethodBase method)
    {
        return string.Equals(method.Name, "SendClaims", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Calls the patched method once per piece, each time with a copy of the argument array whose
    /// claim slot holds that piece. Constructors are not re-invoked.
    /// </summary>
    private static void InvokeOriginalForSplitClaims(
        MethodBase originalMethod,
        object? instance,
        object?[] args,
        int claimArgIndex,
        List<LandClaim> splitClaims)
    {
        if (originalMethod is not MethodInfo method)
            return;

        // The reflective Invoke passes through the Harmony patch again. This flag makes that
        // nested prefix return true immediately, so the pieces are not split a second time.
        _suppressSerializationPrefix = true;
        try
        {
            foreach (LandClaim claim in splitClaims)
            {
                object?[] callArgs = (object?[])args.Clone();
                callArgs[claimArgIndex] = claim;
                method.Invoke(instance, callArgs);
            }
        }
        finally
        {
            // Cleared in finally, so an exception thrown by the original cannot leave rewriting
            // disabled on this thread.
            _suppressSerializationPrefix = false;
        }
    }

    /// <summary>
    /// Computes the parent's area minus the boxes of its direct children, then groups what remains
    /// into face-connected components. It returns false when the claim has no children in the map,
    /// has no valid boxes, or exceeds MaxSegmentsPerClaim, and also when nothing remains after the
    /// cut.
    /// </summary>
    private static bool TryResolveSegmentedComponents(
        LandClaim originalClaim,
        Dictionary<LandClaim, List<ClaimReflectionHelper.Box>> directChildBoxesByParent,
        out List<List<ClaimReflectionHelper.Box>> components)
    {
        components = null!;

        if (!directChildBoxesByParent.TryGetValue(originalClaim, out List<ClaimReflectionHelper.Box>? childBoxes) || childBoxes == null || childBoxes.Count == 0)
        {
            // Fallback when the reference lookup misses: a linear scan accepting the same
            // reference or a claim ClaimsMatch considers equal. The first key in dictionary order
            // wins.
            LandClaim? fallbackParent = directChildBoxesByParent.Keys.FirstOrDefault(parent =>
                ReferenceEquals(parent, originalClaim) ||
                ClaimReflectionHelper.ClaimsMatch(parent, originalClaim));

            if (fallbackParent == null || !directChildBoxesByParent.TryGetValue(fallbackParent, out childBoxes) || childBoxes == null || childBoxes.Count == 0)
                return false;
        }

        if (!ClaimReflectionHelper.TryGetClaimBoxes(originalClaim, out List<ClaimReflectionHelper.Box>? parentBoxes) || parentBoxes.Count == 0)
            return false;

        // Invalid child boxes are dropped, and the rest are cut out smallest first.
        childBoxes = childBoxes
            .Where(IsValidBox)
            .OrderBy(b => b.VolumeInclusive())
            .ToList();

        List<ClaimReflectionHelper.Box> segments = new(parentBoxes.Where(IsValidBox));

        // Each child is subtracted from every current segment. A segment it touches is replaced by
        // at most six disjoint pieces surrounding the overlap, and segments it does not touch are
        // kept.
        foreach (ClaimReflectionHelper.Box child in childBoxes)
        {
            List<ClaimReflectionHelper.Box> next = new(segments.Count + 6);

            foreach (ClaimReflectionHelper.Box segment in segments)
            {
                if (!segment.Intersects(child))
                {
                    next.Add(segment);
                    continue;
                }

                ClaimReflectionHelper.Box overlap = IntersectInclusive(segment, child);
                if (!IsValidBox(overlap))
                {
                    next.Add(segment);
                    continue;
                }

                next.AddRange(SegmentBoxOrdered(segment, overlap));
            }

            segments = next;
            // Checked after each child, so one large cut can exceed the limit even if later merges
            // would have shrunk the count.
            if (segments.Count > MaxSegmentsPerClaim)
                return false;
        }

        if (segments.Count == 0)
            return false;

        // The first merge reduces the box count before clipping. Clipping can cut boxes along
        // parent-box borders, hence the second merge before grouping.
        segments = MergeFaceAdjacentBoxes(segments);
        segments = ClipSegmentsToParentCoverage(segments, parentBoxes);

        if (segments.Count == 0)
            return false;

        segments = MergeFaceAdjacentBoxes(segments);
        components = GroupConnectedSegments(segments);
        return components.Count > 0;
    }

    /// <summary>
    /// Maps each claim that has children to the concatenated boxes of its direct children. Keys use
    /// reference equality. A child's parent is the smallest other claim of the same owner whose
    /// merged boxes fully contain it and whose total volume is strictly larger. Work grows with the
    /// square of the claim count.
    /// </summary>
    private static Dictionary<LandClaim, List<ClaimReflectionHelper.Box>> BuildDirectChildBoxesMap(List<LandClaim> allClaims)
    {
        Dictionary<LandClaim, List<ClaimReflectionHelper.Box>> direct =
            new(ClaimReflectionHelper.LandClaimReferenceComparer.Instance);

        Dictionary<LandClaim, List<ClaimReflectionHelper.Box>> effectiveBoxes =
            new(ClaimReflectionHelper.LandClaimReferenceComparer.Instance);

        Dictionary<LandClaim, List<ClaimReflectionHelper.Box>> effectiveUnions =
            new(ClaimReflectionHelper.LandClaimReferenceComparer.Instance);

        // Claims without readable or valid boxes are left out, both as parents and as children.
        foreach (LandClaim claim in allClaims)
        {
            if (!ClaimReflectionHelper.TryGetClaimBoxes(claim, out List<ClaimReflectionHelper.Box>? boxes) || boxes.Count == 0)
                continue;

            List<ClaimReflectionHelper.Box> validBoxes = boxes.Where(IsValidBox).ToList();
            if (validBoxes.Count == 0)
                continue;

            effectiveBoxes[claim] = validBoxes;
            // The merged union is used only for the containment test, which needs fewer and larger
            // boxes. Volumes and the stored child boxes use the raw valid boxes.
            effectiveUnions[claim] = MergeFaceAdjacentBoxes(new List<ClaimReflectionHelper.Box>(validBoxes));
        }

        foreach (KeyValuePair<LandClaim, List<ClaimReflectionHelper.Box>> kv in effectiveBoxes)
        {
            LandClaim child = kv.Key;
            List<ClaimReflectionHelper.Box> childBoxes = kv.Value;
            LandClaim? strictestParent = null;
            long smallestParentVolume = long.MaxValue;
            long strictestParentId = long.MaxValue;

            foreach (KeyValuePair<LandClaim, List<ClaimReflectionHelper.Box>> candidate in effectiveBoxes)
            {
                LandClaim parent = candidate.Key;
                List<ClaimReflectionHelper.Box> parentBoxes = candidate.Value;

                if (ReferenceEquals(parent, child))
                    continue;

                // Owner UIDs are compared ignoring case, so only claims of the same owner nest.
                if (!string.Equals(ClaimReflectionHelper.TryGetOwnerUid(parent), ClaimReflectionHelper.TryGetOwnerUid(child), StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!effectiveUnions.TryGetValue(parent, out List<ClaimReflectionHelper.Box>? parentUnionBoxes) || parentUnionBoxes.Count == 0)
                    continue;

                if (!ClaimFullyContainsByUnion(parentUnionBoxes, childBoxes))
                    continue;

                long parentVolume = parentBoxes.Sum(b => b.VolumeInclusive());
                long childVolume = childBoxes.Sum(b => b.VolumeInclusive());
                long parentId = ClaimReflectionHelper.TryGetClaimId(parent) ?? long.MaxValue;

                // A strictly larger volume is required, so two claims with identical boxes never
                // become each other's parent.
                if (parentVolume <= childVolume) continue;

                // Ties on volume go to the lower claim id, and a claim with no id counts as
                // long.MaxValue. Example: a child inside A (volume 1000, id 7) and B (volume 1000,
                // id 3) is assigned to B.
                if (strictestParent == null ||
                    parentVolume < smallestParentVolume ||
                    (parentVolume == smallestParentVolume && parentId < strictestParentId))
                {
                    strictestParent = parent;
                    smallestParentVolume = parentVolume;
                    strictestParentId = parentId;
                }
            }

            if (strictestParent == null)
                continue;

            if (!direct.TryGetValue(strictestParent, out List<ClaimReflectionHelper.Box>? childList))
            {
                childList = new List<ClaimReflectionHelper.Box>();
                direct[strictestParent] = childList;
            }

            // Only the nearest parent receives a child's boxes. A grandchild attaches to its own
            // smaller parent, so the outer parent cuts out only its direct child's volume.
            childList.AddRange(childBoxes);
        }

        return direct;
    }

    /// <summary>
    /// Subtracts every parent box from each child box in turn. Any leftover volume means the child
    /// is not fully covered. An empty or all-invalid child list counts as contained.
    /// </summary>
    private static bool ClaimFullyContainsByUnion(List<ClaimReflectionHelper.Box> parentBoxes, List<ClaimReflectionHelper.Box> childBoxes)
    {
        foreach (ClaimReflectionHelper.Box childRaw in childBoxes.Where(IsValidBox))
        {
            List<ClaimReflectionHelper.Box> remaining = new() { childRaw };

            foreach (ClaimReflectionHelper.Box parent in parentBoxes)
            {
                if (remaining.Count == 0)
                    break;

                List<ClaimReflectionHelper.Box> next = new(remaining.Count);

                foreach (ClaimReflectionHelper.Box piece in remaining)
                {
                    if (!piece.Intersects(parent))
                    {
                        next.Add(piece);
                        continue;
                    }

                    ClaimReflectionHelper.Box overlap = IntersectInclusive(piece, parent);
                    if (!IsValidBox(overlap))
                    {
                        next.Add(piece);
                        continue;
                    }

                    next.AddRange(SegmentBoxOrdered(piece, overlap));
                }

                remaining = next;
            }

            if (remaining.Count > 0)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Inclusive intersection of two boxes. If they do not overlap, some min exceeds its max and
    /// IsValidBox rejects the result.
    /// </summary>
    private static ClaimReflectionHelper.Box IntersectInclusive(ClaimReflectionHelper.Box a, ClaimReflectionHelper.Box b) =>
        new(
            Math.Max(a.MinX, b.MinX),
            Math.Max(a.MinY, b.MinY),
            Math.Max(a.MinZ, b.MinZ),
            Math.Min(a.MaxX, b.MaxX),
            Math.Min(a.MaxY, b.MaxY),
            Math.Min(a.MaxZ, b.MaxZ));

    /// <summary>
    /// Splits parent into up to six disjoint boxes covering parent minus sub, with sub lying inside
    /// parent. Example: parent 0..9 on every axis and sub x 3..5, y 2..4, z 0..9 give top y 5..9
    /// (500), bottom y 0..1 (200), x 6..9 (120) and x 0..2 (90). The z slabs are empty, and the
    /// total is 910 = 1000 - 90.
    /// </summary>
    private static List<ClaimReflectionHelper.Box> SegmentBoxOrdered(ClaimReflectionHelper.Box parent, ClaimReflectionHelper.Box sub)
    {
        List<ClaimReflectionHelper.Box> result = new(6);

        void AddIfValid(long minX, long minY, long minZ, long maxX, long maxY, long maxZ)
        {
            ClaimReflectionHelper.Box box = new(minX, minY, minZ, maxX, maxY, maxZ);
            if (IsValidBox(box))
                result.Add(box);
        }

        // Y and z ranges where sub overlaps parent. They bound the side pieces so they do not
        // overlap the top and bottom slabs.
        long midMinY = Math.Max(parent.MinY, sub.MinY);
        long midMaxY = Math.Min(parent.MaxY, sub.MaxY);
        long midMinZ = Math.Max(parent.MinZ, sub.MinZ);
        long midMaxZ = Math.Min(parent.MaxZ, sub.MaxZ);

        // Top and bottom slabs span the parent's full x and z.
        AddIfValid(parent.MinX, sub.MaxY + 1, parent.MinZ, parent.MaxX, parent.MaxY, parent.MaxZ);
        AddIfValid(parent.MinX, parent.MinY, parent.MinZ, parent.MaxX, sub.MinY - 1, parent.MaxZ);

        // Z slabs span the full parent x within the middle y band. The two x pieces are limited to
        // the middle y and z ranges, so no two pieces overlap.
        AddIfValid(parent.MinX, midMinY, parent.MinZ, parent.MaxX, midMaxY, sub.MinZ - 1);
        AddIfValid(sub.MaxX + 1, midMinY, midMinZ, parent.MaxX, midMaxY, midMaxZ);
        AddIfValid(parent.MinX, midMinY, sub.MaxZ + 1, parent.MaxX, midMaxY, parent.MaxZ);
        AddIfValid(parent.MinX, midMinY, midMinZ, sub.MinX - 1, midMaxY, midMaxZ);

        return result;
    }

    /// <summary>
    /// Coordinates are inclusive, so a box with equal min and max on an axis is one block thick and
    /// still valid.
    /// </summary>
    private static bool IsValidBox(ClaimReflectionHelper.Box box) =>
        box.MinX <= box.MaxX && box.MinY <= box.MaxY && box.MinZ <= box.MaxZ;

    /// <summary>
    /// Страховка против геометрической рассинхронизации: малый/большой, полностью/частично и
    /// перекрывающиеся claims могут различаться на сервере и клиенте. Поэтому для окрашивания
    /// можно отправлять только те cuboid-сегменты, которые физически лежат внутри владеющего
    /// parent claim, который сервер уже считает родителем.
    /// </summary>
    private static List<ClaimReflectionHelper.Box> ClipSegmentsToParentCoverage(
        List<ClaimReflectionHelper.Box> segments,
        List<ClaimReflectionHelper.Box> parentBoxes)
    {
        // Each segment is intersected with the parent boxes in turn. Only the intersections are
        // kept, and the uncovered remainder moves on to the next parent box.
        List<ClaimReflectionHelper.Box> clipped = new();
        List<ClaimReflectionHelper.Box> validParents = parentBoxes.Where(IsValidBox).ToList();

        foreach (ClaimReflectionHelper.Box raw in segments.Where(IsValidBox))
        {
            List<ClaimReflectionHelper.Box> remaining = new() { raw };

            foreach (ClaimReflectionHelper.Box parent in validParents)
            {
                if (remaining.Count == 0)
                    break;

                List<ClaimReflectionHelper.Box> next = new(remaining.Count);

                foreach (ClaimReflectionHelper.Box piece in remaining)
                {
                    if (!piece.Intersects(parent))
                    {
                        next.Add(piece);
                        continue;
                    }

                    ClaimReflectionHelper.Box overlap = IntersectInclusive(piece, parent);
                    if (!IsValidBox(overlap))
                    {
                        next.Add(piece);
                        continue;
                    }

                    // Subtracting the kept overlap before the next parent box means an area
                    // covered by two overlapping parent boxes is emitted once. Whatever lies
                    // outside every parent box is dropped when the loop ends.
                    clipped.Add(overlap);
                    next.AddRange(SegmentBoxOrdered(piece, overlap));
                }

                remaining = next;
            }
        }

        return MergeFaceAdjacentBoxes(clipped.Where(IsValidBox).ToList());
    }

    /// <summary>
    /// Greedy merging, repeated until a full pass merges nothing. Lists with fewer than two boxes
    /// are returned as the same instance. The result depends on input order, and overlapping boxes
    /// are never merged.
    /// </summary>
    private static List<ClaimReflectionHelper.Box> MergeFaceAdjacentBoxes(List<ClaimReflectionHelper.Box> segments)
    {
        if (segments.Count < 2)
            return segments;

        bool mergedAny;
        do
        {
            mergedAny = false;
            List<ClaimReflectionHelper.Box> source = new(segments);
            List<ClaimReflectionHelper.Box> merged = new(source.Count);

            while (source.Count > 0)
            {
                ClaimReflectionHelper.Box current = source[0];
                source.RemoveAt(0);

                // Example: (0..4, 0..0, 0..0) and (5..9, 0..0, 0..0) share the y and z extents and
                // touch on x, so they merge into (0..9, 0..0, 0..0).
                for (int i = 0; i < source.Count; i++)
                {
                    if (!TryMergeFaceAdjacent(current, source[i], out ClaimReflectionHelper.Box candidate))
                        continue;

                    current = candidate;
                    source.RemoveAt(i);
                    // The scan restarts from index 0 after the loop increment, because the grown
                    // box may now match a box it skipped earlier.
                    i = -1;
                    mergedAny = true;
                }

                merged.Add(current);
            }

            segments = merged;
        } while (mergedAny);

        return segments;
    }

    /// <summary>
    /// Merges only when the two boxes have identical extents on two axes and are adjacent on the
    /// third (one box's max + 1 equals the other's min). The union is then itself a box.
    /// </summary>
    private static bool TryMergeFaceAdjacent(
        ClaimReflectionHelper.Box a,
        ClaimReflectionHelper.Box b,
        out ClaimReflectionHelper.Box merged)
    {
        if (a.MinY == b.MinY && a.MaxY == b.MaxY && a.MinZ == b.MinZ && a.MaxZ == b.MaxZ &&
            (a.MaxX + 1 == b.MinX || b.MaxX + 1 == a.MinX))
        {
            merged = new ClaimReflectionHelper.Box(
                Math.Min(a.MinX, b.MinX), a.MinY, a.MinZ,
                Math.Max(a.MaxX, b.MaxX), a.MaxY, a.MaxZ);
            return true;
        }

        if (a.MinX == b.MinX && a.MaxX == b.MaxX && a.MinZ == b.MinZ && a.MaxZ == b.MaxZ &&
            (a.MaxY + 1 == b.MinY || b.MaxY + 1 == a.MinY))
        {
            merged = new ClaimReflectionHelper.Box(
                a.MinX, Math.Min(a.MinY, b.MinY), a.MinZ,
                a.MaxX, Math.Max(a.MaxY, b.MaxY), a.MaxZ);
            return true;
        }

        if (a.MinX == b.MinX && a.MaxX == b.MaxX && a.MinY == b.MinY && a.MaxY == b.MaxY &&
            (a.MaxZ + 1 == b.MinZ || b.MaxZ + 1 == a.MinZ))
        {
            merged = new ClaimReflectionHelper.Box(
                a.MinX, a.MinY, Math.Min(a.MinZ, b.MinZ),
                a.MaxX, a.MaxY, Math.Max(a.MaxZ, b.MaxZ));
            return true;
        }

        merged = default;
        return false;
    }

    /// <summary>
    /// Breadth-first flood fill over face contact. Each component holds the boxes reachable from
    /// one start box.
    /// </summary>
    private static List<List<ClaimReflectionHelper.Box>> GroupConnectedSegments(List<ClaimReflectionHelper.Box> segments)
    {
        List<List<ClaimReflectionHelper.Box>> components = new();
        List<ClaimReflectionHelper.Box> remaining = new(segments);

        while (remaining.Count > 0)
        {
            List<ClaimReflectionHelper.Box> component = new();
            Queue<ClaimReflectionHelper.Box> queue = new();

            ClaimReflectionHelper.Box start = remaining[0];
            remaining.RemoveAt(0);
            queue.Enqueue(start);

            while (queue.Count > 0)
            {
                ClaimReflectionHelper.Box current = queue.Dequeue();
                component.Add(current);

                // Iterates backwards so RemoveAt does not skip the next element.
                for (int i = remaining.Count - 1; i >= 0; i--)
                {
                    if (!BoxesTouchByFace(current, remaining[i]))
                        continue;

                    ClaimReflectionHelper.Box neighbor = remaining[i];
                    remaining.RemoveAt(i);
                    queue.Enqueue(neighbor);
                }
            }

            components.Add(component);
        }

        return components;
    }

    /// <summary>
    /// Contact needs overlapping inclusive ranges on two axes and adjacency on the third. Unlike
    /// merging, partial face overlap counts. Boxes meeting only at an edge or corner are not
    /// connected.
    /// </summary>
    private static bool BoxesTouchByFace(ClaimReflectionHelper.Box a, ClaimReflectionHelper.Box b)
    {
        bool overlapYZ = a.MinY <= b.MaxY && a.MaxY >= b.MinY && a.MinZ <= b.MaxZ && a.MaxZ >= b.MinZ;
        if (overlapYZ && (a.MaxX + 1 == b.MinX || b.MaxX + 1 == a.MinX))
            return true;

        bool overlapXZ = a.MinX <= b.MaxX && a.MaxX >= b.MinX && a.MinZ <= b.MaxZ && a.MaxZ >= b.MinZ;
        if (overlapXZ && (a.MaxY + 1 == b.MinY || b.MaxY + 1 == a.MinY))
            return true;

        bool overlapXY = a.MinX <= b.MaxX && a.MaxX >= b.MinX && a.MinY <= b.MaxY && a.MaxY >= b.MinY;
        if (overlapXY && (a.MaxZ + 1 == b.MinZ || b.MaxZ + 1 == a.MinZ))
            return true;

        return false;
    }

    /// <summary>
    /// Writes the boxes into the first area-like member of the clone that accepts a new value. A
    /// new array or list is always built, because the shallow clone still shares the original
    /// claim's collection.
    /// </summary>
    private static bool TryAssignSegmentedBoxes(LandClaim claimClone, LandClaim originalClaim, List<ClaimReflectionHelper.Box> boxes)
    {
        foreach (MemberInfo member in ReflectionCacheHelper.GetMembers(claimClone.GetType(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (!LooksLikeAreaMember(member.Name))
                continue;

            // If the clone's member is null, the original's value is read, only to help infer the
            // element type.
            object? currentValue = ReflectionCacheHelper.GetMemberValue(claimClone, member) ?? ReflectionCacheHelper.GetMemberValue(originalClaim, member);
            if (!TryBuildAreaMemberValue(member, currentValue, boxes, out object? newValue))
                continue;

            if (newValue == null)
                continue;

            if (ReflectionCacheHelper.TrySetMemberValue(claimClone, member, newValue))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Matches member names exactly "area", "areas", "box" or "boxes", or any name containing
    /// "cuboid" or "bound", ignoring case.
    /// </summary>
    private static bool LooksLikeAreaMember(string memberName)
    {
        string name = memberName.ToLowerInvariant();
        return name == "area" || name == "areas" || name.Contains("cuboid") || name.Contains("bounds") || name.Contains("bound") || name == "box" || name == "boxes";
    }

    /// <summary>
    /// Builds a value of the member's shape: an array, a list, or one element when the member holds
    /// a single area. A single-area member accepts exactly one box. If any element cannot be
    /// created, the whole build fails.
    /// </summary>
    private static bool TryBuildAreaMemberValue(
        MemberInfo member,
        object? currentValue,
        List<ClaimReflectionHelper.Box> boxes,
        out object? newValue)
    {
        newValue = null;

        Type memberType = GetMemberType(member);
        Type elementType = InferAreaElementType(memberType, currentValue);

        if (memberType.IsArray)
        {
            Array arr = Array.CreateInstance(elementType, boxes.Count);
            for (int i = 0; i < boxes.Count; i++)
            {
                object? rect = CreateAreaElement(elementType, boxes[i]);
                if (rect == null)
                    return false;

                arr.SetValue(rect, i);
            }

            newValue = arr;
            return true;
        }

        // List members are recognised by the declared type or by the value currently stored.
        if (typeof(IList).IsAssignableFrom(memberType) || currentValue is IList)
        {
            IList list = CreateAreaList(memberType, elementType);
            foreach (ClaimReflectionHelper.Box box in boxes)
            {
                object? rect = CreateAreaElement(elementType, box);
                if (rect == null)
                    return false;

                list.Add(rect);
            }

            newValue = list;
            return true;
        }

        if (boxes.Count == 1)
        {
            newValue = CreateAreaElement(memberType, boxes[0]);
            return newValue != null;
        }

        return false;
    }

    /// <summary>
    /// Uses the member's own concrete type when it can be instantiated as an IList. Interfaces,
    /// abstract types and failing constructors fall back to List of the element type.
    /// </summary>
    private static IList CreateAreaList(Type memberType, Type elementType)
    {
        if (!memberType.IsInterface && !memberType.IsAbstract)
        {
            try
            {
                if (Activator.CreateInstance(memberType) is IList list)
                    return list;
            }
            catch
            {
            }
        }

        return (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType))!;
    }

    /// <summary>
    /// Uses, in order: the array element type, the single generic argument, the runtime type of the
    /// first non-null current item, and finally Cuboidi.
    /// </summary>
    private static Type InferAreaElementType(Type memberType, object? currentValue)
    {
        if (memberType.IsArray)
            return memberType.GetElementType() ?? typeof(Cuboidi);

        if (memberType.IsGenericType)
        {
            Type[] generics = memberType.GetGenericArguments();
            if (generics.Length == 1)
                return generics[0];
        }

        if (currentValue is IEnumerable enumerable && currentValue is not string)
        {
            foreach (object item in enumerable)
            {
                if (item != null)
                    return item.GetType();
            }
        }

        return typeof(Cuboidi);
    }

    /// <summary>
    /// Cuboidi, or a type Cuboidi can be assigned to, is built directly. Other types get a
    /// parameterless instance with X1..Z2 and MinX..MaxZ set wherever such members exist, then a
    /// six-int constructor is tried. Null means every route failed.
    /// </summary>
    private static object? CreateAreaElement(Type elementType, ClaimReflectionHelper.Box box)
    {
        if (elementType == typeof(Cuboidi) || elementType.IsAssignableFrom(typeof(Cuboidi)))
            return CreateCuboidi(box);

        object? rect;
        try
        {
            rect = Activator.CreateInstance(elementType);
        }
        catch
        {
            rect = null;
        }

        if (rect != null)
        {
            SetLongMember(rect, "X1", box.MinX);
            SetLongMember(rect, "Y1", box.MinY);
            SetLongMember(rect, "Z1", box.MinZ);
            SetLongMember(rect, "X2", box.MaxX);
            SetLongMember(rect, "Y2", box.MaxY);
            SetLongMember(rect, "Z2", box.MaxZ);
            SetLongMember(rect, "MinX", box.MinX);
            SetLongMember(rect, "MinY", box.MinY);
            SetLongMember(rect, "MinZ", box.MinZ);
            SetLongMember(rect, "MaxX", box.MaxX);
            SetLongMember(rect, "MaxY", box.MaxY);
            SetLongMember(rect, "MaxZ", box.MaxZ);
            return rect;
        }

        try
        {
            // The checked casts throw when a coordinate does not fit in int, and that case returns
            // null.
            return Activator.CreateInstance(elementType, checked((int)box.MinX), checked((int)box.MinY), checked((int)box.MinZ), checked((int)box.MaxX), checked((int)box.MaxY), checked((int)box.MaxZ));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tries the six-int constructor first. If a coordinate overflows int, it sets each coordinate
    /// that fits on a parameterless instance, and the others keep the values that constructor left.
    /// </summary>
    private static Cuboidi CreateCuboidi(ClaimReflectionHelper.Box box)
    {
        try
        {
            return new Cuboidi(checked((int)box.MinX), checked((int)box.MinY), checked((int)box.MinZ), checked((int)box.MaxX), checked((int)box.MaxY), checked((int)box.MaxZ));
        }
        catch
        {
            Cuboidi cuboid = new();

            try { cuboid.X1 = checked((int)box.MinX); } catch { }
            try { cuboid.Y1 = checked((int)box.MinY); } catch { }
            try { cuboid.Z1 = checked((int)box.MinZ); } catch { }
            try { cuboid.X2 = checked((int)box.MaxX); } catch { }
            try { cuboid.Y2 = checked((int)box.MaxY); } catch { }
            try { cuboid.Z2 = checked((int)box.MaxZ); } catch { }

            return cuboid;
        }
    }

    /// <summary>
    /// Sets the first member matching the name (case ignored), after converting the value to the
    /// member's type with Nullable unwrapped. A missing member, a failed conversion or a failed set
    /// is silently skipped.
    /// </summary>
    private static void SetLongMember(object obj, string memberName, long value)
    {
        MemberInfo? member = ReflectionCacheHelper.GetMembers(obj.GetType(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(m =>
            string.Equals(m.Name, memberName, StringComparison.OrdinalIgnoreCase));

        if (member == null)
            return;

        Type type = GetMemberType(member);

        object converted;
        try
        {
            converted = Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type);
        }
        catch
        {
            return;
        }

        ReflectionCacheHelper.TrySetMemberValue(obj, member, converted);
    }

    /// <summary>
    /// Replaces the first claim-collection argument with the full outgoing set, and any later ones
    /// with empty lists, so no claim is sent twice. It returns false when there are no claims, no
    /// output, or no collection argument.
    /// </summary>
    private static bool TryRewriteSendClaimsArguments(
        object?[] args,
        string playerUid,
        ref List<LandClaim>? allClaims,
        ref Dictionary<LandClaim, List<ClaimReflectionHelper.Box>>? directChildBoxesByParent)
    {
        if (allClaims == null)
            allClaims = ClaimClientSyncCacheHelper.GetAllClaimsSnapshot();

        if (allClaims == null || allClaims.Count == 0)
            return false;

        List<LandClaim> outgoingClaims = BuildFullClaimSet(allClaims, ref directChildBoxesByParent);
        if (outgoingClaims.Count == 0)
            return false;

        bool replacedCollection = false;
        for (int i = 0; i < args.Length; i++)
        {
            object? arg = args[i];
            if (arg == null)
                continue;

            if (!IsClaimCollectionType(arg.GetType()))
                continue;

            // Every SendClaims call gets the same cached list instance until the snapshot version
            // changes.
            args[i] = replacedCollection
                ? new List<LandClaim>()
                : outgoingClaims;
            replacedCollection = true;
        }

        return replacedCollection;
    }

    /// <summary>
    /// Returns the outgoing set for the current snapshot version, in sync-state order. A matching
    /// version returns the cached list. Otherwise the set is rebuilt, reusing previous entries
    /// where allowed, and stored as the new cache.
    /// </summary>
    private static List<LandClaim> BuildFullClaimSet(
        List<LandClaim> allClaims,
        ref Dictionary<LandClaim, List<ClaimReflectionHelper.Box>>? directChildBoxesByParent)
    {
        long cacheVersion = ClaimClientSyncCacheHelper.GetSnapshotVersion();
        lock (FullClaimSetCacheSync)
        {
            if (CachedFullClaimSetVersion == cacheVersion && CachedFullClaimSet != null)
            {
                OverlapClaimsModSystem.DeepDebug(() =>
                    $"CLAIM CLIENT SYNC FULL BUILD: claims={allClaims.Count}, outgoing={CachedFullClaimSet.Count}, segmentedParents=cached, elapsedMs=0, cache=hit");
                return CachedFullClaimSet!;
            }
        }

        // The stopwatch runs only when verbose logging is on, and only the miss path logs it.
        Stopwatch? sw = OverlapClaimsModSystem.VerboseLoggingEnabled ? Stopwatch.StartNew() : null;
        List<ClaimClientSyncCacheHelper.ClaimSyncState> orderedStates = ClaimClientSyncCacheHelper.GetOrderedClaimSyncStatesSnapshot();
        HashSet<string> changedKeys = ClaimClientSyncCacheHelper.GetRevisedKeysSnapshot();
        List<LandClaim>? previousClaims;
        Dictionary<string, int>? previousIndexByKey;
        lock (FullClaimSetCacheSync)
        {
            previousClaims = CachedFullClaimSet;
            _ = CachedFullClaimSetKeys;
            previousIndexByKey = CachedFullClaimSetIndexByKey;
        }

        // Reuse needs a previous set with an index, and at least one but not all keys changed.
        // Example: 100 states with 3 revised keys rebuilds 3 and reuses 97 by key. Zero or 100
        // revised keys rebuilds all 100.
        bool useIncrementalMaterialization =
            previousClaims != null &&
            previousIndexByKey != null &&
            previousIndexByKey.Count > 0 &&
            changedKeys.Count > 0 &&
            changedKeys.Count < orderedStates.Count;

        List<LandClaim> outgoingClaims = new(orderedStates.Count);
        List<string> outgoingKeys = new(orderedStates.Count);
        Dictionary<string, int> outgoingIndexByKey = new(orderedStates.Count, StringComparer.Ordinal);
        int segmentedParents = 0;

        foreach (ClaimClientSyncCacheHelper.ClaimSyncState state in orderedStates)
        {
            bool stateSegmented = state.IsSegmented;
            int reusableIndex = -1;
            long cloneElapsedMs = 0L;
            long segmentedAssignElapsedMs = 0L;
            long materializeElapsedMs = 0L;
            long cacheStoreElapsedMs = 0L;
            bool usedRootPassthrough = false;
            bool clonedClaim = false;
            bool assignedSegmentedBoxes = false;
            bool materializedPermissions = false;
            LandClaim outgoingClaim;

            // An entry is rebuilt when reuse is off, when its key changed, or when the key has no
            // valid position in the previous set.
            if (!useIncrementalMaterialization ||
                changedKeys.Contains(state.Key) ||
                !previousIndexByKey!.TryGetValue(state.Key, out reusableIndex) ||
                reusableIndex < 0 ||
                reusableIndex >= previousClaims!.Count)
            {
                long startedAt = OverlapClaimsModSystem.StartTiming();
                outgoingClaim = BuildOutgoingClaimForSyncState(
                    state,
                    allClaims,
                    out stateSegmented,
                    out usedRootPassthrough,
                    out clonedClaim,
                    out assignedSegmentedBoxes,
                    out materializedPermissions,
                    out cloneElapsedMs,
                    out segmentedAssignElapsedMs,
                    out materializeElapsedMs,
                    out cacheStoreElapsedMs);
            }
            else
            {
                outgoingClaim = previousClaims[reusableIndex];
            }

            if (stateSegmented)
                segmentedParents++;
            // Records the key's index before Add, so the value equals the claim's position in
            // outgoingClaims.
            outgoingIndexByKey[state.Key] = outgoingClaims.Count;
            outgoingClaims.Add(outgoingClaim);
            outgoingKeys.Add(state.Key);
        }

        // Building happens outside the lock. Threads that miss at the same time each build a set,
        // and the last one stored stays cached.
        lock (FullClaimSetCacheSync)
        {
            CachedFullClaimSetVersion = cacheVersion;
            CachedFullClaimSet = outgoingClaims;
            CachedFullClaimSetKeys = outgoingKeys;
            CachedFullClaimSetIndexByKey = outgoingIndexByKey;
        }

        if (sw != null)
        {
            sw.Stop();
            OverlapClaimsModSystem.Log(
                $"CLAIM CLIENT SYNC FULL BUILD: claims={allClaims.Count}, outgoing={outgoingClaims.Count}, segmentedParents={segmentedParents}, elapsedMs={sw.ElapsedMilliseconds}, cache=miss");
        }

        return outgoingClaims;
    }

    /// <summary>
    /// Produces one outgoing claim for a sync state. Roots that are not segmented are passed
    /// through as the server instance. Other states get a clone, with segmented boxes assigned and,
    /// for subclaims, effective permissions, and that clone is cached by key and stamp. On any
    /// failure the server instance is returned.
    /// </summary>
    private static LandClaim BuildOutgoingClaimForSyncState(
        ClaimClientSyncCacheHelper.ClaimSyncState state,
        List<LandClaim> allClaims,
        out bool wasSegmented,
        out bool usedRootPassthrough,
        out bool clonedClaim,
        out bool assignedSegmentedBoxes,
        out bool materializedPermissions,
        out long cloneElapsedMs,
        out long segmentedAssignElapsedMs,
        out long materializeElapsedMs,
        out long cacheStoreElapsedMs)
    {
        wasSegmented = state.IsSegmented;
        usedRootPassthrough = false;
        clonedClaim = false;
        assignedSegmentedBoxes = false;
        materializedPermissions = false;
        cloneElapsedMs = 0L;
        segmentedAssignElapsedMs = 0L;
        materializeElapsedMs = 0L;
        cacheStoreElapsedMs = 0L;

        // Such claims need no change, so the shared server object itself is sent.
        if (!state.IsSegmented && !state.IsSubclaim)
        {
            usedRootPassthrough = true;
            return state.Claim;
        }

        string stamp = string.Empty;
        // Without a stamp nothing is read from or written to the per-claim cache.
        bool hasStamp = ClaimClientSyncCacheHelper.TryGetOutgoingClaimCacheStamp(state.Claim, out stamp);
        if (hasStamp && TryGetCachedOutgoingClaimSet(state.Key, stamp, out List<LandClaim>? cachedClaims) && cachedClaims != null && cachedClaims.Count > 0)
        {
            return cachedClaims[0];
        }

        long cloneStartedAt = OverlapClaimsModSystem.StartTiming();
        LandClaim? clone = null;
        // Subclaims first try the helper's precomputed client clone. A plain shallow clone is the
        // fallback.
        if (state.IsSubclaim)
            ClaimClientSyncCacheHelper.TryClonePrecomputedClientClaim(state.Claim, out clone);
        if (clone == null)
            clone = CloneClaim(state.Claim);

        cloneElapsedMs = OverlapClaimsModSystem.ElapsedMilliseconds(cloneStartedAt);

        if (clone == null)
        {
            usedRootPassthrough = true;
            return state.Claim;
        }

        clonedClaim = true;

        if (state.IsSegmented && state.SegmentedBoxes != null)
        {
            long segmentedAssignStartedAt = OverlapClaimsModSystem.StartTiming();
            bool assigned = TryAssignSegmentedBoxes(clone, state.Claim, state.SegmentedBoxes);
            segmentedAssignElapsedMs = OverlapClaimsModSystem.ElapsedMilliseconds(segmentedAssignStartedAt);
            // If the boxes cannot be written, the server's unsegmented claim is sent rather than a
            // half-changed clone.
            if (!assigned)
                return state.Claim;

            assignedSegmentedBoxes = true;
        }

        if (state.IsSubclaim)
        {
            // Permissions are materialized only when no precomputed clone exists for this claim.
            if (!ClaimClientSyncCacheHelper.TryClonePrecomputedClientClaim(state.Claim, out _))
            {
                long materializeStartedAt = OverlapClaimsModSystem.StartTiming();
                ClaimPermissionPropagationHelper.MaterializeEffectivePermissionsIntoClone(clone, state.Claim, allClaims);
                materializeElapsedMs = OverlapClaimsModSystem.ElapsedMilliseconds(materializeStartedAt);
            }

            materializedPermissions = true;
        }

        var outputClaims = new List<LandClaim> { clone! };
        long cacheStoreStartedAt = OverlapClaimsModSystem.StartTiming();
        if (hasStamp)
            CacheOutgoingClaimSet(state.Key, stamp, outputClaims);
        cacheStoreElapsedMs = OverlapClaimsModSystem.ElapsedMilliseconds(cacheStoreStartedAt);

        return clone!;
    }

    /// <summary>
    /// Expands a collection made only of LandClaim items into the outgoing claims of each. A null
    /// or non-claim item, or an empty collection, leaves the argument alone. Arrays become
    /// LandClaim arrays; every other collection becomes a List of LandClaim.
    /// </summary>
    private static bool TryTransformClaimCollection(
        object arg,
        string playerUid,
        ref List<LandClaim>? allClaims,
        ref Dictionary<LandClaim, List<ClaimReflectionHelper.Box>>? directChildBoxesByParent,
        ref int segmentedParentsThisSync,
        out object? transformed)
    {
        transformed = null;

        if (arg is string)
            return false;

        if (arg is not IEnumerable enumerable)
            return false;

        var input = new List<LandClaim>();
        foreach (object? item in enumerable)
        {
            if (item is not LandClaim claim)
                return false;

            input.Add(claim);
        }

        if (input.Count == 0)
            return false;

        var output = new List<LandClaim>(input.Count);
        bool changed = false;

        foreach (LandClaim claim in input)
        {
            List<LandClaim> outgoingClaims = BuildOutgoingClaims(
                claim,
                ref allClaims,
                ref directChildBoxesByParent,
                ref segmentedParentsThisSync);

            output.AddRange(outgoingClaims);

            if (outgoingClaims.Count != 1 || !ReferenceEquals(outgoingClaims[0], claim))
                changed = true;
        }

        // If every claim came back as the same single instance, the original collection is kept.
        if (!changed)
            return false;

        if (arg.GetType().IsArray)
        {
            transformed = output.ToArray();
            return true;
        }

        transformed = output;
        return true;
    }

    /// <summary>
    /// Returns the claims to send in place of one claim. The sync-state cache path is tried first.
    /// Otherwise the legacy path computes segments from geometry: parent claims with nested
    /// same-owner claims are split into one clone per component. Subclaims are sent as clones with
    /// effective permissions, and other claims unchanged.
    /// </summary>
    private static List<LandClaim> BuildOutgoingClaims(
        LandClaim originalClaim,
        ref List<LandClaim>? allClaims,
        ref Dictionary<LandClaim, List<ClaimReflectionHelper.Box>>? directChildBoxesByParent,
        ref int segmentedParentsThisSync)
    {
        if (TryBuildOutgoingClaimsFromCache(originalClaim, allClaims, out List<LandClaim> cachedOutgoingClaims))
            return cachedOutgoingClaims;

        if (allClaims == null)
            allClaims = ClaimClientSyncCacheHelper.GetAllClaimsSnapshot();

        // Fills in the claim list and child-box map from the server API if still missing. Without
        // a server API they stay null and the claim is sent unchanged.
        EnsureLegacySegmentationInputs(ref allClaims, ref directChildBoxesByParent);

        if (allClaims == null || allClaims.Count == 0 || directChildBoxesByParent == null)
            return new List<LandClaim> { originalClaim };

        bool isSubclaim = IsSubclaim(originalClaim, allClaims);

        if (!TryResolveSegmentedComponents(originalClaim, directChildBoxesByParent, out List<List<ClaimReflectionHelper.Box>>? components) ||
            components == null ||
            components.Count == 0)
        {
            return new List<LandClaim>
            {
                isSubclaim
                    ? CloneClaimForClientWithEffectivePermissions(originalClaim, allClaims)
                    : originalClaim
            };
        }

        // Past the per-call limit, even a root claim is sent as a single permission clone, without
        // segmentation.
        if (segmentedParentsThisSync >= MaxParentsToSegmentPerSync)
        {
            return new List<LandClaim>
            {
                CloneClaimForClientWithEffectivePermissions(originalClaim, allClaims)
            };
        }

        var outgoingClaims = new List<LandClaim>();

        // One clone per face-connected component. If any clone or box assignment fails, everything
        // built so far is discarded and one permission clone is sent.
        foreach (List<ClaimReflectionHelper.Box> component in components)
        {
            LandClaim? clone = CloneClaim(originalClaim);
            if (clone == null)
            {
                outgoingClaims.Clear();
                outgoingClaims.Add(CloneClaimForClientWithEffectivePermissions(originalClaim, allClaims));
                return outgoingClaims;
            }

            if (!TryAssignSegmentedBoxes(clone, originalClaim, component))
            {
                outgoingClaims.Clear();
                outgoingClaims.Add(CloneClaimForClientWithEffectivePermissions(originalClaim, allClaims));
                return outgoingClaims;
            }

            if (isSubclaim && !ClaimClientSyncCacheHelper.TryClonePrecomputedClientClaim(originalClaim, out _))
                ClaimPermissionPropagationHelper.MaterializeEffectivePermissionsIntoClone(clone, originalClaim, allClaims);

            outgoingClaims.Add(clone);
        }

        // Counted once per split parent, however many pieces it produced.
        segmentedParentsThisSync++;
        return outgoingClaims;
    }

    /// <summary>
    /// Prefers the helper's precomputed client clone. Otherwise it makes a shallow clone with
    /// effective permissions materialized into it. If cloning fails, the server instance is
    /// returned.
    /// </summary>
    private static LandClaim CloneClaimForClientWithEffectivePermissions(
        LandClaim originalClaim,
        List<LandClaim> allClaims)
    {
        if (ClaimClientSyncCacheHelper.TryClonePrecomputedClientClaim(originalClaim, out LandClaim? effectiveClone))
        {
            return effectiveClone!;
        }

        LandClaim? clone = CloneClaim(originalClaim);
        if (clone == null)
            return originalClaim;

        ClaimPermissionPropagationHelper.MaterializeEffectivePermissionsIntoClone(clone, originalClaim, allClaims);
        return clone;
    }

    /// <summary>
    /// Leaves both inputs alone when both are already set. Otherwise fills whichever is null:
    /// claims from the hierarchy resolver cache (an empty list if that gives null), and the
    /// child-box map built from those claims.
    /// </summary>
    private static void EnsureLegacySegmentationInputs(
        ref List<LandClaim>? allClaims,
        ref Dictionary<LandClaim, List<ClaimReflectionHelper.Box>>? directChildBoxesByParent)
    {
        if (allClaims != null && directChildBoxesByParent != null)
            return;

        ICoreServerAPI? sapi = OverlapClaimsModSystem.ServerApi;
        if (sapi == null)
            return;

        allClaims ??= ClaimHierarchyResolverHelper.GetAllClaimsCached(sapi) ?? new List<LandClaim>();
        directChildBoxesByParent ??= BuildDirectChildBoxesMap(allClaims);
    }

    /// <summary>
    /// Serves a claim from ClaimClientSyncCacheHelper's precomputed sync state. False means no sync
    /// state exists or the boxes could not be assigned, and the caller then takes the legacy
    /// geometry path. True with the original claim means it goes out unchanged.
    /// </summary>
    private static bool TryBuildOutgoingClaimsFromCache(
        LandClaim originalClaim,
        List<LandClaim>? allClaims,
        out List<LandClaim> outgoingClaims)
    {
        outgoingClaims = new List<LandClaim> { originalClaim };

        if (!ClaimClientSyncCacheHelper.TryGetClaimSyncState(originalClaim, out bool isSubclaim, out List<ClaimReflectionHelper.Box>? syncBoxes, out string syncKey, out _))
            return false;

        bool hasSyncBoxes = syncBoxes != null && syncBoxes.Count > 0;
        // A root claim with no sync boxes needs no rewrite.
        if (!hasSyncBoxes && !isSubclaim)
            return true;

        if (ClaimClientSyncCacheHelper.TryGetOutgoingClaimCacheStamp(originalClaim, out string stamp) &&
            TryGetCachedOutgoingClaimSet(syncKey, stamp, out List<LandClaim>? cachedClaims))
        {
            outgoingClaims = cachedClaims!;
            return true;
        }

        LandClaim? clone = null;
        if (isSubclaim)
            ClaimClientSyncCacheHelper.TryClonePrecomputedClientClaim(originalClaim, out clone);
        if (clone == null)
            clone = CloneClaim(originalClaim);

        // When cloning fails, the original claim is still reported as handled.
        if (clone == null)
            return true;

        if (hasSyncBoxes && !TryAssignSegmentedBoxes(clone, originalClaim, syncBoxes!))
            return false;

        // Permissions are materialized only when a non-empty claim list was passed in and no
        // precomputed clone exists.
        if (isSubclaim && allClaims != null && allClaims.Count > 0 &&
            !ClaimClientSyncCacheHelper.TryClonePrecomputedClientClaim(originalClaim, out _))
            ClaimPermissionPropagationHelper.MaterializeEffectivePermissionsIntoClone(clone, originalClaim, allClaims);

        outgoingClaims = new List<LandClaim> { clone };

        if (ClaimClientSyncCacheHelper.TryGetOutgoingClaimCacheStamp(originalClaim, out string stampToCache))
            CacheOutgoingClaimSet(syncKey, stampToCache, outgoingClaims);

        return true;
    }

    /// <summary>
    /// A hit needs the same key, an ordinal-equal stamp and a non-empty list. The cached list
    /// instance itself is returned to the caller.
    /// </summary>
    private static bool TryGetCachedOutgoingClaimSet(string key, string stamp, out List<LandClaim>? claims)
    {
        claims = null;

        lock (OutgoingClaimCacheSync)
        {
            if (!CachedOutgoingClaimsByIdentity.TryGetValue(key, out CachedOutgoingClaimSet? cached) || cached == null)
                return false;

            if (!string.Equals(cached.Stamp, stamp, StringComparison.Ordinal))
                return false;

            if (cached.Claims.Count == 0)
                return false;

            claims = cached.Claims;
            return true;
        }
    }

    /// <summary>
    /// Empty results are never stored, so a hit always has at least one claim.
    /// </summary>
    private static void CacheOutgoingClaimSet(string key, string stamp, List<LandClaim> claims)
    {
        if (claims.Count == 0)
            return;

        lock (OutgoingClaimCacheSync)
        {
            // Overwriting an existing key is allowed even when the cache is full. Only a new key
            // at capacity clears the cache.
            if (CachedOutgoingClaimsByIdentity.Count >= MaxCachedOutgoingClaimSets &&
                !CachedOutgoingClaimsByIdentity.ContainsKey(key))
            {
                CachedOutgoingClaimsByIdentity.Clear();
            }

            CachedOutgoingClaimsByIdentity[key] = new CachedOutgoingClaimSet
            {
                Stamp = stamp,
                Claims = claims
            };
        }
    }

    /// <summary>
    /// A claim is a subclaim when the hierarchy resolver finds a direct parent for it under the
    /// current config.
    /// </summary>
    private static bool IsSubclaim(LandClaim claim, List<LandClaim> allClaims) =>
        ClaimHierarchyResolverHelper.GetDirectParent(claim, allClaims, OverlapClaimsModSystem.Config) != null;

    /// <summary>
    /// Shallow copy through object.MemberwiseClone. Returns null if the method was not found or the
    /// call failed.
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
    /// Declared type of a property or field. Any other member kind counts as object.
    /// </summary>
    private static Type GetMemberType(MemberInfo member) =>
        member switch
        {
            PropertyInfo pi => pi.PropertyType,
            FieldInfo fi => fi.FieldType,
            _ => typeof(object)
        };

    /// <summary>
    /// A per-claim cache entry: the stamp it was built for and the outgoing claims.
    /// </summary>
    private sealed class CachedOutgoingClaimSet
    {
        public string Stamp { get; init; } = string.Empty;
        public List<LandClaim> Claims { get; init; } = new List<LandClaim>();
    }

    private readonly struct HBox
    {
        public readonly long MinX;
        public readonly long MinY;
        public readonly long MinZ;
        public readonly long MaxX;
        public readonly long MaxY;
        public readonly long MaxZ;

        public HBox(long minX, long minY, long minZ, long maxX, long maxY, long maxZ)
        {
            MinX = minX;
            MinY = minY;
            MinZ = minZ;
            MaxX = maxX;
            MaxY = maxY;
            MaxZ = maxZ;
        }

        public bool IsValid =>
            MinX <= MaxX && MinY <= MaxY && MinZ <= MaxZ;
    }
}
