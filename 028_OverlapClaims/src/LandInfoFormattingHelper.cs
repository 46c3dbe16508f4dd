/*
 * Rewrites the text of a land-info command result into a tree of every claim that contains the
 * player's position. Each claim shows its name, its owner, and the rights it grants to everyone,
 * to players and to groups. ExpandLandInfo finds the containing claims and links each one to a
 * direct parent only when that parent is also at the position, then AppendClaimNode recurses from
 * the roots and draws box-drawing connectors. Rights and display names are read from claim members
 * by reflection, with members chosen by name. Rights that come only from ancestor claims are
 * marked with " in". The finished text is written into the result object through a string property
 * or field that is found by reflection.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace OverlapClaims
{
    internal static class LandInfoFormattingHelper
    {
        /// <summary>
        /// The result is replaced only when the player has a position, the entity's Api is a server
        /// API, the claim cache is non-empty, at least one claim contains the position, and the
        /// built tree is not blank. In every other case __result keeps its existing message.
        /// </summary>
        public static void ExpandLandInfo(
            object cmdLandInstance,
            MethodInfo landInfoMethod,
            IServerPlayer player,
            ref TextCommandResult __result)
        {
            // The null-conditional chain makes a missing player, entity or position all take this
            // early exit without touching the result.
            if (player?.Entity?.Pos == null)
            {
                return;
            }

            if (player.Entity.Api is not ICoreServerAPI sapi)
            {
                return;
            }

            List<LandClaim> allClaims = ClaimHierarchyResolverHelper.GetAllClaimsCached(sapi);
            if (allClaims == null || allClaims.Count == 0)
            {
                return;
            }

            // The containing claims come back in the order GetContainingClaimsOrdered gives. An
            // empty list means the player is standing outside every claim.
            List<LandClaim> currentClaims = GetClaimsAtPosition(player.Entity.Pos.XYZ.Clone(), allClaims);
            if (currentClaims.Count == 0)
            {
                return;
            }

            ModConfig? config = OverlapClaimsModSystem.Config;
            // This set uses the same comparer as the tree map, so the root filter below and
            // BuildClaimTree agree on which claims count as visible.
            HashSet<LandClaim> visibleClaims = new(currentClaims, ClaimReflectionHelper.LandClaimReferenceComparer.Instance);
            // A parent that is resolved from allClaims but lies away from the position is dropped,
            // so its child becomes a root here instead of hanging under a claim that isn't shown.
            Dictionary<LandClaim, List<LandClaim>> childrenByParent = BuildClaimTree(currentClaims, allClaims, config);

            // A root is a claim with no direct parent, or whose parent isn't among the containing
            // claims. Roots are ordered by volume, largest first, then by name ignoring case. For
            // example, a 1000-block claim prints before a 200-block one, and two equal volumes put
            // "alpha" before "Beta".
            List<LandClaim> topLevelClaims = currentClaims
                .Where(c =>
                {
                    LandClaim? parent = ClaimHierarchyResolverHelper.GetDirectParent(c, allClaims, config);
                    return parent == null || !visibleClaims.Contains(parent);
                })
                .OrderByDescending(c => ClaimReflectionHelper.TryGetClaimVolume(c))
                .ThenBy(c => GetClaimName(c), StringComparer.OrdinalIgnoreCase)
                .ToList();

            // A single visited set is shared by every root and every recursion level. A claim
            // reached a second time prints once, and a loop in parent links cannot recurse
            // forever.
            HashSet<LandClaim> visited = new(ClaimReflectionHelper.LandClaimReferenceComparer.Instance);
            StringBuilder treeBuilder = new();

            for (int i = 0; i < topLevelClaims.Count; i++)
            {
                LandClaim claim = topLevelClaims[i];
                // An empty prefix with isRootLevel true makes both prefixes empty whatever the
                // last flag says, so roots print flush left with no connector glyph.
                AppendClaimNode(
                    treeBuilder,
                    claim,
                    childrenByParent,
                    sapi,
                    visited,
                    string.Empty,
                    i == topLevelClaims.Count - 1,
                    true);
            }

            // TrimEnd removes the newline left by the final AppendLine. Whitespace-only output
            // leaves the result message as it was.
            string treeText = treeBuilder.ToString().TrimEnd();
            if (!string.IsNullOrWhiteSpace(treeText))
            {
                SetResultText(ref __result, treeText);
            }
        }

        /// <summary>
        /// Writes one header line for the claim, then its permission detail lines, then its
        /// children. Details and children form one sibling run under the claim, and each child
        /// recurses with detailPrefix as its parent prefix.
        /// </summary>
        private static void AppendClaimNode(
            StringBuilder sb,
            LandClaim claim,
            Dictionary<LandClaim, List<LandClaim>> childrenByParent,
            ICoreServerAPI sapi,
            HashSet<LandClaim> visited,
            string parentPrefix,
            bool isLastClaim,
            bool isRootLevel)
        {
            // HashSet.Add returns false for a claim that is already printed, and skipping it here
            // also skips that claim's whole subtree.
            if (!visited.Add(claim))
            {
                return;
            }

            // branchPrefix is the connector in front of this claim's header. detailPrefix is the
            // column carried down to everything under this claim: a vertical bar while later
            // siblings follow, or blank space after the last sibling, so lines stay aligned at any
            // depth.
            string branchPrefix = isRootLevel ? string.Empty : parentPrefix + (isLastClaim ? "└─ " : "├─ ");
            string detailPrefix = isRootLevel ? string.Empty : parentPrefix + (isLastClaim ? "   " : "│  ");

            string claimName = GetClaimName(claim);
            string ownerName = ResolveClaimOwnerDisplayName(sapi, claim);

            // A header reads like "Farm (X)": the claim name, then the owner name with any leading
            // "Player " removed by FormatOwnerColumn.
            sb.Append(branchPrefix)
                .Append(claimName)
                .Append(" (")
                .Append(FormatOwnerColumn(ownerName))
                .AppendLine(")");

            List<string> detailLines = new();

            // Each column formatter returns "-" when it has nothing to show. Only columns that are
            // not "-" become detail lines, so a claim that grants nothing shows only its header.
            string everyoneText = FormatEveryonePermissionColumn(CollectEveryonePermissions(claim, sapi));
            string playersText = FormatPermissionColumn(CollectPermissions(claim, sapi, false));
            string groupsText = FormatPermissionColumn(CollectPermissions(claim, sapi, true));

            if (everyoneText != "-")
            {
                detailLines.Add("everyone: " + everyoneText);
            }

            if (playersText != "-")
            {
                detailLines.Add("players: " + playersText);
            }

            if (groupsText != "-")
            {
                detailLines.Add("groups: " + groupsText);
            }

            // Children are sorted the same way as roots: larger volume first, then name ignoring
            // case. A claim with no entry in the map gets an empty list.
            List<LandClaim> children = childrenByParent.TryGetValue(claim, out List<LandClaim>? childList)
                ? childList
                    .OrderByDescending(c => ClaimReflectionHelper.TryGetClaimVolume(c))
                    .ThenBy(c => GetClaimName(c), StringComparer.OrdinalIgnoreCase)
                    .ToList()
                : new List<LandClaim>();

            // Detail lines and child claims share one running index, so only the very last item
            // under this claim gets "└─ ". With two detail lines and two children the total is 4.
            // Indexes 0, 1 and 2 draw "├─ " and index 3 draws "└─ ".
            int totalDetailLines = detailLines.Count + children.Count;
            int detailIndex = 0;

            foreach (string detailLine in detailLines)
            {
                string detailLinePrefix = detailIndex == totalDetailLines - 1 ? "└─ " : "├─ ";
                sb.Append(detailPrefix)
                    .Append(detailLinePrefix)
                    .AppendLine(detailLine);

                detailIndex++;
            }

            for (int i = 0; i < children.Count; i++)
            {
                LandClaim child = children[i];
                // The child's last flag comes from the shared index, so a child placed after
                // detail lines still closes the run correctly, and its own lines are indented
                // under detailPrefix.
                AppendClaimNode(
                    sb,
                    child,
                    childrenByParent,
                    sapi,
                    visited,
                    detailPrefix,
                    detailIndex == totalDetailLines - 1,
                    false);

                detailIndex++;
            }
        }

        /// <summary>
        /// Builds a parent-to-children map that covers only visible claims. A claim is listed under
        /// its direct parent only when that parent is also visible. Claims with a null or
        /// non-visible parent get no entry, which is the same test ExpandLandInfo uses to choose
        /// roots. Child lists keep the input order, and AppendClaimNode sorts them later.
        /// </summary>
        private static Dictionary<LandClaim, List<LandClaim>> BuildClaimTree(
            List<LandClaim> visibleClaims,
            List<LandClaim> allClaims,
            ModConfig? config)
        {
            // Both the map and the membership set use the comparer from ClaimReflectionHelper, so
            // lookups here match the visited set used while drawing.
            Dictionary<LandClaim, List<LandClaim>> childrenByParent = new(ClaimReflectionHelper.LandClaimReferenceComparer.Instance);
            HashSet<LandClaim> visibleSet = new(visibleClaims, ClaimReflectionHelper.LandClaimReferenceComparer.Instance);

            foreach (LandClaim claim in visibleClaims)
            {
                LandClaim? parent = ClaimHierarchyResolverHelper.GetDirectParent(claim, allClaims, config);
                if (parent == null || !visibleSet.Contains(parent))
                {
                    continue;
                }

                if (!childrenByParent.TryGetValue(parent, out List<LandClaim>? children))
                {
                    children = new List<LandClaim>();
                    childrenByParent[parent] = children;
                }

                children.Add(claim);
            }

            return childrenByParent;
        }

        /// <summary>
        /// Splits public rights into the ones set on this claim and the ones set only on its
        /// ancestors. It returns at most two strings: the direct list, and the inherited list
        /// followed by " in". For example, if the claim allows use and an ancestor allows use and
        /// build, the result is ["use", "build in"].
        /// </summary>
        private static List<string> CollectEveryonePermissions(LandClaim claim, ICoreServerAPI sapi)
        {
            HashSet<string> realRights = new(StringComparer.OrdinalIgnoreCase);
            HashSet<string> inheritedRights = new(StringComparer.OrdinalIgnoreCase);

            MergeEveryonePermissionsFromClaim(realRights, claim);

            // Ancestors are taken from the same cached claim list. When the cache is null, only
            // the claim's own rights are counted.
            List<LandClaim>? allClaims = ClaimHierarchyResolverHelper.GetAllClaimsCached(sapi);
            if (allClaims != null)
            {
                foreach (LandClaim ancestor in ClaimHierarchyResolverHelper.GetAncestors(
                             claim,
                             allClaims,
                             OverlapClaimsModSystem.Config))
                {
                    MergeEveryonePermissionsFromClaim(inheritedRights, ancestor);
                }
            }

            // Both sets ignore case, so an inherited right already present directly is removed
            // even when its casing differs.
            inheritedRights.ExceptWith(realRights);

            List<string> lines = new();

            string realText = NormalizeMergedRights(realRights);
            if (!string.IsNullOrWhiteSpace(realText))
            {
                lines.Add(realText);
            }

            string inheritedText = NormalizeMergedRights(inheritedRights);
            if (!string.IsNullOrWhiteSpace(inheritedText))
            {
                lines.Add(inheritedText + " in");
            }

            return lines;
        }

        /// <summary>
        /// Scans every instance and static member of the claim's runtime type. A member counts when
        /// its lower-cased name passes IsEveryoneAllowMember and its value is truthy. It then adds
        /// the rights DescribeRights infers from that value and the member's name.
        /// </summary>
        private static void MergeEveryonePermissionsFromClaim(HashSet<string> target, LandClaim claim)
        {
            foreach (MemberInfo member in GetAllMembers(claim.GetType()))
            {
                string name = member.Name.ToLowerInvariant();
                // IsEveryoneAllowMember gets the lower-cased name, because its substring checks
                // are all lower case.
                if (!IsEveryoneAllowMember(name))
                {
                    continue;
                }

                object? value = GetMemberValue(claim, member);
                // Null, false, zero and values that can't be converted grant nothing on this path,
                // so DescribeRights never reaches its null branch from here.
                if (!IsTruthy(value))
                {
                    continue;
                }

                foreach (string right in DescribeRights(value, member.Name))
                {
                    target.Add(right);
                }
            }
        }

        /// <summary>
        /// Works like the everyone column, but keeps rights per subject key: a player uid, or a
        /// group code when isGroup is set. The direct and inherited maps are separate.
        /// subjectDisplayNames is shared across the claim and all its ancestors, and the first name
        /// found for a key wins. The list comes back sorted by key, ignoring case.
        /// </summary>
        private static List<PermissionSubject> CollectPermissions(LandClaim claim, ICoreServerAPI sapi, bool isGroup)
        {
            Dictionary<string, HashSet<string>> realRightsBySubject = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, HashSet<string>> inheritedRightsBySubject = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> subjectDisplayNames = new(StringComparer.OrdinalIgnoreCase);

            // This claim's owner uid is also passed when ancestors are merged. The child claim's
            // owner is therefore left out of the players column even where an ancestor lists that
            // player.
            string claimOwnerUid = ClaimReflectionHelper.TryGetOwnerUid(claim) ?? string.Empty;

            // Entries on the claim itself go into the direct map.
            MergePermissionsFromClaim(realRightsBySubject, subjectDisplayNames, claim, sapi, isGroup, claimOwnerUid);

            List<LandClaim>? allClaims = ClaimHierarchyResolverHelper.GetAllClaimsCached(sapi);
            if (allClaims != null)
            {
                foreach (LandClaim ancestor in ClaimHierarchyResolverHelper.GetAncestors(
                             claim,
                             allClaims,
                             OverlapClaimsModSystem.Config))
                {
                    // Entries on every ancestor go into the inherited map, where rights from
                    // several ancestors merge into one set per subject.
                    MergePermissionsFromClaim(inheritedRightsBySubject, subjectDisplayNames, ancestor, sapi, isGroup, claimOwnerUid);
                }
            }

            // For each subject with direct rights, inherited rights it already holds are removed.
            // A subject left with no inherited rights is dropped from that map. For example,
            // direct {build} with inherited {build, use} leaves inherited {use}.
            foreach (KeyValuePair<string, HashSet<string>> direct in realRightsBySubject)
            {
                if (inheritedRightsBySubject.TryGetValue(direct.Key, out HashSet<string>? inherited))
                {
                    inherited.ExceptWith(direct.Value);
                    if (inherited.Count == 0)
                    {
                        inheritedRightsBySubject.Remove(direct.Key);
                    }
                }
            }

            List<PermissionSubject> subjects = new();
            // The union of keys lists subjects that have only inherited rights too. Sorting is by
            // the raw key, not by the display name shown.
            HashSet<string> allKeys = new(realRightsBySubject.Keys, StringComparer.OrdinalIgnoreCase);
            allKeys.UnionWith(inheritedRightsBySubject.Keys);

            foreach (string key in allKeys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
            {
                string displayName = ResolvePermissionSubjectDisplayName(sapi, key, isGroup, subjectDisplayNames);

                List<string> fragments = new();

                if (realRightsBySubject.TryGetValue(key, out HashSet<string>? realRights))
                {
                    string realText = NormalizeMergedRights(realRights);
                    if (!string.IsNullOrWhiteSpace(realText))
                    {
                        fragments.Add(realText);
                    }
                }

                if (inheritedRightsBySubject.TryGetValue(key, out HashSet<string>? inheritedRights))
                {
                    string inheritedText = NormalizeMergedRights(inheritedRights);
                    if (!string.IsNullOrWhiteSpace(inheritedText))
                    {
                        fragments.Add(inheritedText + " in");
                    }
                }

                // A subject whose sets normalize to empty gives no fragments and is left out. This
                // happens when an entry's value granted nothing, such as false or zero.
                if (fragments.Count == 0)
                {
                    continue;
                }

                // For example, direct "build" and inherited "use" give the rights text "build, use
                // in".
                string rights = string.Join(", ", fragments);
                subjects.Add(new PermissionSubject(displayName, rights));
            }

            return subjects;
        }

        /// <summary>
        /// Reads every dictionary-valued member of the claim as a subject-to-rights map, choosing
        /// members by name. For players, a member is taken unless its name mentions a group. For
        /// groups, the name must contain "group".
        /// </summary>
        private static void MergePermissionsFromClaim(
            Dictionary<string, HashSet<string>> target,
            Dictionary<string, string> displayNames,
            LandClaim claim,
            ICoreServerAPI sapi,
            bool isGroup,
            string ownerUid)
        {
            foreach (MemberInfo member in GetAllMembers(claim.GetType()))
            {
                // Only members whose current value implements the non-generic IDictionary are
                // read. Generic Dictionary implements it, so typed maps qualify. Null values and
                // other collections are skipped.
                if (GetMemberValue(claim, member) is not IDictionary dictionary)
                {
                    continue;
                }

                string name = member.Name.ToLowerInvariant();

                bool nameSaysGroup = name.Contains("group");

                // These name filters run before the group split. Maps that look like name or
                // description lookups are never read as rights, in either column.
                if (name.Contains("lastknown") ||
                    name.Contains("playername") ||
                    name.EndsWith("name") ||
                    name.Contains("description"))
                {
                    continue;
                }

                if (isGroup)
                {
                    if (!nameSaysGroup)
                    {
                        continue;
                    }
                }
                else
                {
                    if (nameSaysGroup)
                    {
                        continue;
                    }
                }

                foreach (DictionaryEntry entry in dictionary)
                {
                    // Keys are reduced to a uid or group code. A key that reduces to blank is
                    // skipped along with its value.
                    string subjectKey = ResolvePermissionSubjectKey(sapi, entry.Key, isGroup);
                    if (string.IsNullOrWhiteSpace(subjectKey))
                    {
                        continue;
                    }

                    // Only the players column drops the claim owner, and the comparison ignores
                    // case. Group keys equal to the owner uid still show.
                    if (!isGroup &&
                        !string.IsNullOrWhiteSpace(ownerUid) &&
                        string.Equals(subjectKey, ownerUid, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The name is looked up before the rights are merged, and only while the
                    // subject has no stored name. Later entries and ancestors never replace it.
                    RememberPermissionSubjectDisplayName(displayNames, sapi, subjectKey, entry.Key, entry.Value, isGroup);

                    // The rights set is created before DescribeRights runs, so a subject whose
                    // value grants nothing still gets an empty set. CollectPermissions later
                    // leaves such subjects out.
                    if (!target.TryGetValue(subjectKey, out HashSet<string>? rights))
                    {
                        rights = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        target[subjectKey] = rights;
                    }

                    // The rights come from the entry's value, and the member name is the fallback
                    // hint when the value carries no right of its own.
                    foreach (string right in DescribeRights(entry.Value, member.Name))
                    {
                        rights.Add(right);
                    }
                }
            }
        }

        /// <summary>
        /// Turns one permission value into right words such as build, use, traverse, attack or all.
        /// Null, true, a non-zero number, text that fails numeric conversion, and any other object
        /// all grant the member-name hint, or "all" when there is no hint. False and zero grant
        /// nothing. Enums are mapped flag by flag through keyword matching.
        /// </summary>
        private static IEnumerable<string> DescribeRights(object? value, string memberName)
        {
            HashSet<string> rights = new(StringComparer.OrdinalIgnoreCase);
            // hinted is empty when the member name contains no known keyword, and that is the case
            // where "all" is used instead.
            string hinted = NormalizePermissionMemberHint(memberName);

            if (value == null)
            {
                if (!string.IsNullOrWhiteSpace(hinted))
                {
                    rights.Add(hinted);
                }
                else
                {
                    rights.Add("all");
                }
                return rights;
            }

            if (value is bool b)
            {
                if (b)
                {
                    if (!string.IsNullOrWhiteSpace(hinted))
                    {
                        rights.Add(hinted);
                    }
                    else
                    {
                        rights.Add("all");
                    }
                }

                return rights;
            }

            // Enum text is split on commas and bars. For example, a value formatted "Build, Use"
            // gives "Build" and "Use", which map to build and use. If no part matches a keyword,
            // for example text that is only a number, the hint or "all" is used instead.
            if (value.GetType().IsEnum)
            {
                string text = value.ToString() ?? string.Empty;
                string[] parts = text.Split(new[] { ',', '|' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string part in parts)
                {
                    string trimmed = part.Trim();

                    // The keyword tests run in order and each part stops at its first match. A
                    // part containing both Use and Build maps only to build.
                    if (trimmed.IndexOf("Build", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        trimmed.IndexOf("Break", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        rights.Add("build");
                        continue;
                    }

                    if (trimmed.IndexOf("Use", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        trimmed.IndexOf("Interact", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        rights.Add("use");
                        continue;
                    }

                    if (trimmed.IndexOf("Traverse", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        rights.Add("traverse");
                        continue;
                    }

                    if (trimmed.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        trimmed.IndexOf("Pvp", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        rights.Add("attack");
                        continue;
                    }
                }

                if (rights.Count == 0)
                {
                    if (!string.IsNullOrWhiteSpace(hinted))
                    {
                        rights.Add(hinted);
                    }
                    else
                    {
                        rights.Add("all");
                    }
                }

                return rights;
            }

            // Numbers, chars and strings go through Convert.ToInt64. Non-zero grants the right and
            // zero grants nothing, so the string "0" grants nothing. Text that can't be parsed, or
            // a number out of range, throws and the catch grants the right.
            if (value is IConvertible conv)
            {
                try
                {
                    long numeric = Convert.ToInt64(value);
                    if (numeric != 0)
                    {
                        if (!string.IsNullOrWhiteSpace(hinted))
                        {
                            rights.Add(hinted);
                        }
                        else
                        {
                            rights.Add("all");
                        }
                    }
                }
                catch
                {
                    if (!string.IsNullOrWhiteSpace(hinted))
                    {
                        rights.Add(hinted);
                    }
                    else
                    {
                        rights.Add("all");
                    }
                }

                return rights;
            }

            // Any other object, such as a nested record or a list, counts as granting the hint or
            // "all".
            if (!string.IsNullOrWhiteSpace(hinted))
            {
                rights.Add(hinted);
            }
            else
            {
                rights.Add("all");
            }

            return rights;
        }

        /// <summary>
        /// Maps a member name to one right word. The first match wins, in the order use, build,
        /// traverse, attack, all. Because "allow" contains "all", a name with "allow" and no
        /// earlier keyword maps to "all", while a name like "AllowUse" maps to "use". A name with
        /// no keyword gives an empty string.
        /// </summary>
        private static string NormalizePermissionMemberHint(string memberName)
        {
            if (string.IsNullOrWhiteSpace(memberName))
            {
                return string.Empty;
            }

            string lower = memberName.ToLowerInvariant();

            if (lower.Contains("use") || lower.Contains("interact"))
            {
                return "use";
            }

            if (lower.Contains("build") || lower.Contains("break") || lower.Contains("place"))
            {
                return "build";
            }

            if (lower.Contains("traverse"))
            {
                return "traverse";
            }

            if (lower.Contains("attack") || lower.Contains("pvp"))
            {
                return "attack";
            }

            if (lower.Contains("all") || lower.Contains("access") || lower.Contains("grant") || lower.Contains("permit") || lower.Contains("allow"))
            {
                return "all";
            }

            return string.Empty;
        }

        /// <summary>
        /// Turns a merged set into display text. "all" stands for everything, so it hides any other
        /// rights. Otherwise the four known rights come first in a fixed order, then any other
        /// words in alphabetical order. For example, {attack, custom, build} gives "build, attack,
        /// custom", and an empty set gives an empty string.
        /// </summary>
        private static string NormalizeMergedRights(HashSet<string> rights)
        {
            if (rights.Count == 0)
            {
                return string.Empty;
            }

            if (rights.Contains("all"))
            {
                return "all";
            }

            List<string> ordered = new();
            string[] preferred = { "build", "use", "traverse", "attack" };

            foreach (string p in preferred)
            {
                if (rights.Contains(p))
                {
                    ordered.Add(p);
                }
            }

            // Known rights were already added above, so the check skips them. Other words come out
            // sorted, ignoring case.
            foreach (string right in rights.OrderBy(r => r, StringComparer.OrdinalIgnoreCase))
            {
                if (!ordered.Contains(right, StringComparer.OrdinalIgnoreCase))
                {
                    ordered.Add(right);
                }
            }

            return string.Join(", ", ordered);
        }

        /// <summary>
        /// "-" is the marker for an empty column, and AppendClaimNode compares against it exactly
        /// to hide the line.
        /// </summary>
        private static string FormatPermissionColumn(List<PermissionSubject> subjects)
        {
            // Subjects are joined in the key order CollectPermissions returned, for example "A
            // (build), B (use in)".
            return subjects.Count == 0
                ? "-"
                : string.Join(", ", subjects.Select(FormatPermissionSubject));
        }

        /// <summary>
        /// The list holds at most the direct text and the " in" inherited text, so this gives
        /// strings like "use, build in".
        /// </summary>
        private static string FormatEveryonePermissionColumn(List<string> rights)
        {
            return rights.Count == 0
                ? "-"
                : string.Join(", ", rights);
        }

        /// <summary>
        /// Expects a name that is already lower case. It needs "allow" plus one of everyone,
        /// allplayers or public, so a name with only "public" doesn't qualify.
        /// </summary>
        private static bool IsEveryoneAllowMember(string memberName)
        {
            return memberName.Contains("allow") &&
                   (memberName.Contains("everyone") || memberName.Contains("allplayers") || memberName.Contains("public"));
        }

        /// <summary>
        /// Stricter than DescribeRights. Enums are tested through ToUInt64 and other convertible
        /// values through ToInt64. Strings count only when they parse to a non-zero number, and a
        /// failed conversion or any other object counts as false.
        /// </summary>
        private static bool IsTruthy(object? value)
        {
            if (value == null)
            {
                return false;
            }

            if (value is bool b)
            {
                return b;
            }

            if (value.GetType().IsEnum)
            {
                try
                {
                    return Convert.ToUInt64(value) != 0UL;
                }
                catch
                {
                    return false;
                }
            }

            if (value is IConvertible)
            {
                try
                {
                    return Convert.ToInt64(value) != 0L;
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Removes a leading "Player " in any casing and trims what is left. For example, "player
        /// X" becomes "X", and names without the prefix are returned as they are.
        /// </summary>
        private static string FormatOwnerColumn(string owner)
        {
            const string prefix = "Player ";
            if (owner.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return owner.Substring(prefix.Length).Trim();
            }

            return owner;
        }

        /// <summary>
        /// Gives "Name (rights)". The rights text is trimmed because it was built from joined
        /// fragments.
        /// </summary>
        private static string FormatPermissionSubject(PermissionSubject subject)
        {
            return subject.Name + " (" + subject.Rights.Trim() + ")";
        }

        /// <summary>
        /// A name found in the claim entries wins when it is not blank. Without one, groups show
        /// their code and players go through the full online, offline and claim-owner lookup.
        /// </summary>
        private static string ResolvePermissionSubjectDisplayName(
            ICoreServerAPI sapi,
            string key,
            bool isGroup,
            Dictionary<string, string> displayNames)
        {
            if (displayNames.TryGetValue(key, out string? cached) && !string.IsNullOrWhiteSpace(cached))
            {
                return cached;
            }

            return isGroup
                ? ResolveGroupDisplayName(sapi, key)
                : ResolvePlayerDisplayName(sapi, key);
        }

        /// <summary>
        /// A failed lookup stores nothing, so a later entry or ancestor for the same subject can
        /// still supply a name.
        /// </summary>
        private static void RememberPermissionSubjectDisplayName(
            Dictionary<string, string> displayNames,
            ICoreServerAPI sapi,
            string subjectKey,
            object? rawKey,
            object? rawValue,
            bool isGroup)
        {
            // The first stored name is final. This check also skips the deep reflective search for
            // subjects already named.
            if (displayNames.ContainsKey(subjectKey))
            {
                return;
            }

            string? discovered = isGroup
                ? TryResolveGroupDisplayNameFromPermissionEntry(rawKey, rawValue)
                : TryResolvePlayerDisplayNameFromPermissionEntry(sapi, subjectKey, rawKey, rawValue);

            if (!string.IsNullOrWhiteSpace(discovered))
            {
                displayNames[subjectKey] = discovered.Trim();
            }
        }

        /// <summary>
        /// First searches the entry's key, value and the objects nested in them, up to depth 3, for
        /// name-like members. Then it tries owner names on claims owned by the same uid. It returns
        /// null when both fail.
        /// </summary>
        private static string? TryResolvePlayerDisplayNameFromPermissionEntry(
            ICoreServerAPI sapi,
            string subjectKey,
            object? rawKey,
            object? rawValue)
        {
            foreach (object candidate in EnumeratePermissionEntryCandidates(rawKey, rawValue))
            {
                string? embedded = TryExtractPlayerNameDeep(candidate, maxDepth: 3);
                if (!string.IsNullOrWhiteSpace(embedded))
                {
                    return embedded;
                }
            }

            string? inferred = TryResolvePlayerNameFromKnownClaims(sapi, subjectKey);
            if (!string.IsNullOrWhiteSpace(inferred))
            {
                return inferred;
            }

            return null;
        }

        /// <summary>
        /// Reads the first non-blank GroupName, Name, DisplayName or RoleName string from the key,
        /// the value, or the objects nested in them. It returns null when none is found.
        /// </summary>
        private static string? TryResolveGroupDisplayNameFromPermissionEntry(object? rawKey, object? rawValue)
        {
            foreach (object candidate in EnumeratePermissionEntryCandidates(rawKey, rawValue))
            {
                string? named = ExtractStringMember(candidate, "GroupName", "Name", "DisplayName", "RoleName");
                if (!string.IsNullOrWhiteSpace(named))
                {
                    return named;
                }
            }

            return null;
        }

        /// <summary>
        /// Yields the raw key and value first, then everything the nested walk finds below each of
        /// them, down to depth 2. Callers stop at the first candidate that produces a name.
        /// </summary>
        private static IEnumerable<object> EnumeratePermissionEntryCandidates(object? rawKey, object? rawValue)
        {
            if (rawKey != null)
            {
                yield return rawKey;
            }

            if (rawValue != null)
            {
                yield return rawValue;
            }

            foreach (object nested in EnumerateNestedObjects(rawKey, maxDepth: 2))
            {
                yield return nested;
            }

            foreach (object nested in EnumerateNestedObjects(rawValue, maxDepth: 2))
            {
                yield return nested;
            }
        }

        /// <summary>
        /// Walks breadth-first from root at depth 0 and yields each object. Strings and primitive
        /// values are never yielded. Objects are tracked by reference so cycles stop. Dictionaries
        /// expand into their keys and values. Other enumerables expand into their items and also
        /// their fields and properties, and plain objects expand into their fields and properties.
        /// With maxDepth 2, objects at depth 2 are yielded but not expanded.
        /// </summary>
        private static IEnumerable<object> EnumerateNestedObjects(object? root, int maxDepth)
        {
            if (root == null || maxDepth < 0)
            {
                yield break;
            }

            HashSet<object> visited = new(ReferenceEqualityComparer.Instance);
            Queue<(object value, int depth)> queue = new();

            // A string or primitive root leaves the queue empty, so nothing is yielded for it.
            if (root is not string && !root.GetType().IsPrimitive)
            {
                queue.Enqueue((root, 0));
            }

            while (queue.Count > 0)
            {
                (object current, int depth) = queue.Dequeue();
                // Reference identity keeps the same instance from being yielded twice, even when
                // it is reachable by several paths.
                if (!visited.Add(current))
                {
                    continue;
                }

                // The object is yielded before it is expanded, and the iterator is lazy. A caller
                // that stops at the first hit avoids reflecting over deeper objects.
                yield return current;

                if (depth >= maxDepth)
                {
                    continue;
                }

                if (current is IDictionary dictionary)
                {
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        if (entry.Key != null && entry.Key is not string && !entry.Key.GetType().IsPrimitive)
                        {
                            queue.Enqueue((entry.Key, depth + 1));
                        }

                        if (entry.Value != null && entry.Value is not string && !entry.Value.GetType().IsPrimitive)
                        {
                            queue.Enqueue((entry.Value, depth + 1));
                        }
                    }
                    // For dictionaries, only keys and values are walked. The dictionary object's
                    // own fields are not scanned.
                    continue;
                }

                if (current is IEnumerable enumerable && current is not string)
                {
                    foreach (object? item in enumerable)
                    {
                        if (item != null && item is not string && !item.GetType().IsPrimitive)
                        {
                            queue.Enqueue((item, depth + 1));
                        }
                    }
                }

                // GetAllMembers includes static and non-public members. Methods, events and other
                // non-data members are filtered out, and getters that throw give null and are
                // skipped.
                foreach (MemberInfo member in GetAllMembers(current.GetType()))
                {
                    if (member is not FieldInfo && member is not PropertyInfo)
                    {
                        continue;
                    }

                    object? value = GetMemberValue(current, member);
                    if (value != null && value is not string && !value.GetType().IsPrimitive)
                    {
                        queue.Enqueue((value, depth + 1));
                    }
                }
            }
        }

        /// <summary>
        /// Reduces a raw dictionary key to a subject key. For groups it reads the first non-blank
        /// code-like string member. For players it uses an IPlayer's uid, or else the first
        /// uid-like member. If neither works, it falls back to the key itself as trimmed text, or
        /// to its ToString. A null key gives an empty string, which callers skip.
        /// </summary>
        private static string ResolvePermissionSubjectKey(ICoreServerAPI sapi, object? rawKey, bool isGroup)
        {
            if (rawKey == null)
            {
                return string.Empty;
            }

            if (isGroup)
            {
                string? groupCode = ExtractStringMember(
                    rawKey,
                    "GroupCode",
                    "GroupUid",
                    "GroupUID",
                    "GroupId",
                    "RoleCode",
                    "Value");

                if (!string.IsNullOrWhiteSpace(groupCode))
                {
                    return groupCode.Trim();
                }
            }
            else
            {
                if (rawKey is IPlayer player && !string.IsNullOrWhiteSpace(player.PlayerUID))
                {
                    return player.PlayerUID.Trim();
                }

                string? playerUid = ExtractStringMember(
                    rawKey,
                    "PlayerUID",
                    "PlayerUid",
                    "Uid",
                    "UID",
                    "OwnerUID",
                    "OwnerUid",
                    "PlayerId",
                    "TargetPlayerUid",
                    "Value");

                if (!string.IsNullOrWhiteSpace(playerUid))
                {
                    return playerUid.Trim();
                }
            }

            // A string key with spaces around it comes back trimmed. Keys of any other type use
            // their ToString output.
            return rawKey is string s ? s.Trim() : (rawKey.ToString() ?? string.Empty).Trim();
        }

        /// <summary>
        /// Returns the first non-blank string member in the order given. Members holding non-string
        /// values, such as numeric ids, are passed over. The result is an empty string, not null,
        /// when nothing matches.
        /// </summary>
        private static string ExtractStringMember(object obj, params string[] memberNames)
        {
            foreach (string memberName in memberNames)
            {
                if (GetMemberValue(obj, memberName) is string s && !string.IsNullOrWhiteSpace(s))
                {
                    return s;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Name members stored on the claim come first. After that the owner uid is looked up as a
        /// player, and a missing uid gives the localized unknown text.
        /// </summary>
        private static string ResolveClaimOwnerDisplayName(ICoreServerAPI sapi, LandClaim claim)
        {
            string? embeddedOwnerName = TryGetClaimOwnerName(claim);
            if (!string.IsNullOrWhiteSpace(embeddedOwnerName))
            {
                return embeddedOwnerName;
            }

            return ResolvePlayerDisplayName(sapi, ClaimReflectionHelper.TryGetOwnerUid(claim));
        }

        /// <summary>
        /// Tries the listed name members in order through ReflectionCacheHelper. Each lookup is
        /// wrapped so a member that throws only moves on to the next name. It returns the trimmed
        /// first non-blank string, or null.
        /// </summary>
        private static string? TryGetClaimOwnerName(LandClaim claim)
        {
            string[] memberNames =
            {
                "OwnerName",
                "LastKnownOwnerName",
                "PlayerName",
                "LastKnownPlayername",
                "LastKnownPlayerName",
                "OwnedByPlayerName",
                "ClaimantName"
            };

            foreach (string memberName in memberNames)
            {
                try
                {
                    if (ReflectionCacheHelper.GetMemberValue(
                            claim,
                            memberName,
                            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) is string s &&
                        !string.IsNullOrWhiteSpace(s))
                    {
                        return s.Trim();
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Always returns non-empty text. A blank uid gives the localized unknown text. Otherwise
        /// it tries online players, then offline player data, then owner names on the uid's other
        /// claims, and finally shows the trimmed uid itself.
        /// </summary>
        private static string ResolvePlayerDisplayName(ICoreServerAPI sapi, string? uid)
        {
            if (string.IsNullOrWhiteSpace(uid))
            {
                return ModText.Get("overlapclaims.common.unknown");
            }

            uid = uid.Trim();

            string? onlineName = TryResolveOnlinePlayerName(sapi, uid);
            if (!string.IsNullOrWhiteSpace(onlineName))
            {
                return onlineName;
            }

            string? offlineName = TryResolveOfflinePlayerName(sapi, uid);
            if (!string.IsNullOrWhiteSpace(offlineName))
            {
                return offlineName;
            }

            string? inferredClaimName = TryResolvePlayerNameFromKnownClaims(sapi, uid);
            if (!string.IsNullOrWhiteSpace(inferredClaimName))
            {
                return inferredClaimName;
            }

            return uid;
        }

        /// <summary>
        /// Returns the first name found on any cached claim owned by this uid, in cache order,
        /// comparing uids while ignoring case. Any exception during the scan gives null.
        /// </summary>
        private static string? TryResolvePlayerNameFromKnownClaims(ICoreServerAPI sapi, string uid)
        {
            try
            {
                List<LandClaim>? allClaims = ClaimHierarchyResolverHelper.GetAllClaimsCached(sapi);
                if (allClaims == null)
                {
                    return null;
                }

                foreach (LandClaim claim in allClaims)
                {
                    string? ownerUid = ClaimReflectionHelper.TryGetOwnerUid(claim);
                    if (string.IsNullOrWhiteSpace(ownerUid))
                    {
                        continue;
                    }

                    if (!string.Equals(ownerUid, uid, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string? ownerName = TryGetClaimOwnerName(claim);
                    if (!string.IsNullOrWhiteSpace(ownerName))
                    {
                        return ownerName;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Searches the nested walk for the first object with a player-name member, then tries the
        /// object itself one more time.
        /// </summary>
        private static string? TryExtractPlayerNameDeep(object? obj, int maxDepth)
        {
            foreach (object candidate in EnumerateNestedObjects(obj, maxDepth))
            {
                string? text = TryExtractPlayerNameFromObject(candidate);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }

            return TryExtractPlayerNameFromObject(obj);
        }

        /// <summary>
        /// Matches online players by uid, ignoring case. A match with a blank PlayerName falls back
        /// to reflective name members. An exception while enumerating gives null.
        /// </summary>
        private static string? TryResolveOnlinePlayerName(ICoreServerAPI sapi, string uid)
        {
            try
            {
                foreach (IPlayer player in sapi.World.AllOnlinePlayers)
                {
                    if (!string.Equals(player.PlayerUID, uid, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(player.PlayerName))
                    {
                        return player.PlayerName.Trim();
                    }

                    string? nested = TryExtractPlayerNameFromObject(player);
                    if (!string.IsNullOrWhiteSpace(nested))
                    {
                        return nested;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// A candidate is skipped only when it carries a different uid. Candidates with no uid
        /// member are accepted, so the first such object that has a name member supplies the name.
        /// </summary>
        private static string? TryResolveOfflinePlayerName(ICoreServerAPI sapi, string uid)
        {
            foreach (object candidate in EnumeratePlayerDataCandidates(sapi, uid))
            {
                string? foundUid = TryExtractPlayerUidFromObject(candidate);
                if (!string.IsNullOrWhiteSpace(foundUid) &&
                    !string.Equals(foundUid, uid, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string? foundName = TryExtractPlayerNameFromObject(candidate);
                if (!string.IsNullOrWhiteSpace(foundName))
                {
                    return foundName;
                }
            }

            return null;
        }

        /// <summary>
        /// Direct uid lookups come first, then a broad scan of collections reachable from API
        /// objects, limited to candidates whose uid matches. The yielded set stops the same
        /// instance from being offered twice. Because the method is lazy, the broad scan only runs
        /// when no direct candidate produced a name.
        /// </summary>
        private static IEnumerable<object> EnumeratePlayerDataCandidates(ICoreServerAPI sapi, string uid)
        {
            HashSet<object> yielded = new(ReferenceEqualityComparer.Instance);

            // Direct results are not checked for a uid here. TryResolveOfflinePlayerName does that
            // check afterwards.
            foreach (object? direct in GetDirectPlayerCandidates(sapi, uid))
            {
                if (TryYieldCandidate(direct, yielded, out object? yieldable))
                {
                    yield return yieldable!;
                }
            }

            foreach (object? root in GetEnumerationRoots(sapi))
            {
                foreach (object? candidate in EnumerateNestedPlayerCandidates(root))
                {
                    string? foundUid = TryExtractPlayerUidFromObject(candidate);
                    if (!string.IsNullOrWhiteSpace(foundUid) &&
                        string.Equals(foundUid, uid, StringComparison.OrdinalIgnoreCase) &&
                        TryYieldCandidate(candidate, yielded, out object? yieldable))
                    {
                        yield return yieldable!;
                    }
                }
            }
        }

        /// <summary>
        /// For each non-null API object, this tries every listed method that takes a single string
        /// uid, then every listed member that holds a dictionary keyed by uid. There are seven
        /// roots, thirteen method names and six member names. Any non-null result is yielded, and
        /// strings or primitives are filtered out later by TryYieldCandidate.
        /// </summary>
        private static IEnumerable<object> GetDirectPlayerCandidates(ICoreServerAPI sapi, string uid)
        {
            object?[] roots =
            {
                sapi,
                sapi.World,
                sapi.PlayerData,
                sapi.WorldManager,
                sapi.Server,
                sapi.Groups,
                sapi.Event
            };

            string[] methodNames =
            {
                "GetPlayerDataByUid",
                "GetPlayerDataByUID",
                "GetPlayerData",
                "GetPlayerByUid",
                "GetPlayerByUID",
                "GetOfflinePlayerByUid",
                "GetOfflinePlayerByUID",
                "PlayerDataByUid",
                "PlayerDataByUID",
                "PlayerByUid",
                "PlayerByUID",
                "OfflinePlayerByUid",
                "OfflinePlayerByUID"
            };

            foreach (object? root in roots)
            {
                if (root == null)
                {
                    continue;
                }

                foreach (string methodName in methodNames)
                {
                    object? value = TryInvokeLookup(root, methodName, uid);
                    if (value != null)
                    {
                        yield return value;
                    }
                }

                string[] memberNames =
                {
                    "PlayersByUid",
                    "PlayersByUID",
                    "PlayerDataByUid",
                    "PlayerDataByUID",
                    "AllPlayersByUid",
                    "AllPlayersByUID"
                };

                foreach (string memberName in memberNames)
                {
                    object? member = GetMemberValue(root, memberName);
                    object? value = TryGetDictionaryValue(member, uid);
                    if (value != null)
                    {
                        yield return value;
                    }
                }
            }
        }

        /// <summary>
        /// Starts from the API objects themselves and adds collections read by name from sapi and
        /// sapi.World. Null entries are dropped, and the same object may appear more than once,
        /// which the yielded set later absorbs.
        /// </summary>
        private static IEnumerable<object> GetEnumerationRoots(ICoreServerAPI sapi)
        {
            object?[] roots =
            {
                sapi,
                sapi.World,
                sapi.PlayerData,
                sapi.WorldManager,
                sapi.Server,
                sapi.Groups,
                sapi.Event,
                GetMemberValue(sapi, "Server"),
                GetMemberValue(sapi, "PlayerData"),
                GetMemberValue(sapi.World, "Players"),
                GetMemberValue(sapi.World, "AllPlayers"),
                GetMemberValue(sapi.World, "OfflinePlayers"),
                GetMemberValue(sapi, "Players"),
                GetMemberValue(sapi, "AllPlayers"),
                GetMemberValue(sapi, "OfflinePlayers")
            };

            foreach (object? root in roots)
            {
                if (root != null)
                {
                    yield return root;
                }
            }
        }

        /// <summary>
        /// Expands only one level. A dictionary yields its keys and values, and any other
        /// enumerable yields its items. A root that is neither a string nor a collection yields
        /// nothing, so plain API objects contribute candidates only through their collection
        /// members.
        /// </summary>
        private static IEnumerable<object> EnumerateNestedPlayerCandidates(object? root)
        {
            if (root == null)
            {
                yield break;
            }

            if (root is string)
            {
                yield break;
            }

            if (root is IDictionary dictionary)
            {
                foreach (DictionaryEntry entry in dictionary)
                {
                    if (entry.Key != null)
                    {
                        yield return entry.Key;
                    }

                    if (entry.Value != null)
                    {
                        yield return entry.Value;
                    }
                }

                yield break;
            }

            if (root is IEnumerable enumerable)
            {
                foreach (object? item in enumerable)
                {
                    if (item != null)
                    {
                        yield return item;
                    }
                }
            }
        }

        /// <summary>
        /// Looks up an instance method, public or not, that takes exactly one string, then calls it
        /// with the uid. A missing method, a failed lookup or an exception thrown by the method all
        /// give null.
        /// </summary>
        private static object? TryInvokeLookup(object target, string methodName, string uid)
        {
            try
            {
                MethodInfo? method = target.GetType().GetMethod(
                    methodName,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic,
                    null,
                    new[] { typeof(string) },
                    null);

                if (method == null)
                {
                    return null;
                }

                return method.Invoke(target, new object[] { uid });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Scans the entries one by one and compares each key's ToString to the uid while ignoring
        /// case, so keys of other types and differences in casing still match. The first match
        /// wins. Null or blank keys are skipped, and an exception while enumerating ends the search
        /// with null.
        /// </summary>
        private static object? TryGetDictionaryValue(object? maybeDictionary, string key)
        {
            if (maybeDictionary is not IDictionary dictionary)
            {
                return null;
            }

            try
            {
                foreach (DictionaryEntry entry in dictionary)
                {
                    string? entryKey = entry.Key?.ToString();
                    if (string.IsNullOrWhiteSpace(entryKey))
                    {
                        continue;
                    }

                    if (string.Equals(entryKey, key, StringComparison.OrdinalIgnoreCase))
                    {
                        return entry.Value;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Like the player-name lookup, this goes through IPlayer first and then a list of members
        /// tried in order. "Value" is included, so a wrapper exposing a string Value is read as a
        /// uid.
        /// </summary>
        private static string? TryExtractPlayerUidFromObject(object? obj)
        {
            if (obj == null)
            {
                return null;
            }

            if (obj is IPlayer player && !string.IsNullOrWhiteSpace(player.PlayerUID))
            {
                return player.PlayerUID.Trim();
            }

            string[] memberNames =
            {
                "PlayerUID",
                "PlayerUid",
                "Uid",
                "UID",
                "UserId",
                "UserID",
                "OwnerUID",
                "OwnerUid",
                "Value"
            };

            foreach (string memberName in memberNames)
            {
                if (GetMemberValue(obj, memberName) is string s && !string.IsNullOrWhiteSpace(s))
                {
                    return s.Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// Tries IPlayer.PlayerName first, then the listed members in order. The generic "Name" and
        /// "DisplayName" entries mean any object exposing one of them yields that text, whether or
        /// not it describes a player.
        /// </summary>
        private static string? TryExtractPlayerNameFromObject(object? obj)
        {
            if (obj == null)
            {
                return null;
            }

            if (obj is IPlayer player && !string.IsNullOrWhiteSpace(player.PlayerName))
            {
                return player.PlayerName.Trim();
            }

            string[] memberNames =
            {
                "PlayerName",
                "Playername",
                "LastKnownPlayerName",
                "LastKnownPlayername",
                "PlayerDisplayName",
                "DisplayName",
                "Name",
                "Username",
                "UserName",
                "CharacterName",
                "LastKnownName",
                "NickName"
            };

            foreach (string memberName in memberNames)
            {
                if (GetMemberValue(obj, memberName) is string s && !string.IsNullOrWhiteSpace(s))
                {
                    return s.Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// Rejects null, strings, primitive values, and any instance already offered through the
        /// shared yielded set, compared by reference. On rejection candidate stays null.
        /// </summary>
        private static bool TryYieldCandidate(object? value, HashSet<object> yielded, out object? candidate)
        {
            candidate = null;

            if (value == null)
            {
                return false;
            }

            if (value is string || value.GetType().IsPrimitive)
            {
                return false;
            }

            if (!yielded.Add(value))
            {
                return false;
            }

            candidate = value;
            return true;
        }

        /// <summary>
        /// Groups have no further lookup: the code is shown as it is, and a blank code shows the
        /// localized unknown text.
        /// </summary>
        private static string ResolveGroupDisplayName(ICoreServerAPI sapi, string groupCode)
        {
            if (!string.IsNullOrWhiteSpace(groupCode))
            {
                return groupCode;
            }

            return ModText.Get("overlapclaims.common.unknown");
        }

        /// <summary>
        /// Order and containment rules come from ClaimHierarchyResolverHelper, and ExpandLandInfo
        /// relies on them when it sorts roots.
        /// </summary>
        private static List<LandClaim> GetClaimsAtPosition(Vec3d pos, List<LandClaim> allClaims)
        {
            return ClaimHierarchyResolverHelper.GetContainingClaimsOrdered(pos, allClaims);
        }

        /// <summary>
        /// Tries each name in order. At each name a writable string property is tried first, then a
        /// string field of the same name, and the first hit is written before the method returns.
        /// If no name matches, the message is left as it was. The object is changed in place, and
        /// the ref variable is never reassigned.
        /// </summary>
        private static void SetResultText(ref TextCommandResult result, string text)
        {
            if (result == null)
            {
                return;
            }

            Type t = result.GetType();
            string[] propertyNames = { "Message", "message", "StatusMessage", "statusMessage", "Text", "text", "ErrorMessage", "errorMessage" };

            foreach (string propName in propertyNames)
            {
                PropertyInfo? property = t.GetProperty(propName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (property != null && property.CanWrite && property.PropertyType == typeof(string))
                {
                    property.SetValue(result, text);
                    return;
                }

                FieldInfo? field = t.GetField(propName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(string))
                {
                    field.SetValue(result, text);
                    return;
                }
            }
        }

        /// <summary>
        /// Uses the first non-blank string among the listed members, Description included.
        /// Otherwise it shows the localized fallback text with the claim id, or with 0 when no id
        /// can be read.
        /// </summary>
        private static string GetClaimName(LandClaim claim)
        {
            string[] propertyNames = { "Name", "Title", "Description", "DisplayName", "ClaimName", "LandName" };

            foreach (string prop in propertyNames)
            {
                if (GetMemberValue(claim, prop) is string s && !string.IsNullOrWhiteSpace(s))
                {
                    return s.Trim();
                }
            }

            long? id = ClaimReflectionHelper.TryGetClaimId(claim);
            return id.HasValue
                ? ModText.Get("overlapclaims.landinfo.claim-fallback", id.Value)
                : ModText.Get("overlapclaims.landinfo.claim-fallback", 0);
        }

        /// <summary>
        /// Looks up a property by name first, then a field, each covering instance, static, public
        /// and non-public members. A getter that throws falls through to the field lookup, and null
        /// is returned when neither produces a value.
        /// </summary>
        private static object? GetMemberValue(object obj, string memberName)
        {
            Type t = obj.GetType();

            PropertyInfo? prop = t.GetProperty(memberName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static);
            if (prop != null)
            {
                try
                {
                    return prop.GetValue(obj);
                }
                catch
                {
                }
            }

            FieldInfo? field = t.GetField(memberName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static);
            if (field != null)
            {
                try
                {
                    return field.GetValue(obj);
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Only properties and fields give a value, and every other member kind gives null.
        /// Exceptions, such as reading an indexed property without arguments, also give null.
        /// </summary>
        private static object? GetMemberValue(object obj, MemberInfo member)
        {
            try
            {
                return member switch
                {
                    PropertyInfo p => p.GetValue(obj),
                    FieldInfo f => f.GetValue(obj),
                    _ => null
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Covers both access levels and both instance and static members. Callers filter by name
        /// or kind.
        /// </summary>
        private static IEnumerable<MemberInfo> GetAllMembers(Type t)
        {
            return ReflectionCacheHelper.GetMembers(
                t,
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Compares objects by identity, so the object walks track instances correctly even when a
        /// type overrides Equals or GetHashCode.
        /// </summary>
        private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new();

            public new bool Equals(object? x, object? y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                // Uses the runtime identity hash, which is consistent with ReferenceEquals.
                return RuntimeHelpers.GetHashCode(obj);
            }
        }

        /// <summary>
        /// Holds one permission subject: its display name and its already-formatted rights text,
        /// such as "build, use in".
        /// </summary>
        private readonly record struct PermissionSubject(string Name, string Rights);
    }
}
