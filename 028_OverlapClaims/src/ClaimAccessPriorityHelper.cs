/*
 * Decides whether a player may perform an action at a block position or within a given claim. It
 * walks the chain of claims containing that point from the deepest to the outermost and takes the
 * first claim that states an explicit allow or deny. Each claim is read by reflection in a fixed
 * order: an owner match first, then members whose names fit the requested permission, then any
 * member whose name looks access-related. Member values are interpreted as enums, strings,
 * dictionaries, sequences or one level of nested object. Players are matched through a set of
 * trimmed, lower-cased subject keys built from their UID and name. Every outcome, including early
 * failures, is written to the deep debug log with a trace of the chain and of each step examined.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace OverlapClaims
{
    /// <summary>
    /// The class holds no state of its own beyond the binding-flags constant. All member lookups go
    /// through ReflectionCacheHelper, so repeated scans of the same claim type reuse its results.
    /// </summary>
    internal static class ClaimAccessPriorityHelper
    {
        /// <summary>
        /// Unspecified is the zero value and means the claim said nothing, which lets the resolver
        /// keep climbing to the parent. Only Allow and Deny stop the walk.
        /// </summary>
        internal enum AccessDecision
        {
            Unspecified = 0,
            Allow = 1,
            Deny = 2
        }
        /// <summary>
        /// Includes non-public instance members so reflection can reach private fields on claim,
        /// player and entry types, not only public properties.
        /// </summary>
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Returns true only when some claim in the chain gave an explicit decision, and allow then
        /// carries that decision. On every false return allow stays false and reason names the
        /// cause, so false means "no opinion" rather than deny. When position is non-null it takes
        /// precedence, and originalClaim is used only when position is null.
        /// </summary>
        public static bool TryResolveAccess(IPlayer player, Vec3d position, string permissionHint, object originalClaim, out bool allow, out string reason)
        {
            allow = false;
            reason = "no decision";

            var trace = new System.Text.StringBuilder();

            if (player == null)
            {
                reason = "player missing";
                OverlapClaimsModSystem.DeepDebug("ACCESS TRACE FAIL: " + reason);
                return false;
            }

            // playerUid is used only in the trace; matching uses subjectKeys, which also contain
            // the name and alternate members.
            string playerUid = player.PlayerUID ?? string.Empty;
            // A null hint becomes "access", which MemberMatchesPermission and
            // EnumMatchesPermission treat as matching any of the known permission words.
            string permission = NormalizePermissionHint(permissionHint);
            List<string> subjectKeys = GetPlayerSubjectKeys(player);

            trace.Append($"player={playerUid}, subjects=[{string.Join(",", subjectKeys)}], permission={permission}, pos={FormatPos(position)}");

            // A null list is reported separately from an empty one, so the log tells a missing
            // claim source apart from a world with no claims.
            List<LandClaim> allClaims = ClaimHierarchyResolverHelper.GetAllClaimsForCurrentSide();
            if (allClaims == null)
            {
                reason = "claim api missing";
                OverlapClaimsModSystem.DeepDebug($"ACCESS TRACE FAIL: {reason}; {trace}");
                return false;
            }

            if (allClaims == null || allClaims.Count == 0)
            {
                reason = "no claims";
                OverlapClaimsModSystem.DeepDebug($"ACCESS TRACE FAIL: {reason}; {trace}");
                return false;
            }

            List<LandClaim> chain;
            string chainSource;
            if (position != null)
            {
                // The loop below treats the last element as the deepest claim. Both chain builders
                // therefore have to return claims ordered outermost first.
                chain = GetContainingClaimsOrdered(position, allClaims);
                chainSource = "block-position";
            }
            else
            {
                var scopedClaim = originalClaim as LandClaim;
                if (scopedClaim != null)
                {
                    chain = ClaimHierarchyResolverHelper.GetRootToLeafChain(scopedClaim, allClaims, OverlapClaimsModSystem.Config);
                    chainSource = "claim-instance";
                }
                else
                {
                    reason = "claim/position missing";
                    OverlapClaimsModSystem.DeepDebug($"ACCESS TRACE FAIL: {reason}; {trace}");
                    return false;
                }
            }

            trace.Append($", allClaims={allClaims.Count}, chainSource={chainSource}, chain={FormatChain(chain)}");

            // The position branch produces an empty chain when no claim contains the point. The
            // claim branch produces one when the hierarchy resolver returns nothing for that
            // claim.
            if (chain.Count == 0)
            {
                reason = (position != null) ? "block position outside all claims" : "empty claim chain";
                OverlapClaimsModSystem.DeepDebug($"ACCESS TRACE FAIL: {reason}; {trace}");
                return false;
            }
            // This happens when the UID, the name and all alternate members are null or blank
            // after trimming, because AddSubjectKey drops blank values.
            if (subjectKeys.Count == 0)
            {
                reason = "empty player subject keys";
                OverlapClaimsModSystem.DeepDebug($"ACCESS TRACE FAIL: {reason}; {trace}");
                return false;
            }

            var matchedStepTraces = new List<string>();
            AccessDecision decision = AccessDecision.Unspecified;
            // deepestClaim is used only for the trace and as a display-name fallback. The decision
            // itself comes from whichever level answers first.
            LandClaim deepestClaim = chain[chain.Count - 1];
            LandClaim resolvedClaim = null;

            // Deepest-first resolution:
            // a permission is owned by the first child claim that explicitly sets it,
            // including an explicit deny. If the child is Unspecified, continue to the parent.
            for (int depth = chain.Count - 1; depth >= 0; depth--)
            {
                LandClaim current = chain[depth];
                string memberTrace;
                AccessDecision stepDecision = ReadDirectDecision(current, subjectKeys, permission, out memberTrace);
                matchedStepTraces.Add($"depth={depth}, {memberTrace}");

                // Example: chain [Town, District, Shop]. Shop yields Unspecified and District
                // yields Deny, so the result is Deny from District, and Town is never read. An
                // explicit child rule therefore hides any parent rule, even an Allow.
                if (stepDecision != AccessDecision.Unspecified)
                {
                    decision = stepDecision;
                    resolvedClaim = current;
                    break;
                }
            }

            string matchedTrace = string.Join(" || ", matchedStepTraces);
            trace.Append($", deepest={GetClaimLabel(deepestClaim)}, trace={matchedTrace}");

            // Reached when every level returned Unspecified. The caller gets false and keeps its
            // own default.
            if (decision == AccessDecision.Unspecified)
            {
                reason = $"no explicit rule in effective chain (depth={chain.Count})";
                OverlapClaimsModSystem.DeepDebug($"ACCESS TRACE MISS: {reason}; {trace}");
                return false;
            }

            allow = (decision == AccessDecision.Allow);
            // resolvedClaim is set whenever the decision is not Unspecified, so the deepest claim
            // is only a guard for the name lookup.
            string resolvedName = GetClaimDisplayName(resolvedClaim ?? deepestClaim);
            reason = $"resolved by nearest explicit rule, claim={resolvedName}, decision={decision}, permission={permission}";
            OverlapClaimsModSystem.DeepDebug($"ACCESS TRACE HIT: allow={allow}; {reason}; {trace}");
            return true;
        }

        /// <summary>
        /// Thin pass-through so callers of this helper and the hierarchy resolver share one
        /// containment and ordering rule.
        /// </summary>
        public static List<LandClaim> GetContainingClaimsOrdered(Vec3d position, IEnumerable<LandClaim> allClaims)
        {
            return ClaimHierarchyResolverHelper.GetContainingClaimsOrdered(position, allClaims);
        }

        /// <summary>
        /// Checks one claim for a bare UID when no IPlayer is at hand. The name is not considered.
        /// A blank UID leaves the key list empty, so only subject-independent values, such as a
        /// truthy everyone flag or an enum flag, can yield a decision.
        /// </summary>
        internal static AccessDecision ReadDirectDecisionForPlayerUid(LandClaim claim, string playerUid, string permissionHint, out string trace)
        {
            var subjectKeys = new List<string>();
            AddSubjectKey(subjectKeys, playerUid);
            string permission = NormalizePermissionHint(permissionHint);
            return ReadDirectDecision(claim, subjectKeys, permission, out trace);
        }

        /// <summary>
        /// Runs three phases and returns at the first non-Unspecified result: owner,
        /// permission-named members, then access-named members. When several members qualify, the
        /// one that wins depends on the order GetAllMembers yields them. Null member values are
        /// skipped and not counted in the trace totals.
        /// </summary>
        private static AccessDecision ReadDirectDecision(LandClaim claim, IReadOnlyCollection<string> subjectKeys, string permissionHint, out string trace)
        {
            string label = GetClaimLabel(claim);

            // 1) Owner always has full local access.
            string owner = ClaimReflectionHelper.TryGetOwnerUid(claim);
            // The owner check runs before any member is read, so a deny entry inside the owner's
            // own claim can never override the owner.
            if (!string.IsNullOrWhiteSpace(owner) && MatchesAnySubjectKey(owner, subjectKeys))
            {
                trace = $"{label}: owner-match => Allow";
                return AccessDecision.Allow;
            }

            // 2) Prefer permission-specific members and collections.
            int permissionMemberCount = 0;
            // A member qualifies in this phase when its lower-cased name contains the permission
            // or one of its synonyms. For example, with permission "build", a member named
            // "PlaceBlocks" qualifies.
            foreach (var memberInfo in GetAllMembers(claim.GetType()))
            {
                object value = GetMemberValue(claim, memberInfo);
                if (value == null) continue;

                string memberName = memberInfo.Name.ToLowerInvariant();
                if (!MemberMatchesPermission(memberName, permissionHint)) continue;

                permissionMemberCount++;

                // Only a truthy flag allows. A false everyone flag falls through to
                // TryReadDecisionFromMemberValue, which returns Unspecified for a bare bool, so it
                // never denies.
                if (IsEveryoneAllowMember(memberName) && IsTruthy(value))
                {
                    trace = $"{label}: everyone member={memberInfo.Name}, decision=Allow";
                    return AccessDecision.Allow;
                }

                AccessDecision memberDecision = TryReadDecisionFromMemberValue(value, subjectKeys, permissionHint, out string nestedTrace);
                if (memberDecision != AccessDecision.Unspecified)
                {
                    trace = $"{label}: matched member={memberInfo.Name}, decision={memberDecision}, {nestedTrace}";
                    return memberDecision;
                }
            }

            // 3) Fallback: any access-ish member.
            int fallbackMemberCount = 0;
            // Members already read in phase 2 are visited again and give the same result. A member
            // named for a different permission can still decide here, because only the access-like
            // name filter applies.
            foreach (var memberInfo in GetAllMembers(claim.GetType()))
            {
                object value = GetMemberValue(claim, memberInfo);
                if (value == null) continue;

                string memberName = memberInfo.Name.ToLowerInvariant();
                if (!memberName.Contains("access") &&
                    !memberName.Contains("grant") &&
                    !memberName.Contains("revoke") &&
                    !memberName.Contains("permit") &&
                    !memberName.Contains("allow") &&
                    !memberName.Contains("deny")) continue;

                fallbackMemberCount++;

                // Unlike phase 2, an everyone flag here must also match the permission. A public
                // flag named for a different action therefore cannot grant this one.
                if (IsEveryoneAllowMember(memberName) && MemberMatchesPermission(memberName, permissionHint) && IsTruthy(value))
                {
                    trace = $"{label}: fallback everyone member={memberInfo.Name}, decision=Allow";
                    return AccessDecision.Allow;
                }

                AccessDecision decision = TryReadDecisionFromMemberValue(value, subjectKeys, permissionHint, out string nestedTrace);
                if (decision != AccessDecision.Unspecified)
                {
                    trace = $"{label}: fallback member={memberInfo.Name}, decision={decision}, {nestedTrace}";
                    return decision;
                }
            }

            // The counts show whether the claim exposed no relevant members at all, or exposed
            // some that did not mention this player.
            trace = $"{label}: no direct rule, owner={(owner ?? "null")}, permissionMembers={permissionMemberCount}, fallbackMembers={fallbackMemberCount}";
            return AccessDecision.Unspecified;
        }
        /// <summary>
        /// Requires "allow" plus an audience word. "allowpublicuse" qualifies, while "publicdeny"
        /// and "everyonecanuse" do not.
        /// </summary>
        private static bool IsEveryoneAllowMember(string memberName)
        {
            return memberName.Contains("allow") && (
                memberName.Contains("everyone") ||
                memberName.Contains("allplayers") ||
                memberName.Contains("public"));
        }

        /// <summary>
        /// Strings are IConvertible, so "1" counts as true. "true" makes Convert throw, and the
        /// catch then returns false. Types that are not bool, enum or convertible count as false.
        /// </summary>
        private static bool IsTruthy(object value)
        {
            if (value == null) return false;

            if (value is bool b)
                return b;

            if (value.GetType().IsEnum)
                return !IsZeroEnumValue(value);

            if (value is IConvertible)
            {
                try { return Convert.ToInt64(value) != 0L; }
                catch { }
            }

            return false;
        }
        /// <summary>
        /// The hint is re-normalized here, which leaves already-normalized values unchanged. A
        /// blank hint matches every member name.
        /// </summary>
        private static bool MemberMatchesPermission(string memberName, string permissionHint)
        {
            if (string.IsNullOrWhiteSpace(permissionHint)) return true;

            string hint = NormalizePermissionHint(permissionHint);

            if (memberName.Contains(hint)) return true;

            // These synonyms mirror NormalizePermissionHint. A member named "interactions" still
            // matches a "use" request even though it lacks the word.
            if (hint == "use" && (memberName.Contains("interact") || memberName.Contains("use"))) return true;
            if (hint == "traverse" && memberName.Contains("traverse")) return true;
            if (hint == "build" && (memberName.Contains("build") || memberName.Contains("place") || memberName.Contains("break"))) return true;
            if (hint == "attack" && (memberName.Contains("attack") || memberName.Contains("pvp"))) return true;
            // "access" is the catch-all request, so any member naming a specific action qualifies
            // for it.
            if (hint == "access")
            {
                return memberName.Contains("access") ||
                       memberName.Contains("use") ||
                       memberName.Contains("interact") ||
                       memberName.Contains("traverse") ||
                       memberName.Contains("build") ||
                       memberName.Contains("place") ||
                       memberName.Contains("break") ||
                       memberName.Contains("attack") ||
                       memberName.Contains("pvp");
            }

            return false;
        }

        /// <summary>
        /// The order of the type checks matters. Strings are tested before IEnumerable because a
        /// string is a sequence of chars. Dictionaries are tested before sequences because
        /// IDictionary is also IEnumerable. Bare primitives and decimal fall to "unsupported" and
        /// yield Unspecified.
        /// </summary>
        private static AccessDecision TryReadDecisionFromMemberValue(
            object value,
            IReadOnlyCollection<string> subjectKeys,
            string permissionHint,
            out string trace)
        {
            if (value == null)
            {
                trace = "value=null";
                return AccessDecision.Unspecified;
            }

            Type type = value.GetType();

            if (type.IsEnum)
            {
                // Force flags are off at this level, so an enum read directly from a claim member
                // can only yield Allow, when its flag name fits the permission, and never Deny.
                AccessDecision enumDecision = ReadDecisionFromFlagValue(value, permissionHint, forceAllow: false, forceDeny: false, trace: out string enumTrace);
                trace = $"enum type={type.Name}, {enumTrace}";
                return enumDecision;
            }

            if (value is string s)
            {
                AccessDecision decisionForString = InterpretString(s, subjectKeys, permissionHint);
                trace = $"string type={type.Name}, sample={ShortValue(s)}, decision={decisionForString}";
                return decisionForString;
            }

            if (value is IDictionary dict)
            {
                AccessDecision decisionForDict = ReadFromDictionary(dict, subjectKeys, permissionHint, forceAllow: false, forceDeny: false, out string dictTrace);
                trace = $"dict type={type.Name}, {dictTrace}";
                return decisionForDict;
            }

            if (value is IEnumerable enumerable && !(value is string))
            {
                AccessDecision decisionForEnum = ReadFromEnumerable(enumerable, subjectKeys, permissionHint, forceAllow: false, forceDeny: false, out string enumerableTrace);
                trace = $"enumerable type={type.Name}, {enumerableTrace}";
                return decisionForEnum;
            }

            // Reads one level into an arbitrary object. Nested objects that are not enum,
            // dictionary, sequence or string produce no match, and nested bools are ignored. Force
            // flags come from the nested member's name. For example, a member "AllowedPlayers"
            // sets forceAllow for everything found under it.
            if (!type.IsPrimitive && type != typeof(decimal))
            {
                int memberCount = 0;
                foreach (var memberInfo in GetAllMembers(type))
                {
                    object memberValue = GetMemberValue(value, memberInfo);
                    if (memberValue == null) continue;

                    memberCount++;
                    string memberName = memberInfo.Name.ToLowerInvariant();
                    bool forceAllow = memberName.Contains("allow") || memberName.Contains("grant");
                    bool forceDeny = memberName.Contains("deny") || memberName.Contains("revoke");

                    AccessDecision nestedDecision = AccessDecision.Unspecified;
                    string nestedTrace = "no nested match";

                    if (memberValue.GetType().IsEnum)
                    {
                        // With a force flag set, a nonzero enum decides without any subject check.
                        // An enum member named with "allow" therefore yields Allow for every
                        // player.
                        nestedDecision = ReadDecisionFromFlagValue(memberValue, permissionHint, forceAllow, forceDeny, out nestedTrace);
                    }
                    else if (memberValue is IDictionary dictMember)
                    {
                        nestedDecision = ReadFromDictionary(dictMember, subjectKeys, permissionHint, forceAllow, forceDeny, out nestedTrace);
                    }
                    else if (memberValue is IEnumerable enumMember && !(memberValue is string))
                    {
                        nestedDecision = ReadFromEnumerable(enumMember, subjectKeys, permissionHint, forceAllow, forceDeny, out nestedTrace);
                    }
                    else if (memberValue is string strMember)
                    {
                        nestedDecision = InterpretString(strMember, subjectKeys, permissionHint, forceAllow, forceDeny);
                        nestedTrace = $"nested string member={memberInfo.Name}, sample={ShortValue(strMember)}, decision={nestedDecision}";
                    }

                    if (nestedDecision != AccessDecision.Unspecified)
                    {
                        trace = $"object type={type.Name}, nested member={memberInfo.Name}, decision={nestedDecision}, {nestedTrace}";
                        return nestedDecision;
                    }
                }

                trace = $"object type={type.Name}, nestedMembers={memberCount}, no match";
                return AccessDecision.Unspecified;
            }

            trace = $"unsupported type={type.Name}";
            return AccessDecision.Unspecified;
        }

        /// <summary>
        /// Keys must equal a subject key exactly, ignoring case. The first matching entry decides
        /// even when its value is null, so later entries with the same key in another casing are
        /// not reached.
        /// </summary>
        private static AccessDecision ReadFromDictionary(IDictionary dict, IReadOnlyCollection<string> subjectKeys, string permissionHint, bool forceAllow, bool forceDeny, out string trace)
        {
            int scanned = 0;

            foreach (DictionaryEntry entry in dict)
            {
                scanned++;
                string key = entry.Key?.ToString();
                if (!MatchesAnySubjectKey(key, subjectKeys)) continue;

                // The enclosing member's name outranks the entry's own value. A forceAllow under
                // "allowed..." wins even if the value would say deny.
                if (forceAllow)
                {
                    trace = $"entries={scanned}, matchedKey={key}, forceAllow=true";
                    return AccessDecision.Allow;
                }

                if (forceDeny)
                {
                    trace = $"entries={scanned}, matchedKey={key}, forceDeny=true";
                    return AccessDecision.Deny;
                }

                object valueObj = entry.Value;
                if (valueObj == null)
                {
                    trace = $"entries={scanned}, matchedKey={key}, nullValue";
                    return AccessDecision.Unspecified;
                }

                Type valueType = valueObj.GetType();
                if (valueType.IsEnum)
                {
                    AccessDecision enumDecision = ReadDecisionFromFlagValue(valueObj, permissionHint, false, false, out string enumTrace);
                    trace = $"entries={scanned}, matchedKey={key}, enumType={valueType.Name}, {enumTrace}";
                    return enumDecision;
                }

                // A bool value decides both ways here. For example, {"abc123": false} with player
                // key "abc123" yields Deny, whereas a false bool read directly from a claim yields
                // Unspecified.
                if (valueObj is bool b)
                {
                    trace = $"entries={scanned}, matchedKey={key}, boolValue={b}";
                    return b ? AccessDecision.Allow : AccessDecision.Deny;
                }

                if (valueObj is string s)
                {
                    AccessDecision stringDecision = InterpretString(s, subjectKeys, permissionHint);
                    trace = $"entries={scanned}, matchedKey={key}, stringValue={ShortValue(s)}, decision={stringDecision}";
                    return stringDecision;
                }

                // Other value types are read through the general dispatcher. A nested dictionary
                // or list under a player's key is interpreted with force flags cleared.
                AccessDecision nestedDecision = TryReadDecisionFromMemberValue(valueObj, subjectKeys, permissionHint, out string nestedTrace);
                trace = $"entries={scanned}, matchedKey={key}, valueType={valueType.Name}, nestedDecision={nestedDecision}, {nestedTrace}";
                return nestedDecision;
            }

            trace = $"entriesScanned={scanned}, no matching key";
            return AccessDecision.Unspecified;
        }

        /// <summary>
        /// Returns at the first item that names the player. String items count when they equal a
        /// key or contain one as a whole token. Other items count when one of the UID members in
        /// TryExtractUid matches. Null items are counted as scanned and skipped.
        /// </summary>
        private static AccessDecision ReadFromEnumerable(IEnumerable enumerable, IReadOnlyCollection<string> subjectKeys, string permissionHint, bool forceAllow, bool forceDeny, out string trace)
        {
            int scanned = 0;

            foreach (object item in enumerable)
            {
                scanned++;
                if (item == null) continue;

                if (item is string raw)
                {
                    if (MatchesAnySubjectKey(raw, subjectKeys))
                    {
                        // An exact string match defaults to Allow. forceAllow is checked before
                        // forceDeny, so a member whose name contains both words allows.
                        AccessDecision bareMatch = forceAllow ? AccessDecision.Allow : forceDeny ? AccessDecision.Deny : AccessDecision.Allow;
                        trace = $"itemsScanned={scanned}, matchedString={ShortValue(raw)}, decision={bareMatch}";
                        return bareMatch;
                    }

                    // Handles entries such as "abc123:deny", where the key is embedded with a
                    // marker. The force flags and deny words are then applied by InterpretString.
                    AccessDecision parsed = InterpretString(raw, subjectKeys, permissionHint, forceAllow, forceDeny);
                    if (parsed != AccessDecision.Unspecified)
                    {
                        trace = $"itemsScanned={scanned}, parsedString={ShortValue(raw)}, decision={parsed}";
                        return parsed;
                    }

                    continue;
                }

                string uid = TryExtractUid(item);
                if (!string.IsNullOrWhiteSpace(uid) && MatchesAnySubjectKey(uid, subjectKeys))
                {
                    if (forceAllow)
                    {
                        trace = $"itemsScanned={scanned}, matchedItemUid={uid}, forceAllow=true";
                        return AccessDecision.Allow;
                    }

                    if (forceDeny)
                    {
                        trace = $"itemsScanned={scanned}, matchedItemUid={uid}, forceDeny=true";
                        return AccessDecision.Deny;
                    }

                    // Once an item matches the player, its own members are scanned for the first
                    // decisive enum or bool before the implicit allow below applies.
                    foreach (var memberInfo in GetAllMembers(item.GetType()))
                    {
                        object memberValue = GetMemberValue(item, memberInfo);
                        if (memberValue == null) continue;

                        string memberName = memberInfo.Name.ToLowerInvariant();
                        if (memberValue.GetType().IsEnum)
                        {
                            bool allowFlag = memberName.Contains("allow") || memberName.Contains("grant");
                            bool denyFlag = memberName.Contains("deny") || memberName.Contains("revoke");
                            AccessDecision enumDecision = ReadDecisionFromFlagValue(memberValue, permissionHint, allowFlag, denyFlag, out string memberTrace);
                            if (enumDecision != AccessDecision.Unspecified)
                            {
                                trace = $"itemsScanned={scanned}, matchedItemUid={uid}, enumMember={memberInfo.Name}, {memberTrace}";
                                return enumDecision;
                            }
                        }

                        // A bool named with deny or revoke returns immediately, even when false,
                        // which gives Unspecified. Any allow member that comes later in the scan
                        // is then never read.
                        if (memberValue is bool b)
                        {
                            if (memberName.Contains("deny") || memberName.Contains("revoke"))
                            {
                                var boolDecision = b ? AccessDecision.Deny : AccessDecision.Unspecified;
                                trace = $"itemsScanned={scanned}, matchedItemUid={uid}, boolMember={memberInfo.Name}, boolValue={b}, decision={boolDecision}";
                                return boolDecision;
                            }

                            if (memberName.Contains("allow") || memberName.Contains("grant"))
                            {
                                var boolDecision = b ? AccessDecision.Allow : AccessDecision.Unspecified;
                                trace = $"itemsScanned={scanned}, matchedItemUid={uid}, boolMember={memberInfo.Name}, boolValue={b}, decision={boolDecision}";
                                return boolDecision;
                            }
                        }
                    }

                    // A matching item with no decisive member counts as a grant, because being
                    // listed is taken as membership.
                    trace = $"itemsScanned={scanned}, matchedItemUid={uid}, implicitAllow=true";
                    return AccessDecision.Allow;
                }
            }

            trace = $"itemsScanned={scanned}, no matching item";
            return AccessDecision.Unspecified;
        }

        /// <summary>
        /// The zero check comes first, so a "None" value never triggers a force flag. Without force
        /// flags, the flag name can only produce Allow or Unspecified, never Deny.
        /// </summary>
        private static AccessDecision ReadDecisionFromFlagValue(object enumValue, string permissionHint, bool forceAllow, bool forceDeny, out string trace)
        {
            string normalizedPermission = NormalizePermissionHint(permissionHint);
            string name = enumValue.ToString() ?? string.Empty;
            string lowered = name.ToLowerInvariant();

            if (IsZeroEnumValue(enumValue))
            {
                trace = $"flag={name}, zero=true";
                return AccessDecision.Unspecified;
            }

            if (forceAllow)
            {
                trace = $"flag={name}, forceAllow=true";
                return AccessDecision.Allow;
            }

            if (forceDeny)
            {
                trace = $"flag={name}, forceDeny=true";
                return AccessDecision.Deny;
            }

            bool matches = EnumMatchesPermission(lowered, normalizedPermission);
            trace = $"flag={name}, requested={normalizedPermission}, matches={matches}";
            return matches ? AccessDecision.Allow : AccessDecision.Unspecified;
        }

        /// <summary>
        /// Works on the enum's ToString text, so a combined flags value such as "Use, Build" is
        /// searched as one string and matches either permission.
        /// </summary>
        private static bool EnumMatchesPermission(string loweredEnumName, string normalizedPermission)
        {
            if (string.IsNullOrWhiteSpace(loweredEnumName)) return false;
            // Negated names are rejected before the "all" check and the substring checks, so
            // "NotAllowed" cannot match "allow" or "all".
            if (loweredEnumName.Contains("notallow") || loweredEnumName.Contains("not_allowed")) return false;

            if (IsAllPermissionName(loweredEnumName)) return true;

            if (normalizedPermission == "use")
                return loweredEnumName.Contains("use") || loweredEnumName.Contains("interact");

            if (normalizedPermission == "build")
                return loweredEnumName.Contains("build") || loweredEnumName.Contains("place") || loweredEnumName.Contains("break") || loweredEnumName.Contains("buildorbreak");

            if (normalizedPermission == "attack")
                return loweredEnumName.Contains("attack") || loweredEnumName.Contains("pvp");

            if (normalizedPermission == "access")
                return loweredEnumName.Contains("access") ||
                       loweredEnumName.Contains("use") ||
                       loweredEnumName.Contains("interact") ||
                       loweredEnumName.Contains("traverse") ||
                       loweredEnumName.Contains("build") ||
                       loweredEnumName.Contains("place") ||
                       loweredEnumName.Contains("break") ||
                       loweredEnumName.Contains("attack") ||
                       loweredEnumName.Contains("pvp");

            // Any other permission, including "traverse" or an unrecognised hint such as "chest",
            // is matched by a plain substring check.
            return loweredEnumName.Contains(normalizedPermission);
        }
        /// <summary>
        /// "all" and "full" are compared exactly, so names like "allow" or "fullmoon" are not
        /// mistaken for blanket grants. Longer forms are found by substring.
        /// </summary>
        private static bool IsAllPermissionName(string loweredEnumName)
        {
            return loweredEnumName == "all" ||
                   loweredEnumName == "full" ||
                   loweredEnumName.Contains("allaccess") ||
                   loweredEnumName.Contains("allpermissions") ||
                   loweredEnumName.Contains("fullaccess") ||
                   loweredEnumName.Contains("fullpermissions");
        }
        /// <summary>
        /// An enum with a negative underlying value makes the unsigned conversion throw. It then
        /// counts as nonzero.
        /// </summary>
        private static bool IsZeroEnumValue(object enumValue)
        {
            try
            {
                ulong raw = Convert.ToUInt64(enumValue);
                return raw == 0UL;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The subject key must occur as a whole token. For example, "abc123:deny" yields Deny
        /// because ':' separates tokens, while "abc123-deny" yields Unspecified because '-' counts
        /// as part of the token. forceAllow outranks both forceDeny and the deny words.
        /// </summary>
        private static AccessDecision InterpretString(string value, IReadOnlyCollection<string> subjectKeys, string permissionHint, bool forceAllow = false, bool forceDeny = false)
        {
            string norm = Norm(value);
            if (!ContainsAnySubjectKey(norm, subjectKeys)) return AccessDecision.Unspecified;

            if (forceAllow) return AccessDecision.Allow;
            if (forceDeny || norm.Contains("deny") || norm.Contains("revoke") || norm.Contains("forbid") || norm.Contains("notallow") || norm.Contains("not allowed") || norm.Contains("not_allowed")) return AccessDecision.Deny;

            // Named entries are treated as allow by default, because the caller already
            // matched the subject and the string is expected to refer to a permission/set name.
            return AccessDecision.Allow;
        }

        /// <summary>
        /// Keys are trimmed, lower-cased and de-duplicated without regard to case. A name and a UID
        /// that normalize to the same text therefore produce one key. Reflection errors on any
        /// alternate member are swallowed one name at a time, so a single failing member does not
        /// drop the others.
        /// </summary>
        private static List<string> GetPlayerSubjectKeys(IPlayer player)
        {
            var keys = new List<string>();
            AddSubjectKey(keys, player.PlayerUID);
            AddSubjectKey(keys, player.PlayerName);

            // Some builds expose alternate UID/name member names.
            string[] alternates = new[] { "PlayerUID", "PlayerUid", "Uid", "UID", "PlayerName", "Name", "Playername" };
            foreach (string alt in alternates)
            {
                try
                {
                    object value = GetMemberValue(player, alt);
                    if (value is string s) AddSubjectKey(keys, s);
                }
                catch { }
            }

            return keys;
        }

        /// <summary>
        /// Blank values are dropped, so the list never contains an empty key that could match empty
        /// strings elsewhere.
        /// </summary>
        private static void AddSubjectKey(List<string> keys, string value)
        {
            string normalized = Norm(value);
            if (string.IsNullOrWhiteSpace(normalized)) return;
            if (!keys.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                keys.Add(normalized);
        }

        /// <summary>
        /// This is an exact comparison. Partial or embedded matches are handled only by
        /// ContainsAnySubjectKey.
        /// </summary>
        private static bool MatchesAnySubjectKey(string candidate, IReadOnlyCollection<string> subjectKeys)
        {
            string normalized = Norm(candidate);
            if (string.IsNullOrWhiteSpace(normalized)) return false;
            foreach (string key in subjectKeys)
            {
                if (string.Equals(normalized, key, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static bool ContainsAnySubjectKey(string text, IReadOnlyCollection<string> subjectKeys)
        {
            string normalized = Norm(text);
            if (string.IsNullOrWhiteSpace(normalized)) return false;
            foreach (string key in subjectKeys)
            {
                if (ContainsSubjectToken(normalized, key))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Example: key "ab" in "cab ab". The first hit, at index 1, is preceded by 'c' and
        /// rejected. The search resumes at index 2 and finds index 4, which is preceded by a space,
        /// so it is accepted.
        /// </summary>
        private static bool ContainsSubjectToken(string text, string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            int index = text.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            while (index >= 0)
            {
                int end = index + key.Length;
                bool startOk = index == 0 || !IsSubjectChar(text[index - 1]);
                bool endOk = end >= text.Length || !IsSubjectChar(text[end]);
                if (startOk && endOk) return true;
                index = text.IndexOf(key, index + 1, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// Characters that may belong to a UID or name. Anything else, such as ':', ',', '.', '='
        /// or a space, acts as a token boundary.
        /// </summary>
        private static bool IsSubjectChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '+' || c == '/';
        }

        /// <summary>
        /// The first non-blank candidate wins and is trimmed. Owner members are included, so an
        /// item that records only its owner is matched by that owner.
        /// </summary>
        private static string TryExtractUid(object value)
        {
            string[] candidates = new[] { "PlayerUID", "PlayerUid", "Uid", "UID", "OwnerUID", "OwnerUid" };
            foreach (string candidate in candidates)
            {
                string got = GetMemberValue(value, candidate) as string;
                if (!string.IsNullOrWhiteSpace(got)) return got.Trim();
            }
            return null;
        }

        /// <summary>
        /// The order of the checks matters. For example, "buildanduse" maps to "build" because
        /// build is tested first, and "BlockInteract" maps to "use". A null hint becomes "access",
        /// a whitespace hint becomes an empty string, and unknown hints are returned lower-cased.
        /// </summary>
        private static string NormalizePermissionHint(string permissionHint)
        {
            string value = permissionHint?.Trim().ToLowerInvariant() ?? "access";
            if (value.Contains("build") || value.Contains("place") || value.Contains("break")) return "build";
            if (value.Contains("interact") || value.Contains("use")) return "use";
            if (value.Contains("traverse")) return "traverse";
            if (value.Contains("attack") || value.Contains("pvp")) return "attack";
            return value;
        }

        /// <summary>
        /// Null becomes an empty string, so callers can test for blank without a separate null
        /// check.
        /// </summary>
        private static string Norm(string value)
        {
            return value?.Trim().ToLowerInvariant() ?? string.Empty;
        }

        /// <summary>
        /// Used only for traces and the reason text. It returns the first non-blank candidate
        /// string, then "#id", then "unknown".
        /// </summary>
        private static string GetClaimDisplayName(LandClaim claim)
        {
            string[] candidates = new[] { "Name", "Title", "Description", "DisplayName", "ClaimName", "LandName", "LastKnownOwnerName", "OwnerName" };
            foreach (string candidate in candidates)
            {
                object value = GetMemberValue(claim, candidate);
                if (value is string s && !string.IsNullOrWhiteSpace(s))
                    return s.Trim();
            }

            long? id = ClaimReflectionHelper.TryGetClaimId(claim);
            return id.HasValue ? $"#{id.Value}" : "unknown";
        }

        private static string GetClaimLabel(LandClaim claim)
        {
            long? id = ClaimReflectionHelper.TryGetClaimId(claim);
            string name = GetClaimDisplayName(claim);
            return $"claim={name},id={(id.HasValue ? id.Value.ToString() : "unknown")}";
        }

        /// <summary>
        /// The arrows follow the chain order, outermost first, matching the order the resolver
        /// walks in reverse.
        /// </summary>
        private static string FormatChain(List<LandClaim> chain)
        {
            if (chain.Count == 0) return "[]";
            return "[" + string.Join(" -> ", chain.Select(GetClaimLabel)) + "]";
        }

        private static string FormatPos(Vec3d pos)
        {
            if (pos == null) return "null";
            return $"{pos.X:0.##},{pos.Y:0.##},{pos.Z:0.##}";
        }

        /// <summary>
        /// Flattens line breaks and cuts the text at 120 characters plus "...", so one long member
        /// value cannot spread a debug entry over several lines.
        /// </summary>
        private static string ShortValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return "<empty>";
            value = value.Replace('\r', ' ').Replace('\n', ' ');
            return value.Length > 120 ? value.Substring(0, 120) + "..." : value;
        }

        /// <summary>
        /// Both overloads and GetAllMembers delegate to ReflectionCacheHelper with the same
        /// instance-member binding flags.
        /// </summary>
        private static object GetMemberValue(object obj, string memberName)
        {
            return ReflectionCacheHelper.GetMemberValue(obj, memberName, AnyInstance);
        }

        private static object GetMemberValue(object obj, MemberInfo member)
        {
            return ReflectionCacheHelper.GetMemberValue(obj, member);
        }

        private static IEnumerable<MemberInfo> GetAllMembers(Type t)
        {
            return ReflectionCacheHelper.GetMembers(t, AnyInstance);
        }
    }
}
