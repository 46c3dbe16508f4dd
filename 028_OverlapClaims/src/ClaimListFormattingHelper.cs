/*
 * Rewrites the text result of a land-list command so that each line naming one of the requesting
 * player's claims gains a "(Parent: …)" note. The result text is read from the result object by
 * reflection. Each displayed line is matched to a player claim by its normalized name, and the
 * parent is looked up first in the client sync cache, then through the hierarchy resolver. The
 * on-screen order of the player's claims is recorded in ClaimOverlapContext, and the new text is
 * written back into the same object by reflection. Claims are compared by object identity
 * throughout, never by value equality.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Vintagestory.API.Common;

namespace OverlapClaims
{
    /// <summary>
    /// Holds no state of its own; the only state it writes is the displayed-claim list handed to
    /// ClaimOverlapContext and the text written into the result object.
    /// </summary>
    internal static class ClaimListFormattingHelper
    {
        /// <summary>
        /// Only forwards to TryAugmentExistingLandListResult; it applies no filtering of its own.
        /// </summary>
        public static void TryFilterAndAugmentExistingLandListResult(object resultObj, string playerUid)
        {
            TryAugmentExistingLandListResult(resultObj, playerUid);
        }

        /// <summary>
        /// Mutates resultObj in place and returns without a result. It exits silently on a null
        /// result, a blank UID, no server API, no cached claims, no claims owned by the player, or
        /// blank result text.
        /// </summary>
        public static void TryAugmentExistingLandListResult(object resultObj, string playerUid)
        {
            var startedAt = OverlapClaimsModSystem.StartTiming();
            if (resultObj == null || string.IsNullOrWhiteSpace(playerUid))
            {
                return;
            }

            if (OverlapClaimsModSystem.ServerApi == null)
            {
                return;
            }

            // The cache is refreshed before the snapshot, so the parent lookups done later in
            // AppendParentInfoToExistingText work from this same data.
            ClaimClientSyncCacheHelper.EnsureFresh("land list formatting");
            var allClaims = ClaimClientSyncCacheHelper.GetAllClaimsSnapshot();
            if (allClaims.Count == 0)
            {
                return;
            }

            // Owner UIDs are compared ignoring case, and the snapshot's order is kept;
            // BuildLineClaimMap relies on that order to pair repeated names with claims in
            // sequence.
            var playerClaims = allClaims
                .Where(c => string.Equals(ClaimReflectionHelper.TryGetOwnerUid(c), playerUid, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (playerClaims.Count == 0)
            {
                return;
            }

            var originalText = TryGetResultText(resultObj);
            if (string.IsNullOrWhiteSpace(originalText))
            {
                return;
            }

            var augmentedText = AppendParentInfoToExistingText(originalText, playerClaims, allClaims);

            // Runs on every pass, even when nothing was appended, so the displayed order is
            // recorded each time. The appended suffix does not disturb name parsing, because
            // ExtractDisplayedClaimName stops at the first "(" on the line.
            CacheDisplayedLandClaims(playerUid, augmentedText, playerClaims);

            // Text is written back only when it changed, and the log entry appears only if the
            // write succeeded.
            if (!string.Equals(originalText, augmentedText) && TrySetResultText(resultObj, augmentedText))
            {
                OverlapClaimsModSystem.Log(OverlapClaimsModSystem.AppendElapsed($"Augmented /land list for {playerUid}", startedAt));
            }
        }

        /// <summary>
        /// Lists the player's claims in the order of the numbers printed on their lines; lines "0:
        /// Farm (…)" and "1: House (…)" give [Farm, House]. If no line matched a claim, all of the
        /// player's claims are recorded in snapshot order instead.
        /// </summary>
        private static void CacheDisplayedLandClaims(string playerUid, string renderedText, List<LandClaim> playerClaims)
        {
            if (string.IsNullOrWhiteSpace(playerUid))
            {
                return;
            }

            var displayedIndexesByClaim = BuildDisplayedIndexes(renderedText.Replace("\r\n", "\n").Split('\n'), playerClaims);
            var orderedDisplayedClaims = displayedIndexesByClaim
                .OrderBy(pair => pair.Value)
                .Select(pair => pair.Key)
                .ToList();

            if (orderedDisplayedClaims.Count == 0)
            {
                orderedDisplayedClaims = new List<LandClaim>(playerClaims);
            }

            ClaimOverlapContext.UpdateDisplayedLandClaims(playerUid, orderedDisplayedClaims);
        }

        private static string AppendParentInfoToExistingText(string originalText, List<LandClaim> playerClaims, List<LandClaim> allClaims)
        {
            // CRLF is normalized to LF before splitting, so the returned text always uses LF line
            // endings.
            string[] lines = originalText.Replace("\r\n", "\n").Split('\n');
            var updatedLines = new List<string>(lines.Length);

            var lineClaimMap = BuildLineClaimMap(lines, playerClaims);
            // Maps each matched claim to the number printed at the start of its line, which is
            // later shown as the parent's ID. ToDictionary cannot hit a duplicate key, because
            // BuildLineClaimMap assigns each claim to at most one line.
            var lineIndexesByClaim = lineClaimMap
                .Where(pair => TryParseDisplayedIndex(lines[pair.Key], out _))
                .ToDictionary(pair => pair.Value, pair => ParseDisplayedIndexOrDefault(lines[pair.Key]), ReferenceEqualityComparer<LandClaim>.Instance);

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i] ?? string.Empty;

                // Skipping lines that already contain "(Parent:" makes repeated passes over the
                // same text add nothing more.
                if (lineClaimMap.TryGetValue(i, out var claim) && claim != null && !ContainsParentSuffix(line))
                {
                    LandClaim parent = null;
                    // A parent from the sync cache takes precedence; the resolver over all claims
                    // is used only when the cache has none.
                    if (!ClaimClientSyncCacheHelper.TryGetDirectParentClaim(claim, out parent))
                    {
                        parent = ClaimHierarchyResolverHelper.GetDirectParent(claim, allClaims, OverlapClaimsModSystem.Config);
                    }

                    if (parent != null)
                    {
                        string parentName = GetClaimDisplayName(parent);
                        // The suffix is empty when the parent is not itself a displayed line, for
                        // example another player's claim. When it is displayed, a line becomes "3:
                        // Shed (…) (Parent: Farm [ID: 0])".
                        string parentNameSuffix = TryGetParentDisplayedIdSuffix(parent, lineIndexesByClaim);

                        line = $"{line} (Parent: {parentName}{parentNameSuffix})";
                    }
                }

                updatedLines.Add(line);
            }

            return string.Join("\n", updatedLines);
        }

        /// <summary>
        /// A line whose leading number fails to parse, such as a digit run too large for int, gets
        /// a synthetic index past the highest number seen so far. Tracing lines numbered 0,
        /// unparsable, 5 gives indexes 0, 1, 5.
        /// </summary>
        private static Dictionary<LandClaim, int> BuildDisplayedIndexes(string[] lines, List<LandClaim> playerClaims)
        {
            var lineClaimMap = BuildLineClaimMap(lines, playerClaims);
            var displayedIndexesByClaim = new Dictionary<LandClaim, int>(ReferenceEqualityComparer<LandClaim>.Instance);
            int nextSyntheticIndex = 0;

            // Walking the lines in text order keeps the synthetic indexes in the order the lines
            // appear.
            foreach (var pair in lineClaimMap.OrderBy(pair => pair.Key))
            {
                string line = lines[pair.Key] ?? string.Empty;
                if (TryParseDisplayedIndex(line, out int displayedIndex))
                {
                    displayedIndexesByClaim[pair.Value] = displayedIndex;
                    nextSyntheticIndex = Math.Max(nextSyntheticIndex, displayedIndex + 1);
                }
                else if (!displayedIndexesByClaim.ContainsKey(pair.Value))
                {
                    displayedIndexesByClaim[pair.Value] = nextSyntheticIndex++;
                }
            }

            return displayedIndexesByClaim;
        }

        /// <summary>
        /// Pairs each line with at most one player claim and uses each claim at most once.
        /// searchStart continues the scan after the previous match, so two "Home" lines take the
        /// first and second "Home" claims in list order. Lines with no extractable name get no
        /// entry.
        /// </summary>
        private static Dictionary<int, LandClaim> BuildLineClaimMap(string[] lines, List<LandClaim> playerClaims)
        {
            var lineClaimMap = new Dictionary<int, LandClaim>();
            if (lines.Length == 0 || playerClaims.Count == 0)
            {
                return lineClaimMap;
            }

            var availableClaims = new List<LandClaim>(playerClaims);
            int searchStart = 0;

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i] ?? string.Empty;
                string? displayedName = ExtractDisplayedClaimName(line);
                if (string.IsNullOrWhiteSpace(displayedName))
                {
                    continue;
                }

                string normalizedDisplayedName = Normalize(displayedName);
                LandClaim matchedClaim = null;

                // The forward scan skips claims already taken, because the fallback below can take
                // claims that lie past searchStart.
                for (int claimIndex = searchStart; claimIndex < playerClaims.Count; claimIndex++)
                {
                    var claim = playerClaims[claimIndex];
                    if (!availableClaims.Contains(claim, ReferenceEqualityComparer<LandClaim>.Instance))
                    {
                        continue;
                    }

                    if (Normalize(GetClaimDisplayName(claim)) == normalizedDisplayedName)
                    {
                        matchedClaim = claim;
                        searchStart = claimIndex + 1;
                        break;
                    }
                }

                if (matchedClaim == null)
                {
                    // If nothing with this name remains after searchStart, the earliest unused
                    // claim with the name anywhere in the list is taken; searchStart is left
                    // unchanged.
                    matchedClaim = availableClaims.FirstOrDefault(candidate => Normalize(GetClaimDisplayName(candidate)) == normalizedDisplayedName);
                }

                if (matchedClaim != null)
                {
                    lineClaimMap[i] = matchedClaim;
                    availableClaims.Remove(matchedClaim);
                }
            }

            return lineClaimMap;
        }

        /// <summary>
        /// Captures the text between the leading "N:" and the first "(", trimmed, so "2: My Farm
        /// (10x10)" yields "My Farm". A line without a number prefix or without a "(" after the
        /// name yields null and so never matches a claim.
        /// </summary>
        private static string? ExtractDisplayedClaimName(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return null;
            }

            var match = Regex.Match(line, @"^\s*\d+\s*:\s*(.+?)\s*\(");
            if (!match.Success)
            {
                return null;
            }

            string candidate = match.Groups[1].Value.Trim();
            return string.IsNullOrWhiteSpace(candidate) ? null : candidate;
        }

        /// <summary>
        /// Returns -1 when the line has no parsable leading number; TryGetParentDisplayedIdSuffix
        /// treats that value as "no ID".
        /// </summary>
        private static int ParseDisplayedIndexOrDefault(string line)
        {
            return TryParseDisplayedIndex(line, out int displayedIndex) ? displayedIndex : -1;
        }

        /// <summary>
        /// Reads only the digits before the first colon; index stays -1 on any failure.
        /// </summary>
        private static bool TryParseDisplayedIndex(string line, out int index)
        {
            index = -1;
            if (string.IsNullOrWhiteSpace(line))
            {
                return false;
            }

            var match = Regex.Match(line, @"^\s*(\d+)\s*:");
            if (!match.Success)
            {
                return false;
            }

            return int.TryParse(match.Groups[1].Value, out index);
        }

        /// <summary>
        /// Negative indexes are rejected, so a -1 placeholder is never shown as an ID.
        /// </summary>
        private static string TryGetParentDisplayedIdSuffix(LandClaim parent, Dictionary<LandClaim, int> lineIndexesByClaim)
        {
            if (lineIndexesByClaim.TryGetValue(parent, out int displayedIndex) && displayedIndex >= 0)
            {
                return $" [ID: {displayedIndex}]";
            }

            return string.Empty;
        }

        /// <summary>
        /// The match ignores case, so "(parent:" also counts as already augmented.
        /// </summary>
        private static bool ContainsParentSuffix(string line)
        {
            return line.IndexOf("(Parent:", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Trims, lower-cases with the invariant culture, and collapses whitespace runs to one
        /// space, so "My  Farm " and "my farm" compare equal.
        /// </summary>
        private static string Normalize(string value)
        {
            return Regex.Replace(value.Trim().ToLowerInvariant(), "\\s+", " ");
        }

        /// <summary>
        /// The name must match the one the command prints, or the line stays unmatched. The fixed
        /// list of member names is checked in order. After that, any string field or property whose
        /// name contains "name", "title" or "desc" is tried, and the last resort is "Claim {id}" or
        /// plain "Claim".
        /// </summary>
        private static string GetClaimDisplayName(LandClaim claim)
        {
            string[] preferredMembers = new[]
            {
                "Name",
                "Title",
                "Description",
                "DisplayName",
                "ClaimName",
                "LandName",
                "LastKnownOwnerName",
                "OwnerName"
            };

            foreach (var memberName in preferredMembers)
            {
                var value = GetMemberValue(claim, memberName) as string;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            foreach (var member in GetAllMembers(claim.GetType()))
            {
                if (!IsStringMember(member))
                {
                    continue;
                }

                var name = member.Name.ToLowerInvariant();
                if (!(name.Contains("name") || name.Contains("title") || name.Contains("desc")))
                {
                    continue;
                }

                var value = GetMemberValue(claim, member) as string;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            var claimId = ClaimReflectionHelper.TryGetClaimId(claim);
            return claimId.HasValue ? $"Claim {claimId.Value}" : "Claim";
        }

        /// <summary>
        /// Yields instance fields and properties, both public and non-public, from the given type
        /// up through its base types. When a name repeats, only the first member found, nearest the
        /// derived type, is returned.
        /// </summary>
        private static IEnumerable<MemberInfo> GetAllMembers(Type type)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var currentType = type;

            while (currentType != null)
            {
                var members = currentType.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                foreach (var member in members)
                {
                    if (member.MemberType is not MemberTypes.Field and not MemberTypes.Property)
                    {
                        continue;
                    }

                    if (seen.Add(member.Name))
                    {
                        yield return member;
                    }
                }

                currentType = currentType.BaseType;
            }
        }

        private static bool IsStringMember(MemberInfo member)
        {
            return member switch
            {
                FieldInfo field => field.FieldType == typeof(string),
                PropertyInfo property => property.PropertyType == typeof(string) && property.GetIndexParameters().Length == 0,
                _ => false
            };
        }

        /// <summary>
        /// At each level of the hierarchy a field wins over a property with the same name. An
        /// exception from a property getter gives null, while field reads are not guarded here.
        /// </summary>
        private static object GetMemberValue(object instance, string memberName)
        {
            if (instance == null)
            {
                return null;
            }

            var type = instance.GetType();
            while (type != null)
            {
                var field = type.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    return field.GetValue(instance);
                }

                var property = type.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    try
                    {
                        return property.GetValue(instance);
                    }
                    catch
                    {
                        return null;
                    }
                }

                type = type.BaseType;
            }

            return null;
        }

        /// <summary>
        /// Any exception from reading the member, including a non-matching instance, gives null.
        /// </summary>
        private static object GetMemberValue(object instance, MemberInfo member)
        {
            try
            {
                return member switch
                {
                    FieldInfo field => field.GetValue(instance),
                    PropertyInfo property when property.GetIndexParameters().Length == 0 => property.GetValue(instance),
                    _ => null
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A string result is returned as is. Otherwise, the preferred names are tried first, then
        /// any string member whose name mentions message, text, error or status. The first non-null
        /// value is used, even an empty one, and ToString() is the final fallback.
        /// </summary>
        private static string TryGetResultText(object resultObj)
        {
            if (resultObj == null)
            {
                return null;
            }

            if (resultObj is string text)
            {
                return text;
            }

            string[] preferredMembers = new[] { "Message", "message", "Text", "text", "ErrorMessage", "StatusMessage" };
            foreach (var memberName in preferredMembers)
            {
                if (GetMemberValue(resultObj, memberName) is string value)
                {
                    return value;
                }
            }

            foreach (var member in GetAllMembers(resultObj.GetType()))
            {
                if (!IsStringMember(member))
                {
                    continue;
                }

                var name = member.Name.ToLowerInvariant();
                if (!(name.Contains("message") || name.Contains("text") || name.Contains("error") || name.Contains("status")))
                {
                    continue;
                }

                if (GetMemberValue(resultObj, member) is string value)
                {
                    return value;
                }
            }

            return resultObj.ToString();
        }

        /// <summary>
        /// Uses the same member order as TryGetResultText but stops at the first writable string
        /// member, which is not necessarily the member the text was read from. Returns false when
        /// no such member accepts the value.
        /// </summary>
        private static bool TrySetResultText(object resultObj, string value)
        {
            if (resultObj == null)
            {
                return false;
            }

            string[] preferredMembers = new[] { "Message", "message", "Text", "text", "ErrorMessage", "StatusMessage" };
            foreach (var memberName in preferredMembers)
            {
                if (TrySetMemberValue(resultObj, memberName, value))
                {
                    return true;
                }
            }

            foreach (var member in GetAllMembers(resultObj.GetType()))
            {
                if (!IsStringMember(member))
                {
                    continue;
                }

                var name = member.Name.ToLowerInvariant();
                if (!(name.Contains("message") || name.Contains("text") || name.Contains("error") || name.Contains("status")))
                {
                    continue;
                }

                if (TrySetMemberValue(resultObj, member, value))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stops at the first level of the hierarchy that has a string field or writable string
        /// property with this name; a failed write there returns false without trying base types.
        /// </summary>
        private static bool TrySetMemberValue(object instance, string memberName, string value)
        {
            if (instance == null)
            {
                return false;
            }

            var type = instance.GetType();
            while (type != null)
            {
                var field = type.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(string))
                {
                    try
                    {
                        field.SetValue(instance, value);
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }

                var property = type.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.PropertyType == typeof(string) && property.CanWrite && property.GetIndexParameters().Length == 0)
                {
                    try
                    {
                        property.SetValue(instance, value);
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }

                type = type.BaseType;
            }

            return false;
        }

        /// <summary>
        /// The type checks repeat those in IsStringMember, and a property must also be writable;
        /// any exception during the write gives false.
        /// </summary>
        private static bool TrySetMemberValue(object instance, MemberInfo member, string value)
        {
            try
            {
                switch (member)
                {
                    case FieldInfo field when field.FieldType == typeof(string):
                        field.SetValue(instance, value);
                        return true;
                    case PropertyInfo property when property.PropertyType == typeof(string) && property.CanWrite && property.GetIndexParameters().Length == 0:
                        property.SetValue(instance, value);
                        return true;
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Compares by object identity and hashes with RuntimeHelpers.GetHashCode, so two distinct
        /// claims stay distinct keys even if LandClaim overrides Equals or GetHashCode.
        /// </summary>
        private sealed class ReferenceEqualityComparer<T> : IEqualityComparer<T>
            where T : class
        {
            public static readonly ReferenceEqualityComparer<T> Instance = new ReferenceEqualityComparer<T>();

            public bool Equals(T x, T y) => ReferenceEquals(x, y);

            public int GetHashCode(T obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }
}
