/*
 * Reads land claims through reflection, pulling an owner UID, a numeric id and a set of inclusive
 * block boxes from whichever members a claim object exposes. It then answers geometric questions
 * with those boxes. Containment is tested by recursively subtracting cover boxes from a target
 * box, and the direct parent of a claim is the smallest-volume covering claim. That parent
 * relation drives descendant discovery, nested-claim filtering and deletion lookup. The only
 * outside state read is ClaimOverlapContext, which supplies a fallback owner UID and the
 * per-player displayed claim lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace OverlapClaims
{
    /// <summary>
    /// Stateless helper. Every member lookup goes through ReflectionCacheHelper with public,
    /// non-public, instance and static flags, so private and static members count as candidates
    /// too.
    /// </summary>
    internal static class ClaimReflectionHelper
    {
        /// <summary>
        /// The Box constructor reorders each axis, so a Cuboidi whose corners are stored max-first
        /// still yields a valid box.
        /// </summary>
        public static Box BoxFromCuboidi(Cuboidi cuboidi)
        {
            return new Box(
                cuboidi.MinX, cuboidi.MinY, cuboidi.MinZ,
                cuboidi.MaxX, cuboidi.MaxY, cuboidi.MaxZ
            );
        }

        /// <summary>
        /// Same reference always matches; otherwise both ids must be readable and equal. Two claim
        /// objects with no readable id are never considered the same claim, even when their areas
        /// are identical.
        /// </summary>
        public static bool ClaimsMatch(LandClaim a, LandClaim b)
        {
            if (ReferenceEquals(a, b))
                return true;

            var aId = TryGetClaimId(a);
            var bId = TryGetClaimId(b);
            return aId.HasValue && bId.HasValue && aId.Value == bId.Value;
        }

        /// <summary>
        /// Exact names are tried first, in array order, and the first one whose normalized value is
        /// non-blank wins. Only after all of them fail does the broad name scan run. A null claim
        /// yields null.
        /// </summary>
        public static string? TryGetOwnerUid(object claim)
        {
            if (claim is null) return null;

            var exactNames = new[]
            {
                "OwnerUID", "OwnerUid", "OwnerPlayerUid", "PlayerUid", "PlayerUID", "Uid", "UID"
            };

            foreach (var name in exactNames)
            {
                var raw = GetMemberValue(claim, name);
                var normalized = NormalizeOwnerValue(raw);
                if (!string.IsNullOrWhiteSpace(normalized))
                    return normalized;
            }

            // The fallback accepts any member whose lowercase name contains "owner" or "player" or
            // ends in "uid". The result therefore depends on the member order
            // ReflectionCacheHelper returns.
            foreach (var member in GetAllMembers(claim.GetType()))
            {
                var n = member.Name.ToLowerInvariant();
                if (n.Contains("owner") || n.Contains("player") || n.EndsWith("uid"))
                {
                    var raw = GetMemberValue(claim, member);
                    var normalized = NormalizeOwnerValue(raw);
                    if (!string.IsNullOrWhiteSpace(normalized))
                        return normalized;
                }
            }

            return null;
        }

        /// <summary>
        /// Pass one takes the first exact-named member convertible to long, with no sign check.
        /// Pass two scans every member with "id" in its name, drops those that look like owner or
        /// permission ids, and requires a non-negative value.
        /// </summary>
        public static long? TryGetClaimId(LandClaim claim)
        {
            var exactNames = new[]
            {
                "ClaimId",
                "ClaimID",
                "LandClaimId",
                "LandClaimID",
                "Id",
                "ID",
                "UniqueId",
                "UniqueID",
                "ClaimUid",
                "ClaimUID"
            };

            foreach (var name in exactNames)
            {
                var raw = GetMemberValue(claim, name);
                if (TryConvertToInt64(raw, out var id))
                    return id;
            }

            foreach (var member in GetAllMembers(claim.GetType()))
            {
                var n = member.Name.ToLowerInvariant();

                if (!n.Contains("id"))
                    continue;

                // Members naming an owner, player, group or permission id are excluded, so those
                // numbers are never taken as the claim's own id.
                if (n.Contains("owner") ||
                    n.Contains("player") ||
                    n.Contains("group") ||
                    n.Contains("perm") ||
                    n.Contains("access") ||
                    n.Contains("protection"))
                {
                    continue;
                }

                // The score acts only as a threshold, because the first member scoring at least 40
                // is returned immediately. Example: a member named "guid" contains "id" but
                // neither "claim" nor "unique", so it scores 10 and is skipped even if it
                // converts.
                int priority = 0;
                if (n == "claimid") priority += 100;
                else if (n == "landclaimid") priority += 100;
                else if (n == "id") priority += 80;
                else if (n.Contains("claim") && n.Contains("id")) priority += 60;
                else if (n.Contains("unique") && n.Contains("id")) priority += 40;
                else priority += 10;

                var raw = GetMemberValue(claim, member);
                if (!TryConvertToInt64(raw, out var id))
                    continue;

                // Negative values are rejected only in this fallback pass; the exact-name pass
                // above accepts them.
                if (id < 0)
                    continue;

                if (priority >= 40)
                    return id;
            }

            return null;
        }

        /// <summary>
        /// Integer types widen directly, and strings parse with the invariant culture. Everything
        /// else goes through Convert.ToInt64, where any exception returns false. Example: a ulong
        /// above long.MaxValue overflows and returns false, while the double 3.7 converts to 4
        /// because Convert rounds.
        /// </summary>
        private static bool TryConvertToInt64(object? value, out long result)
        {
            result = 0;
            if (value is null)
                return false;

            try
            {
                result = value switch
                {
                    byte v => v,
                    sbyte v => v,
                    short v => v,
                    ushort v => v,
                    int v => v,
                    uint v => v,
                    long v => v,
                    ulong v when v <= long.MaxValue => (long)v,
                    string s when long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
                    _ => Convert.ToInt64(value, CultureInfo.InvariantCulture)
                };
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Both passes always run, so a member such as "Areas" is read by exact name and again by
        /// the scan. Distinct with BoxComparer removes the exact duplicates this produces. The out
        /// list is non-null even when false is returned; false means no box was found.
        /// </summary>
        public static bool TryGetClaimBoxes(object claim, out List<Box> boxes)
        {
            boxes = new List<Box>();

            if (claim is null)
                return false;

            var exactMemberChecks = new[]
            {
                "Areas", "Area", "Cuboids", "Cuboid", "Cuboidi", "Bounds", "Box"
            };

            foreach (var name in exactMemberChecks)
            {
                var raw = GetMemberValue(claim, name);
                AddBoxesFromUnknown(raw, boxes);
            }

            var allMembers = GetAllMembers(claim.GetType());
            foreach (var member in allMembers)
            {
                var n = member.Name.ToLowerInvariant();
                // Substring matching means "area" also catches "Areas" and "bound" catches
                // "Bounds", while "box" must match the whole name.
                if (n.Contains("area") || n.Contains("cuboid") || n.Contains("bound") || n == "box")
                {
                    var raw = GetMemberValue(claim, member);
                    AddBoxesFromUnknown(raw, boxes);
                }
            }

            boxes = boxes.Distinct(new BoxComparer()).ToList();
            return boxes.Count > 0;
        }

        /// <summary>
        /// Sums per-box volumes, so overlapping boxes inside one claim are counted once per box
        /// rather than as their union. A claim with no readable boxes gives 0.
        /// </summary>
        public static long TryGetClaimVolume(object claim)
        {
            if (!TryGetClaimBoxes(claim, out var boxes))
                return 0L;

            long sum = 0;
            foreach (var b in boxes)
                sum += b.VolumeInclusive();

            return sum;
        }

        /// <summary>
        /// Returns true only when the candidate area is fully covered by the union of the existing
        /// claim's boxes, after any owner check passes. A partial overlap and no overlap both
        /// return false and differ only in the reason text. Comparing a claim with itself always
        /// returns false.
        /// </summary>
        public static bool IsNestedAreaAllowed(
            LandClaim candidateClaim,
            Cuboidi candidateArea,
            LandClaim existingClaim,
            ModConfig config,
            out string reason)
        {
            reason = string.Empty;

            if (ReferenceEquals(candidateClaim, existingClaim))
            {
                reason = "Self-check, пропуск.";
                return false;
            }

            if (config.RequireSameOwner)
            {
                // Owner is read from the claim first; the context value is used only when the
                // claim has none yet.
                var ownerCandidate = TryGetOwnerUid(candidateClaim);

                // Для предварительной проверки при добавлении новой зоны доверяем контексту команды.
                if (string.IsNullOrWhiteSpace(ownerCandidate))
                    ownerCandidate = ClaimOverlapContext.CurrentCandidateOwnerUid;

                var ownerExisting = TryGetOwnerUid(existingClaim);

                if (string.IsNullOrWhiteSpace(ownerCandidate) || string.IsNullOrWhiteSpace(ownerExisting))
                {
                    reason = $"Не удалось определить owner. candidate={ownerCandidate ?? "null"}, existing={ownerExisting ?? "null"}";
                    return false;
                }

                // UIDs compare case-insensitively, so two UIDs differing only in letter case are
                // treated as the same owner.
                if (!string.Equals(ownerCandidate, ownerExisting, StringComparison.OrdinalIgnoreCase))
                {
                    reason = $"Owner mismatch: candidate={ownerCandidate}, existing={ownerExisting}";
                    return false;
                }
            }

            // Without readable geometry the existing claim cannot contain anything, so the check
            // fails before any box math.
            if (!TryGetClaimBoxes(existingClaim, out var existingBoxes) || existingBoxes.Count == 0)
            {
                reason = "Не удалось прочитать области existing claim.";
                return false;
            }

            var candidateBox = BoxFromCuboidi(candidateArea);

            // The intersection result only chooses which reason text is returned; the decision
            // rests on full coverage alone.
            var anyIntersects = existingBoxes.Any(existingBox => existingBox.Intersects(candidateBox));
            var containedInUnion = IsFullyCoveredByUnion(candidateBox, existingBoxes);

            if (containedInUnion)
            {
                reason = $"Candidate area {candidateBox} полностью покрыта областями existing claim.";
                return true;
            }

            reason = anyIntersects
                ? $"Есть пересечение, но candidate area {candidateBox} выходит за пределы суммарных областей existing claim."
                : $"Пересечения с existing claim нет. candidate={candidateBox}";

            return false;
        }

        /// <summary>
        /// A claim qualifies as parent when every candidate box is inside the union of its boxes.
        /// Among qualifiers, the smallest total volume wins. Example: a candidate inside claim A of
        /// volume 1000 and claim B of volume 8000 gets A as its direct parent.
        /// </summary>
        public static LandClaim? GetDirectParentClaim(
            LandClaim candidateClaim,
            IEnumerable<LandClaim> allClaims,
            ModConfig config)
        {
            if (!TryGetClaimBoxes(candidateClaim, out var candidateBoxes) || candidateBoxes.Count == 0)
                return null;

            var candidateOwner = TryGetOwnerUid(candidateClaim);
            // With RequireSameOwner, string.Equals(null, null) is true, so a candidate without an
            // owner can match existing claims that also have none.
            if (string.IsNullOrWhiteSpace(candidateOwner))
                candidateOwner = ClaimOverlapContext.CurrentCandidateOwnerUid;

            LandClaim? bestParent = null;
            long bestVolume = long.MaxValue;

            foreach (var existingClaim in allClaims)
            {
                if (ReferenceEquals(existingClaim, candidateClaim))
                    continue;

                if (config.RequireSameOwner)
                {
                    var existingOwner = TryGetOwnerUid(existingClaim);
                    if (!string.Equals(candidateOwner, existingOwner, StringComparison.OrdinalIgnoreCase))
                        continue;
                }

                if (!TryGetClaimBoxes(existingClaim, out var existingBoxes) || existingBoxes.Count == 0)
                    continue;

                bool hasAnyIntersection = false;
                bool allCandidateBoxesWithin = true;

                foreach (var candidateBox in candidateBoxes)
                {
                    // Stops at the first candidate box that is not covered, so a single uncovered
                    // box disqualifies this claim.
                    if (existingBoxes.Any(existingBox => existingBox.Intersects(candidateBox)))
                        hasAnyIntersection = true;

                    if (!IsFullyCoveredByUnion(candidateBox, existingBoxes))
                    {
                        allCandidateBoxesWithin = false;
                        break;
                    }
                }

                if (!allCandidateBoxesWithin || !hasAnyIntersection)
                    continue;

                var parentVolume = existingBoxes.Sum(b => b.VolumeInclusive());
                // Ties on volume go to the lower claim id, then to the smaller identity key.
                // Without this, the parent chosen would depend on enumeration order.
                if (bestParent is null || parentVolume < bestVolume || (parentVolume == bestVolume && IsStableTieBreakerWinner(existingClaim, bestParent)))
                {
                    bestParent = existingClaim;
                    bestVolume = parentVolume;
                }
            }

            return bestParent;
        }

        /// <summary>
        /// Single-area version of the coverage test, with no owner check. A claim with no readable
        /// boxes never contains the area.
        /// </summary>
        public static bool IsAreaFullyInsideClaim(Cuboidi area, LandClaim claim)
        {
            if (!TryGetClaimBoxes(claim, out var claimBoxes) || claimBoxes.Count == 0)
                return false;

            var candidateBox = BoxFromCuboidi(area);
            return IsFullyCoveredByUnion(candidateBox, claimBoxes);
        }

        /// <summary>
        /// Находит direct-parent (наименьший по объёму claim, полностью покрывающий область) для конкретной области.
        /// </summary>
        public static LandClaim? GetDirectParentClaimForArea(
            Cuboidi area,
            string? ownerUid,
            IEnumerable<LandClaim> allClaims,
            ModConfig config)
        {
            // No claim is skipped by reference here, so a claim whose own boxes already cover this
            // area can be returned as its parent.
            var candidateBox = BoxFromCuboidi(area);

            LandClaim? bestParent = null;
            long bestVolume = long.MaxValue;

            foreach (var claim in allClaims)
            {
                if (config.RequireSameOwner)
                {
                    var claimOwner = TryGetOwnerUid(claim);
                    // The owner passed in is compared as is; unlike the claim-based lookup, there
                    // is no fallback to the command context here.
                    if (!string.Equals(ownerUid, claimOwner, StringComparison.OrdinalIgnoreCase))
                        continue;
                }

                if (!TryGetClaimBoxes(claim, out var claimBoxes) || claimBoxes.Count == 0)
                    continue;

                bool hasIntersection = claimBoxes.Any(box => box.Intersects(candidateBox));
                if (!hasIntersection)
                    continue;

                if (!IsFullyCoveredByUnion(candidateBox, claimBoxes))
                    continue;

                // Same smallest-volume rule as GetDirectParentClaim, so both lookups agree on
                // which claim is the direct parent.
                var volume = claimBoxes.Sum(b => b.VolumeInclusive());
                if (bestParent is null || volume < bestVolume || (volume == bestVolume && IsStableTieBreakerWinner(claim, bestParent)))
                {
                    bestParent = claim;
                    bestVolume = volume;
                }
            }

            return bestParent;
        }

        /// <summary>
        /// Все клаймы, вложенные в parent по области и (опционально) по владельцу.
        /// Обход идёт по цепочке direct-parent: на каждом уровне берутся только прямые дети текущего claim-а.
        /// </summary>
        public static List<LandClaim> FindAllDescendantClaims(
            LandClaim parent,
            IEnumerable<LandClaim> allClaims,
            ModConfig config)
        {
            // Breadth-first walk. At each level every claim in the pool is checked for whether its
            // direct parent is the claim being expanded. The result excludes the starting parent
            // and lists claims level by level. Each candidate costs a full GetDirectParentClaim
            // scan, so the work grows roughly with levels times pool size squared.
            var pool = allClaims.ToList();
            var result = new List<LandClaim>();
            var queue = new Queue<LandClaim>();
            var visitedIds = new HashSet<long>();
            // Visited tracking uses both reference identity and id, so the same claim is not added
            // twice even if the pool holds two objects for it.
            var visitedClaims = new HashSet<LandClaim>(LandClaimReferenceComparer.Instance);

            queue.Enqueue(parent);
            visitedClaims.Add(parent);

            var parentId = TryGetClaimId(parent);
            if (parentId.HasValue)
                visitedIds.Add(parentId.Value);

            while (queue.Count > 0)
            {
                var currentParent = queue.Dequeue();

                foreach (var candidate in pool)
                {
                    if (ClaimsMatch(candidate, currentParent))
                        continue;

                    if (visitedClaims.Contains(candidate))
                        continue;

                    var candidateId = TryGetClaimId(candidate);
                    if (candidateId.HasValue && visitedIds.Contains(candidateId.Value))
                        continue;

                    // Only direct children are taken at this level. A grandchild has the child as
                    // its smallest parent, so it is picked up when that child is dequeued.
                    var directParent = GetDirectParentClaim(candidate, pool, config);
                    if (directParent is null || !ClaimsMatch(directParent, currentParent))
                        continue;

                    result.Add(candidate);
                    visitedClaims.Add(candidate);

                    if (candidateId.HasValue)
                        visitedIds.Add(candidateId.Value);

                    queue.Enqueue(candidate);
                }
            }

            return result;
        }

        /// <summary>
        /// LandInfo-style discovery:
        /// по тому же owner и той же итоговой геометрии собираем весь стек child-claim'ов,
        /// затем по уже найденному алгоритму фильтруем только прямых наследников указанного parent.
        /// </summary>
        public static List<LandClaim> FindAllDescendantClaimsForLandInfoStyleHierarchy(
            LandClaim parent,
            IEnumerable<LandClaim> allClaims,
            ModConfig config)
        {
            // The pool is narrowed to the parent plus claims geometrically inside it, which keeps
            // the descendant walk small. A pool of one holds just the parent, so there can be no
            // descendants.
            var hierarchy = BuildLandInfoStyleHierarchyPool(parent, allClaims, config);
            if (hierarchy.Count <= 1)
                return new List<LandClaim>();

            return FindAllDescendantClaims(parent, hierarchy, config);
        }

        /// <summary>
        /// LandInfo-style check without rebuilding the full hierarchy.
        /// Returns true as soon as the first direct child under the target parent claim is found.
        /// Keeps the same ownership / containment logic as the full LandInfo-style hierarchy discovery,
        /// but does not continue expanding recursive branches once a match is found.
        /// </summary>
        public static bool HasAnyDescendantClaimForLandInfoStyleHierarchy(
            LandClaim parent,
            IEnumerable<LandClaim> allClaims,
            ModConfig config)
        {
            // Only first-level children are tested, and the method returns on the first one found;
            // deeper levels are never examined.
            var hierarchy = BuildLandInfoStyleHierarchyPool(parent, allClaims, config);
            if (hierarchy.Count <= 1)
                return false;

            foreach (var claim in hierarchy)
            {
                if (ClaimsMatch(claim, parent))
                    continue;

                var directParent = GetDirectParentClaim(claim, hierarchy, config);
                if (directParent is not null && ClaimsMatch(directParent, parent))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns an empty list when the parent has no readable boxes. Otherwise it holds every
        /// claim whose boxes are all inside the parent's union and that passes the owner check,
        /// plus the parent.
        /// </summary>
        private static List<LandClaim> BuildLandInfoStyleHierarchyPool(
            LandClaim parent,
            IEnumerable<LandClaim> allClaims,
            ModConfig config)
        {
            // An input that is already a List is used without copying.
            var allClaimsList = allClaims as List<LandClaim> ?? allClaims.ToList();
            var result = new List<LandClaim>();

            if (!TryGetClaimBoxes(parent, out var parentBoxes) || parentBoxes.Count == 0)
                return result;

            var parentOwner = TryGetOwnerUid(parent);

            foreach (var claim in allClaimsList)
            {
                if (!TryGetClaimBoxes(claim, out var claimBoxes) || claimBoxes.Count == 0)
                    continue;

                if (config.RequireSameOwner)
                {
                    var claimOwner = TryGetOwnerUid(claim);
                    if (!string.Equals(parentOwner, claimOwner, StringComparison.OrdinalIgnoreCase))
                        continue;
                }

                // Matching is by reference or id, so another object with the parent's id is kept
                // as the parent rather than tested as a child.
                if (ClaimsMatch(claim, parent))
                {
                    result.Add(claim);
                    continue;
                }

                bool hasIntersection = false;
                bool fullyCovered = true;

                foreach (var claimBox in claimBoxes)
                {
                    if (parentBoxes.Any(parentBox => parentBox.Intersects(claimBox)))
                        hasIntersection = true;

                    if (!IsFullyCoveredByUnion(claimBox, parentBoxes))
                    {
                        fullyCovered = false;
                        break;
                    }
                }

                if (hasIntersection && fullyCovered)
                {
                    result.Add(claim);
                }
            }

            // The parent may be missing from allClaims; it is inserted at the front because the
            // later direct-parent checks must be able to resolve to it.
            if (!result.Any(claim => ClaimsMatch(claim, parent)))
                result.Insert(0, parent);

            return result;
        }

        /// <summary>
        /// The lower id wins. A missing id counts as long.MaxValue, so any claim with an id beats
        /// one without. Example: ids 5 and 7 give 5. Equal ids, including two missing ones, fall
        /// back to an ordinal comparison of ClaimIdentityHelper keys.
        /// </summary>
        private static bool IsStableTieBreakerWinner(LandClaim candidate, LandClaim currentBest)
        {
            var candidateId = TryGetClaimId(candidate) ?? long.MaxValue;
            var currentId = TryGetClaimId(currentBest) ?? long.MaxValue;

            int compareById = candidateId.CompareTo(currentId);
            if (compareById != 0)
                return compareById < 0;

            string candidateKey = ClaimIdentityHelper.GetClaimKey(candidate);
            string currentKey = ClaimIdentityHelper.GetClaimKey(currentBest);
            return string.Compare(candidateKey, currentKey, StringComparison.Ordinal) < 0;
        }

        /// <summary>
        /// Убирает вложенные клаймы указанного владельца, оставляя только верхние claims (без direct-parent).
        /// Клаймы других владельцев остаются в списке без изменений.
        /// </summary>
        public static List<LandClaim> FilterOutNestedClaimsForOwner(
            IEnumerable<LandClaim> claims,
            string ownerUid,
            ModConfig config)
        {
            // The same list serves as both the claims to filter and the hierarchy that parents are
            // searched in.
            var allClaims = claims.ToList();
            return FilterOutNestedClaimsForOwnerAgainstHierarchy(allClaims, ownerUid, allClaims, config);
        }

        /// <summary>
        /// Input order is preserved. Claims of other owners pass through untouched, and the given
        /// owner's claims survive only when no direct parent is found in the hierarchy.
        /// </summary>
        public static List<LandClaim> FilterOutNestedClaimsForOwnerAgainstHierarchy(
            IEnumerable<LandClaim> claims,
            string ownerUid,
            IEnumerable<LandClaim> hierarchyClaims,
            ModConfig config)
        {
            var ownerClaims = claims.ToList();
            var hierarchy = hierarchyClaims as List<LandClaim> ?? hierarchyClaims.ToList();

            var flatFiltered = new List<LandClaim>();
            foreach (var claim in ownerClaims)
            {
                var claimOwner = TryGetOwnerUid(claim);
                if (!string.Equals(ownerUid, claimOwner, StringComparison.OrdinalIgnoreCase))
                {
                    flatFiltered.Add(claim);
                    continue;
                }

                // The parent search applies config.RequireSameOwner. With that option off, a claim
                // nested inside another owner's claim is also removed.
                var directParent = GetDirectParentClaim(claim, hierarchy, config);
                if (directParent is null)
                {
                    flatFiltered.Add(claim);
                }
            }

            return flatFiltered;
        }

        /// <summary>
        /// Lookup order: displayed list number for a target player, then the same int as a claim
        /// id, then the deepest claim at the target player's position, then at the caller's
        /// position. Both position steps run only with allowPositionFallback. Example: args
        /// containing a player and 3 first try that player's displayed entry, then the claim whose
        /// id is 3.
        /// </summary>
        public static LandClaim? ResolveClaimForDeletion(ICoreServerAPI sapi, object[] args, bool allowPositionFallback = false, List<LandClaim>? allClaimsOverride = null)
        {
            var allClaims = allClaimsOverride ?? TryGetAllClaims(sapi);
            if (allClaims is null || allClaims.Count == 0)
                return null;

            var targetPlayer = args.OfType<IServerPlayer>().FirstOrDefault();
            // Projecting to int? makes "no int argument" give null instead of 0, which would
            // otherwise be read as list number 0.
            int? displayedListNumber = args.OfType<int>()
                .Select(x => (int?)x)
                .FirstOrDefault();

            if (targetPlayer is not null && displayedListNumber.HasValue)
            {
                var byDisplayedIndex = ResolvePlayerClaimByDisplayedIndex(targetPlayer, displayedListNumber.Value, allClaims);
                if (byDisplayedIndex is not null)
                    return byDisplayedIndex;
            }

            foreach (var arg in args)
            {
                if (arg is int claimId)
                {
                    // The int compares against the lifted long? id, so a claim without an id never
                    // matches.
                    var byId = allClaims.FirstOrDefault(c => TryGetClaimId(c) == claimId);
                    if (byId is not null)
                        return byId;
                }
            }

            if (allowPositionFallback)
            {
                if (targetPlayer?.Entity?.Pos is not null)
                {
                    var byPos = ResolveDeepestClaimAtPosition(targetPlayer.Entity.Pos.XYZ, allClaims);
                    if (byPos is not null)
                        return byPos;
                }
            }

            // The sender is read from the command's calling args, but its position is used only
            // when the fallback flag is set.
            var callingArgs = args.OfType<TextCommandCallingArgs>().FirstOrDefault();
            var sender = TryGetServerPlayerFromCallingArgs(callingArgs);
            if (sender?.Entity?.Pos is not null)
            {
                if (allowPositionFallback)
                {
                    var byCallerPos = ResolveDeepestClaimAtPosition(sender.Entity.Pos.XYZ, allClaims);
                    if (byCallerPos is not null)
                        return byCallerPos;
                }
            }

            return null;
        }

        /// <summary>
        /// The number is tried as a zero-based index first, then as one-based. Example: with three
        /// claims, 3 is out of range zero-based and resolves one-based to the third claim, but 1
        /// always returns the second. The list last shown to the player is preferred; otherwise the
        /// player's claims are taken in allClaims order.
        /// </summary>
        private static LandClaim? ResolvePlayerClaimByDisplayedIndex(
            IServerPlayer player,
            int displayedIndex,
            List<LandClaim> allClaims)
        {
            if (string.IsNullOrWhiteSpace(player.PlayerUID))
                return null;

            if (ClaimOverlapContext.TryGetDisplayedLandClaims(player.PlayerUID, out var displayedClaims) &&
                displayedClaims is not null &&
                displayedClaims.Count > 0)
            {
                if (displayedIndex >= 0 && displayedIndex < displayedClaims.Count)
                    return displayedClaims[displayedIndex];

                int zeroBased = displayedIndex - 1;
                if (zeroBased >= 0 && zeroBased < displayedClaims.Count)
                    return displayedClaims[zeroBased];
            }

            var playerClaims = allClaims.Where(c => string.Equals(TryGetOwnerUid(c), player.PlayerUID, StringComparison.OrdinalIgnoreCase)).ToList();

            if (displayedIndex >= 0 && displayedIndex < playerClaims.Count)
                return playerClaims[displayedIndex];

            // Также поддерживаем вариант с 1-based номером.
            int zeroBasedWithClaimList = displayedIndex - 1;
            if (zeroBasedWithClaimList >= 0 && zeroBasedWithClaimList < playerClaims.Count)
                return playerClaims[zeroBasedWithClaimList];

            return null;
        }

        /// <summary>
        /// Position coordinates are floored to block coordinates, so -0.5 becomes block -1. Among
        /// claims containing that block, the smallest total volume wins, and an exact tie keeps the
        /// claim found first.
        /// </summary>
        private static LandClaim? ResolveDeepestClaimAtPosition(Vec3d pos, IEnumerable<LandClaim> allClaims)
        {
            LandClaim? best = null;
            long bestVolume = long.MaxValue;

            foreach (var claim in allClaims)
            {
                if (!TryGetClaimBoxes(claim, out var claimBoxes) || claimBoxes.Count == 0)
                    continue;

                if (!claimBoxes.Any(box => box.ContainsPoint((long)Math.Floor(pos.X), (long)Math.Floor(pos.Y), (long)Math.Floor(pos.Z))))
                    continue;

                var volume = claimBoxes.Sum(b => b.VolumeInclusive());
                if (best is null || volume < bestVolume)
                {
                    best = claim;
                    bestVolume = volume;
                }
            }

            return best;
        }

        /// <summary>
        /// Caller and Player are read by name through reflection. A missing member, a non-server
        /// player or any exception yields null.
        /// </summary>
        private static IServerPlayer? TryGetServerPlayerFromCallingArgs(TextCommandCallingArgs? cargs)
        {
            if (cargs is null)
                return null;

            // В разных версиях API caller отличается.
            // Нам нужен минимум: server caller + player entity position.
            try
            {
                var callerValue = GetMemberValue(cargs, "Caller");
                if (callerValue is null)
                    return null;

                var playerValue = GetMemberValue(callerValue, "Player");
                if (playerValue is IServerPlayer sp)
                    return sp;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// When WorldManager.LandClaims is already a List, that same instance is returned, so
        /// callers see and share the live list. Other enumerables are copied, and non-LandClaim
        /// items are dropped. Any exception returns null.
        /// </summary>
        public static List<LandClaim>? TryGetAllClaims(ICoreServerAPI sapi)
        {
            try
            {
                if (sapi.WorldManager is null)
                    return null;

                object claims = sapi.WorldManager.LandClaims;
                if (claims is null)
                    return null;

                if (claims is List<LandClaim> list)
                    return list;

                if (claims is IEnumerable<LandClaim> enumerable)
                    return new List<LandClaim>(enumerable);

                if (claims is IEnumerable nonGeneric)
                {
                    var result = new List<LandClaim>();
                    foreach (var item in nonGeneric)
                    {
                        if (item is LandClaim lc)
                            result.Add(lc);
                    }
                    return result;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Prefers the member whose numeric value is 0; otherwise returns the first value
        /// Enum.GetValues yields. An enum with no members gets the zero value from
        /// Activator.CreateInstance.
        /// </summary>
        public static object? GetEnumDefaultValue(Type enumType)
        {
            var values = Enum.GetValues(enumType);
            if (values.Length == 0)
                return Activator.CreateInstance(enumType);

            foreach (var value in values)
            {
                if (Convert.ToInt32(value, CultureInfo.InvariantCulture) == 0)
                    return value;
            }

            return values.GetValue(0);
        }

        /// <summary>
        /// Only cover boxes that touch the target are passed on, which shrinks the recursion. An
        /// empty cover list, or none touching, means not covered.
        /// </summary>
        private static bool IsFullyCoveredByUnion(Box target, List<Box> coverBoxes)
        {
            if (coverBoxes == null || coverBoxes.Count == 0)
                return false;

            var relevant = coverBoxes.Where(box => box.Intersects(target)).ToList();
            if (relevant.Count == 0)
                return false;

            return IsFullyCoveredByUnionInternal(target, relevant, 0);
        }

        /// <summary>
        /// A single cover containing the target ends the search. Otherwise each touching cover is
        /// tried in turn: its overlap is cut out, and every leftover piece must be covered by the
        /// full cover set. Example: target x 0..9 with covers x 0..4 and x 5..9 (same y and z); the
        /// first cover leaves x 5..9, which the second contains.
        /// </summary>
        private static bool IsFullyCoveredByUnionInternal(Box target, List<Box> coverBoxes, int depth)
        {
            // Защита от неожиданно глубокой рекурсии.
            if (depth > 128)
                return false;

            foreach (var cover in coverBoxes)
            {
                if (cover.ContainsInclusive(target))
                    return true;
            }

            foreach (var cover in coverBoxes)
            {
                if (!cover.Intersects(target))
                    continue;

                // Intersects was checked just above, so this overlap is non-empty and Subtract can
                // split the target around it.
                var intersection = Intersect(target, cover);
                var remaining = Subtract(target, intersection);

                if (remaining.Count == 0)
                    return true;

                bool allRemainingCovered = true;
                foreach (var part in remaining)
                {
                    if (!IsFullyCoveredByUnionInternal(part, coverBoxes, depth + 1))
                    {
                        allRemainingCovered = false;
                        break;
                    }
                }

                if (allRemainingCovered)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Used only on boxes known to intersect. Disjoint inputs would have min above max on some
        /// axis, and the constructor would silently swap them.
        /// </summary>
        private static Box Intersect(Box a, Box b)
        {
            return new Box(
                Math.Max(a.MinX, b.MinX),
                Math.Max(a.MinY, b.MinY),
                Math.Max(a.MinZ, b.MinZ),
                Math.Min(a.MaxX, b.MaxX),
                Math.Min(a.MaxY, b.MaxY),
                Math.Min(a.MaxZ, b.MaxZ)
            );
        }

        /// <summary>
        /// Splits source minus cut into up to six disjoint slabs: full-size X slabs, then Y slabs
        /// within the shared X range, then Z slabs within the shared X and Y range. Example: source
        /// 0..9 and cut 3..5 on every axis give slabs of 300, 400, 90, 120, 27 and 36 blocks.
        /// Together with the 27-block cut, they add up to the 1000 of the source.
        /// </summary>
        private static List<Box> Subtract(Box source, Box cut)
        {
            var result = new List<Box>();

            if (!source.Intersects(cut))
            {
                result.Add(source);
                return result;
            }

            if (cut.ContainsInclusive(source))
                return result;

            long sx1 = source.MinX, sy1 = source.MinY, sz1 = source.MinZ;
            long sx2 = source.MaxX, sy2 = source.MaxY, sz2 = source.MaxZ;

            long cx1 = cut.MinX, cy1 = cut.MinY, cz1 = cut.MinZ;
            long cx2 = cut.MaxX, cy2 = cut.MaxY, cz2 = cut.MaxZ;

            // Слева
            if (sx1 <= cx1 - 1)
                result.Add(new Box(sx1, sy1, sz1, cx1 - 1, sy2, sz2));

            // Справа
            if (cx2 + 1 <= sx2)
                result.Add(new Box(cx2 + 1, sy1, sz1, sx2, sy2, sz2));

            // Средняя часть по X
            long midX1 = Math.Max(sx1, cx1);
            // These bounds restrict later slabs to the X range the cut shares, so the Y and Z
            // slabs never overlap the X slabs already added.
            long midX2 = Math.Min(sx2, cx2);

            // Снизу/сверху в срезе по X
            if (sy1 <= cy1 - 1)
                result.Add(new Box(midX1, sy1, sz1, midX2, cy1 - 1, sz2));

            if (cy2 + 1 <= sy2)
                result.Add(new Box(midX1, cy2 + 1, sz1, midX2, sy2, sz2));

            // The Z slabs use both shared ranges, so the six pieces tile the remainder without
            // double counting.
            long midY1 = Math.Max(sy1, cy1);
            long midY2 = Math.Min(sy2, cy2);

            if (sz1 <= cz1 - 1)
                result.Add(new Box(midX1, midY1, sz1, midX2, midY2, cz1 - 1));

            if (cz2 + 1 <= sz2)
                result.Add(new Box(midX1, midY1, cz2 + 1, midX2, midY2, sz2));

            return result;
        }

        /// <summary>
        /// Accepts either one box-like value or a single level of a collection of them; collections
        /// nested inside collections are not descended. Strings are excluded because a string
        /// enumerates as characters.
        /// </summary>
        private static void AddBoxesFromUnknown(object? value, List<Box> boxes)
        {
            if (value is null)
                return;

            if (TryExtractBoxDirect(value, out var direct))
            {
                boxes.Add(direct);
                return;
            }

            if (value is IEnumerable enumerable && value is not string)
            {
                foreach (var item in enumerable)
                {
                    if (item is null)
                        continue;

                    if (TryExtractBoxDirect(item, out var nested))
                    {
                        boxes.Add(nested);
                    }
                }
            }
        }

        /// <summary>
        /// Shapes are tried in order: Cuboidi, X1..Z2 members, MinX..MaxZ members, then Start/End
        /// or Min/Max objects carrying X, Y and Z. Every coordinate of a shape must convert for
        /// that shape to be used, and the constructor normalizes swapped corners.
        /// </summary>
        private static bool TryExtractBoxDirect(object value, out Box box)
        {
            box = default;

            if (value is Cuboidi c)
            {
                box = BoxFromCuboidi(c);
                return true;
            }

            // Попробуем самые типовые поля.
            if (TryGetLongMember(value, "X1", out var x1) &&
                TryGetLongMember(value, "Y1", out var y1) &&
                TryGetLongMember(value, "Z1", out var z1) &&
                TryGetLongMember(value, "X2", out var x2) &&
                TryGetLongMember(value, "Y2", out var y2) &&
                TryGetLongMember(value, "Z2", out var z2))
            {
                box = new Box(x1, y1, z1, x2, y2, z2);
                return true;
            }

            if (TryGetLongMember(value, "MinX", out x1) &&
                TryGetLongMember(value, "MinY", out y1) &&
                TryGetLongMember(value, "MinZ", out z1) &&
                TryGetLongMember(value, "MaxX", out x2) &&
                TryGetLongMember(value, "MaxY", out y2) &&
                TryGetLongMember(value, "MaxZ", out z2))
            {
                box = new Box(x1, y1, z1, x2, y2, z2);
                return true;
            }

            // Start is preferred over Min and End over Max; the pair is used only when both ends
            // are present.
            var startMember = GetMemberValue(value, "Start") ?? GetMemberValue(value, "Min");
            var endMember = GetMemberValue(value, "End") ?? GetMemberValue(value, "Max");

            if (startMember is not null && endMember is not null)
            {
                if (TryExtractPoint(startMember, out x1, out y1, out z1) &&
                    TryExtractPoint(endMember, out x2, out y2, out z2))
                {
                    box = new Box(x1, y1, z1, x2, y2, z2);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// All three coordinates must be readable. On failure the outs may hold partial values, but
        /// false is returned.
        /// </summary>
        private static bool TryExtractPoint(object obj, out long x, out long y, out long z)
        {
            x = y = z = 0;
            return TryGetLongMember(obj, "X", out x) &&
                   TryGetLongMember(obj, "Y", out y) &&
                   TryGetLongMember(obj, "Z", out z);
        }

        /// <summary>
        /// Any Convert.ToInt64-compatible value is accepted. A double coordinate is rounded rather
        /// than floored, so 2.5 becomes 2 and 2.7 becomes 3.
        /// </summary>
        private static bool TryGetLongMember(object obj, string memberName, out long value)
        {
            value = 0;
            var raw = GetMemberValue(obj, memberName);
            if (raw is null)
                return false;

            try
            {
                value = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Strings are trimmed, and blank ones give null. Other objects are probed for a UID-like
        /// string member. Primitives and Guids are turned into invariant text, so an int 42 owner
        /// becomes "42".
        /// </summary>
        private static string? NormalizeOwnerValue(object? value)
        {
            if (value is null)
                return null;

            if (value is string s)
                return string.IsNullOrWhiteSpace(s) ? null : s.Trim();

            var memberNames = new[]
            {
                "Uid", "UID", "PlayerUID", "PlayerUid", "OwnerUID", "OwnerUid"
            };

            foreach (var name in memberNames)
            {
                var nested = GetMemberValue(value, name) as string;
                if (!string.IsNullOrWhiteSpace(nested))
                    return nested.Trim();
            }

            if (value.GetType().IsPrimitive || value is Guid)
                return Convert.ToString(value, CultureInfo.InvariantCulture);

            return null;
        }

        /// <summary>
        /// Static and non-public members are included, so a private backing field can supply a
        /// value when no public property exists.
        /// </summary>
        private static object? GetMemberValue(object obj, string memberName)
        {
            return ReflectionCacheHelper.GetMemberValue(
                obj,
                memberName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static
            );
        }

        private static object? GetMemberValue(object obj, MemberInfo member)
        {
            return ReflectionCacheHelper.GetMemberValue(obj, member);
        }

        private static IEnumerable<MemberInfo> GetAllMembers(Type t)
        {
            return ReflectionCacheHelper.GetMembers(
                t,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static
            );
        }

        /// <summary>
        /// Inclusive block box: both Min and Max coordinates belong to it. The constructor
        /// guarantees Min &lt;= Max on every axis whatever corner order is passed in.
        /// </summary>
        internal readonly struct Box
        {
            public readonly long MinX, MinY, MinZ, MaxX, MaxY, MaxZ;

            public Box(long x1, long y1, long z1, long x2, long y2, long z2)
            {
                MinX = Math.Min(x1, x2);
                MinY = Math.Min(y1, y2);
                MinZ = Math.Min(z1, z2);
                MaxX = Math.Max(x1, x2);
                MaxY = Math.Max(y1, y2);
                MaxZ = Math.Max(z1, z2);
            }

            /// <summary>
            /// Inclusive bounds mean boxes sharing a face coordinate intersect. Example: x 0..5 and
            /// x 5..9 intersect, while x 0..5 and x 6..9 do not.
            /// </summary>
            public bool Intersects(in Box other)
            {
                return MinX <= other.MaxX && MaxX >= other.MinX &&
                       MinY <= other.MaxY && MaxY >= other.MinY &&
                       MinZ <= other.MaxZ && MaxZ >= other.MinZ;
            }

            public bool ContainsInclusive(in Box inner)
            {
                return inner.MinX >= MinX && inner.MaxX <= MaxX &&
                       inner.MinY >= MinY && inner.MaxY <= MaxY &&
                       inner.MinZ >= MinZ && inner.MaxZ <= MaxZ;
            }

            public bool ContainsPoint(long x, long y, long z)
            {
                return x >= MinX && x <= MaxX &&
                       y >= MinY && y <= MaxY &&
                       z >= MinZ && z <= MaxZ;
            }

            /// <summary>
            /// Adds 1 per axis because both ends are blocks. Example: x 0..9, y 0..0 and z 0..4
            /// give 10 × 1 × 5 = 50.
            /// </summary>
            public long VolumeInclusive()
            {
                long dx = Math.Max(0, MaxX - MinX + 1);
                long dy = Math.Max(0, MaxY - MinY + 1);
                long dz = Math.Max(0, MaxZ - MinZ + 1);
                return dx * dy * dz;
            }

            public override string ToString()
            {
                return $"[{MinX},{MinY},{MinZ}] -> [{MaxX},{MaxY},{MaxZ}]";
            }
        }

        /// <summary>
        /// Identity comparer for the visited set, so distinct claim objects stay apart even if
        /// LandClaim overrides equality. RuntimeHelpers.GetHashCode ignores any overridden
        /// GetHashCode.
        /// </summary>
        public sealed class LandClaimReferenceComparer : IEqualityComparer<LandClaim>
        {
            public static readonly LandClaimReferenceComparer Instance = new();

            public bool Equals(LandClaim? x, LandClaim? y) => ReferenceEquals(x, y);

            public int GetHashCode(LandClaim obj)
                => RuntimeHelpers.GetHashCode(obj);
        }

        /// <summary>
        /// Field-by-field equality, used to drop the duplicate boxes produced when one member is
        /// read by both passes of TryGetClaimBoxes.
        /// </summary>
        private sealed class BoxComparer : IEqualityComparer<Box>
        {
            public bool Equals(Box a, Box b)
            {
                return a.MinX == b.MinX && a.MinY == b.MinY && a.MinZ == b.MinZ &&
                       a.MaxX == b.MaxX && a.MaxY == b.MaxY && a.MaxZ == b.MaxZ;
            }

            public int GetHashCode(Box b)
            {
                return HashCode.Combine(b.MinX, b.MinY, b.MinZ, b.MaxX, b.MaxY, b.MaxZ);
            }
        }
    }
}
