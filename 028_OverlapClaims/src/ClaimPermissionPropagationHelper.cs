/*
 * Keeps contained land claims in step with permission changes made to the claims that contain
 * them, and builds merged permission sets for claim clones. A command is wrapped by BeginCommand
 * and EndCommand on the same thread. BeginCommand snapshots every permission-like member of the
 * baseline claims. ApplyPropagationAfterCommand, or the outermost EndCommand if that was not
 * called, takes a fresh snapshot, computes per-subject upserts and removals for each changed
 * claim, and writes them into that claim's descendants. Nested Begin/End pairs only move a depth
 * counter, so only the outermost scope snapshots and applies. Permission members are found by name
 * through reflection and cached per type; values are compared through a canonical string form and
 * copied with a depth-limited reflective clone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace OverlapClaims
{
    internal static class ClaimPermissionPropagationHelper
    {
        /// <summary>
        /// Binding flags for the reflective clone and serialization walks, which visit every
        /// instance property and field, public or not.
        /// </summary>
        private const BindingFlags AnyInstance =
            BindingFlags.Public |
            BindingFlags.NonPublic |
            BindingFlags.Instance;

        /// <summary>
        /// Permission state of a set of claims at one moment, keyed by claim reference.
        /// Fingerprints holds one comparable string per claim. PermissionEntries maps each claim to
        /// member name, then to normalized subject key, then to the value that was in the claim's
        /// dictionary.
        /// </summary>
        private sealed class PermissionStateSnapshot
        {
            public Dictionary<LandClaim, string> Fingerprints { get; }
            public Dictionary<LandClaim, Dictionary<string, Dictionary<string, object>>> PermissionEntries { get; }

            public PermissionStateSnapshot(
                Dictionary<LandClaim, string> fingerprints,
                Dictionary<LandClaim, Dictionary<string, Dictionary<string, object>>> permissionEntries)
            {
                Fingerprints = fingerprints;
                PermissionEntries = permissionEntries;
            }
        }

        /// <summary>
        /// Per-type cache of the members that pass LooksLikePermissionMember. It is shared by all
        /// threads, unlike the scope fields below, so every access goes through the lock.
        /// </summary>
        private static readonly Dictionary<Type, MemberInfo[]> RelevantPermissionMembersCache = new();
        private static readonly object RelevantPermissionMembersLock = new object();

        /// <summary>
        /// Each thread has its own scope state, so a command must begin, apply and end on the same
        /// thread. These fields are meaningful only while commandScopeDepth is above zero.
        /// </summary>
        [ThreadStatic] private static PermissionStateSnapshot beforeStateSnapshot;
        [ThreadStatic] private static bool propagationAppliedThisCommand;
        [ThreadStatic] private static int commandScopeDepth;
        [ThreadStatic] private static string activeCommandName;
        /// <summary>
        /// Every claim that existed when a scoped BeginCommand ran. It stays null when the whole
        /// claim list was snapshotted, and the after-snapshot filter in ApplyPropagationCore relies
        /// on that.
        /// </summary>
        [ThreadStatic] private static HashSet<LandClaim> knownClaimsAtBegin;

        public static bool IsInCommandScope => commandScopeDepth > 0;

        /// <summary>
        /// Opens a command scope. Pass snapshotScopeClaims to limit the before-snapshot to claims
        /// the command can touch; null means all claims. Every call must be paired with EndCommand,
        /// even when it returns early, because the depth is counted first.
        /// </summary>
        public static void BeginCommand(string commandName, IEnumerable<LandClaim> snapshotScopeClaims = null)
        {
            commandScopeDepth++;
            // Only the outermost scope records a baseline, so a nested command's changes are
            // picked up by the outer scope's comparison.
            if (commandScopeDepth > 1)
            {
                OverlapClaimsModSystem.DeepDebug(
                    $"Permission propagation begin skipped (nested): command={commandName}, depth={commandScopeDepth}, active={activeCommandName ?? "none"}");
                return;
            }

            activeCommandName = commandName;
            var api = OverlapClaimsModSystem.ServerApi;
            if (api == null) return;

            var startedUtc = DateTime.UtcNow;
            // Duplicates in the scope are dropped by reference, so each claim is fingerprinted
            // once.
            var baselineClaims = snapshotScopeClaims != null
                ? snapshotScopeClaims.Distinct(ClaimReflectionHelper.LandClaimReferenceComparer.Instance).ToList()
                : null;

            knownClaimsAtBegin = null;
            if (baselineClaims == null)
            {
                baselineClaims = ClaimHierarchyResolverHelper.GetAllClaimsCached(api);
            }
            else
            {
                // With a limited scope, all current claims are remembered as well. At apply time a
                // claim outside the scope but already known is then told apart from one the
                // command created.
                var existingClaims = ClaimHierarchyResolverHelper.GetAllClaimsCached(api);
                if (existingClaims != null)
                    knownClaimsAtBegin = new HashSet<LandClaim>(existingClaims, ClaimReflectionHelper.LandClaimReferenceComparer.Instance);
            }

            // With no claims to snapshot, beforeStateSnapshot stays as EndCommand left it, null,
            // so the later apply returns 0 and nothing propagates.
            if (baselineClaims == null || baselineClaims.Count == 0) return;

            beforeStateSnapshot = CapturePermissionState(baselineClaims);
            propagationAppliedThisCommand = false;
            OverlapClaimsModSystem.DeepDebug($"Permission propagation begin: command={commandName}, claims={baselineClaims.Count}, elapsedMs={(DateTime.UtcNow - startedUtc).TotalMilliseconds:F0}");
        }

        public static bool IsOutermostCommandScope => commandScopeDepth == 1;

        /// <summary>
        /// Applies propagation now instead of waiting for EndCommand, and marks the scope applied
        /// so the end-of-scope fallback does not run again. Nested calls are ignored. The config
        /// argument is not read here; descendants are resolved with OverlapClaimsModSystem.Config.
        /// </summary>
        public static void ApplyPropagationAfterCommand(string commandName, ModConfig config)
        {
            if (commandScopeDepth != 1) return;
            var updatedNow = ApplyPropagationCore(commandName, "explicit");
            propagationAppliedThisCommand = true;
            OverlapClaimsModSystem.DeepDebug($"Permission propagation explicit apply finished: command={commandName}, updatedClaims={updatedNow}");
        }

        /// <summary>
        /// Closes a command scope. A call with no open scope only clears state. A nested call only
        /// decrements the depth. The outermost call runs the fallback apply if needed and then
        /// resets everything.
        /// </summary>
        public static void EndCommand(string commandName)
        {
            if (commandScopeDepth <= 0)
            {
                beforeStateSnapshot = null;
                propagationAppliedThisCommand = false;
                activeCommandName = null;
                knownClaimsAtBegin = null;
                return;
            }

            if (commandScopeDepth > 1)
            {
                commandScopeDepth--;
                OverlapClaimsModSystem.DeepDebug($"Permission propagation end skipped (nested): command={commandName}, depth={commandScopeDepth}, active={activeCommandName ?? "none"}");
                return;
            }

            try
            {
                // The fallback runs only when no explicit apply happened and a baseline was
                // captured.
                if (!propagationAppliedThisCommand && beforeStateSnapshot != null)
                {
                    OverlapClaimsModSystem.DeepDebug("Permission propagation fallback apply from EndCommand: command=" + commandName);
                    var updatedClaims = ApplyPropagationCore(commandName, "end-fallback");
                    OverlapClaimsModSystem.DeepDebug($"Permission propagation fallback apply finished: command={commandName}, updatedClaims={updatedClaims}");
                }
            }
            finally
            {
                OverlapClaimsModSystem.DeepDebug("Permission propagation end: command=" + commandName);
                beforeStateSnapshot = null;
                propagationAppliedThisCommand = false;
                activeCommandName = null;
                knownClaimsAtBegin = null;
                commandScopeDepth = 0;
            }
        }


        /// <summary>
        /// Replaces each dictionary-typed permission member of targetClone with the merge of that
        /// member across the source claim's hierarchy chain. Returns true if at least one member
        /// was set, and false on a null argument or an empty chain.
        /// </summary>
        public static bool MaterializeEffectivePermissionsIntoClone(
            LandClaim targetClone,
            LandClaim sourceClaim,
            List<LandClaim> allClaims)
        {
            if (targetClone == null || sourceClaim == null) return false;
            return MaterializeEffectivePermissionsToClone(targetClone, sourceClaim, allClaims);
        }

        /// <summary>
        /// Compares the baseline with the current permission state and pushes each changed claim's
        /// entry-level delta into its descendants. Returns the number of descendant claims that
        /// were modified; a descendant reached from two changed parents counts twice.
        /// </summary>
        private static int ApplyPropagationCore(string commandName, string source)
        {
            var api = OverlapClaimsModSystem.ServerApi;
            if (api == null || beforeStateSnapshot == null) return 0;

            var startedUtc = DateTime.UtcNow;
            var allClaims = ClaimHierarchyResolverHelper.GetAllClaimsCached(api);
            if (allClaims == null || allClaims.Count == 0) return 0;

            // The after-state is captured over the current claim list. Claims that are new since
            // the baseline have no before fingerprint, so FindChangedClaims treats them as
            // changed. Claims that existed at begin but were outside a limited scope are skipped.
            var afterSnapshot = CapturePermissionState(allClaims.Where(c =>
                knownClaimsAtBegin == null ||
                beforeStateSnapshot.Fingerprints.ContainsKey(c) ||
                !knownClaimsAtBegin.Contains(c)));
            // Claims absent from the after-snapshot are never reported. Claims absent from the
            // baseline are reported as changed, and their missing before-entries later count as
            // empty, so every entry they hold becomes an upsert.
            var changedClaims = FindChangedClaims(
                allClaims,
                beforeStateSnapshot.Fingerprints,
                afterSnapshot.Fingerprints);

            if (changedClaims.Count == 0)
            {
                OverlapClaimsModSystem.DeepDebug($"Permission propagation skip: command={commandName}, source={source}, no changed claims, elapsedMs={(DateTime.UtcNow - startedUtc).TotalMilliseconds:F0}");
                return 0;
            }

            int updated = 0;
            // Guards against the same parent being processed twice if the claim list holds it more
            // than once.
            var processedParents = new HashSet<LandClaim>(ClaimReflectionHelper.LandClaimReferenceComparer.Instance);

            // Changed parents are handled in claim-list order, and each parent's delta comes only
            // from its own before/after entries. If a child changed as well, its own delta is
            // applied after, or before, its parent's, depending on list order.
            foreach (var parent in changedClaims)
            {
                if (!processedParents.Add(parent)) continue;

                updated += ApplyDeltaToContainedClaims(
                    parent,
                    allClaims,
                    beforeStateSnapshot.PermissionEntries,
                    afterSnapshot.PermissionEntries);
            }

            OverlapClaimsModSystem.Log($"Permission propagation summary: command={commandName}, source={source}, changedClaims={changedClaims.Count}, processedParents={processedParents.Count}, updatedClaims={updated}, elapsedMs={(DateTime.UtcNow - startedUtc).TotalMilliseconds:F0}");
            return updated;
        }

        /// <summary>
        /// Computes one parent's per-member, per-subject delta and writes it into every descendant
        /// the resolver returns for that parent. Changes to non-dictionary members show in the
        /// fingerprint but produce no entries, so they end here with an empty delta.
        /// </summary>
        private static int ApplyDeltaToContainedClaims(
            LandClaim parent,
            List<LandClaim> allClaims,
            Dictionary<LandClaim, Dictionary<string, Dictionary<string, object>>> beforeEntries,
            Dictionary<LandClaim, Dictionary<string, Dictionary<string, object>>> afterEntries)
        {
            if (!beforeEntries.TryGetValue(parent, out var oldParentEntries))
                oldParentEntries = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);

            if (!afterEntries.TryGetValue(parent, out var newParentEntries))
                newParentEntries = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);

            var delta = ComputeEntryDelta(oldParentEntries, newParentEntries);
            if (delta.Count == 0)
            {
                OverlapClaimsModSystem.DeepDebug("PERM DELTA SKIP: parent=" + GetClaimLabel(parent) + ", no entry-level changes");
                return 0;
            }

            var descendants = ClaimHierarchyResolverHelper.GetDescendants(parent, allClaims, OverlapClaimsModSystem.Config);
            if (descendants.Count == 0)
            {
                OverlapClaimsModSystem.DeepDebug("PERM DELTA SKIP: parent=" + GetClaimLabel(parent) + ", no contained claims");
                return 0;
            }

            OverlapClaimsModSystem.Log($"PERM DELTA PLAN: parent={GetClaimLabel(parent)}, delta={FormatDelta(delta)}, containedClaims={descendants.Count}");

            // The count includes only descendants where at least one entry was actually written or
            // removed.
            int updated = 0;
            foreach (var descendant in descendants)
            {
                if (ApplyEntryDeltaToClaim(descendant, delta, out var trace))
                {
                    updated++;
                    OverlapClaimsModSystem.DeepDebug($"PERM DELTA APPLY: parent={GetClaimLabel(parent)} -> child={GetClaimLabel(descendant)} :: {trace}");
                }
                else
                {
                    OverlapClaimsModSystem.DeepDebug($"PERM DELTA SKIP: parent={GetClaimLabel(parent)} -> child={GetClaimLabel(descendant)} :: {trace}");
                }
            }

            return updated;
        }

        /// <summary>
        /// Upsert carries the parent's new value for a subject; Remove carries null and deletes the
        /// subject from the child.
        /// </summary>
        private enum EntryDeltaKind
        {
            Upsert,
            Remove
        }

        private readonly struct EntryDelta
        {
            public EntryDelta(EntryDeltaKind kind, object value)
            {
                Kind = kind;
                Value = value;
            }

            public EntryDeltaKind Kind { get; }
            public object Value { get; }
        }

        /// <summary>
        /// Diffs two member-to-subject entry maps. Names and subjects match case-insensitively. For
        /// example, before {access:{bob:Use, carol:Use}} and after {access:{bob:Build, amy:Use}}
        /// gives access:{bob:Upsert Build, amy:Upsert Use, carol:Remove}. Members whose subjects
        /// are unchanged are left out, so an empty result means no entry-level change.
        /// </summary>
        private static Dictionary<string, Dictionary<string, EntryDelta>> ComputeEntryDelta(
            Dictionary<string, Dictionary<string, object>> before,
            Dictionary<string, Dictionary<string, object>> after)
        {
            var result = new Dictionary<string, Dictionary<string, EntryDelta>>(StringComparer.OrdinalIgnoreCase);

            var memberNames = new HashSet<string>(before.Keys, StringComparer.OrdinalIgnoreCase);
            memberNames.UnionWith(after.Keys);

            foreach (var memberName in memberNames)
            {
                before.TryGetValue(memberName, out var oldEntries);
                after.TryGetValue(memberName, out var newEntries);
                oldEntries ??= new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                newEntries ??= new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                var memberDelta = new Dictionary<string, EntryDelta>(StringComparer.OrdinalIgnoreCase);
                var subjects = new HashSet<string>(oldEntries.Keys, StringComparer.OrdinalIgnoreCase);
                subjects.UnionWith(newEntries.Keys);

                foreach (var subject in subjects)
                {
                    bool oldHas = oldEntries.TryGetValue(subject, out var oldValue);
                    bool newHas = newEntries.TryGetValue(subject, out var newValue);

                    if (!oldHas && newHas)
                    {
                        memberDelta[subject] = new EntryDelta(EntryDeltaKind.Upsert, newValue);
                        continue;
                    }

                    if (oldHas && !newHas)
                    {
                        memberDelta[subject] = new EntryDelta(EntryDeltaKind.Remove, null);
                        continue;
                    }

                    // A subject present on both sides counts as changed only if its canonical
                    // serialized form differs, so reordered collections inside a value are not a
                    // change.
                    var oldSig = SerializeValue(oldValue, 0);
                    var newSig = SerializeValue(newValue, 0);
                    if (!string.Equals(oldSig, newSig, StringComparison.Ordinal))
                    {
                        memberDelta[subject] = new EntryDelta(EntryDeltaKind.Upsert, newValue);
                    }
                }

                if (memberDelta.Count > 0)
                    result[memberName] = memberDelta;
            }

            return result;
        }

        /// <summary>
        /// Writes one parent delta into one claim. Only members of the claim whose names match a
        /// delta member are touched, and only when their value is, or can be made into, a
        /// dictionary. The trace collects one note per member for the debug log. Returns true if
        /// any entry was added, replaced or removed.
        /// </summary>
        private static bool ApplyEntryDeltaToClaim(
            LandClaim claim,
            Dictionary<string, Dictionary<string, EntryDelta>> delta,
            out string trace)
        {
            bool changed = false;
            var notes = new List<string>();

            foreach (var member in GetRelevantPermissionMembers(claim.GetType()))
            {
                if (!delta.TryGetValue(member.Name, out var memberDelta)) continue;

                var current = GetMemberValue(claim, member);
                var memberType = GetMemberType(member);

                // A null dictionary member is replaced with an empty instance first, so upserts
                // have somewhere to go; if the setter fails, the member is skipped.
                if (current == null && typeof(IDictionary).IsAssignableFrom(memberType))
                {
                    current = CreateDictionaryInstance(memberType) ?? new Hashtable();
                    if (!TrySetMemberValue(claim, member, current))
                    {
                        notes.Add(member.Name + ":create-dict-failed");
                        continue;
                    }
                }

                if (current is not IDictionary dict)
                {
                    notes.Add(member.Name + ":unsupported-type=" + memberType.Name);
                    continue;
                }

                int upserts = 0;
                int removes = 0;
                foreach (var kv in memberDelta)
                {
                    var subject = kv.Key;
                    var entryDelta = kv.Value;

                    // Delta subjects are already normalized, so the child's existing key is found
                    // by normalizing each key in turn. Writing back under that key avoids a second
                    // entry that differs only in case or spacing.
                    var matchedKey = FindMatchingDictionaryKey(dict, subject);
                    if (entryDelta.Kind == EntryDeltaKind.Remove)
                    {
                        // Removing a subject the child does not have is not a change.
                        if (matchedKey != null)
                        {
                            dict.Remove(matchedKey);
                            removes++;
                            changed = true;
                        }
                        continue;
                    }

                    // A new subject is stored under its normalized form, for example "Bob " from
                    // the parent becomes "bob".
                    var keyToUse = matchedKey ?? subject;

                    // The parent's value is cloned and shaped toward the child's value type, so
                    // parent and child do not share a mutable object. The child's existing value
                    // is replaced, not merged.
                    var normalized = CloneValueForMember(
                        entryDelta.Value,
                        InferDictionaryValueType(dict, memberType),
                        0);

                    var beforeSig = matchedKey != null ? SerializeValue(dict[matchedKey], 0) : "null";
                    var afterSig = SerializeValue(normalized, 0);
                    // An upsert equal to what the child already has is skipped. Running the same
                    // delta twice therefore changes nothing the second time.
                    if (matchedKey != null && string.Equals(beforeSig, afterSig, StringComparison.Ordinal))
                        continue;

                    dict[keyToUse] = normalized;
                    upserts++;
                    changed = true;
                }

                notes.Add($"{member.Name}:upserts={upserts},removes={removes}");
            }

            trace = notes.Count == 0 ? "no relevant delta" : string.Join(" || ", notes);
            return changed;
        }

        /// <summary>
        /// Gets the hierarchy chain for the source claim and merges its permission dictionaries
        /// onto the clone. An empty chain means nothing to merge.
        /// </summary>
        private static bool MaterializeEffectivePermissionsToClone(
            LandClaim clone,
            LandClaim sourceClaim,
            List<LandClaim> allClaims)
        {
            var chain = ClaimHierarchyResolverHelper.GetRootToLeafChain(sourceClaim, allClaims, OverlapClaimsModSystem.Config);
            if (chain.Count == 0) return false;
            return ApplyEffectivePermissionsToCloneFast(clone, sourceClaim, chain);
        }

        /// <summary>
        /// For each dictionary-typed permission member, a fresh dictionary is filled by merging
        /// that member from every chain claim in order. The merged dictionary is assigned only if
        /// some claim contributed a non-empty dictionary, so the clone's own value survives when
        /// the whole chain is empty for that member. Non-dictionary members are left untouched.
        /// </summary>
        private static bool ApplyEffectivePermissionsToCloneFast(
            object targetObject,
            LandClaim comparisonClaim,
            List<LandClaim> chain)
        {
            bool changed = false;
            var members = GetRelevantPermissionMembers(targetObject.GetType());

            foreach (var member in members)
            {
                var memberType = GetMemberType(member);
                if (!typeof(IDictionary).IsAssignableFrom(memberType))
                    continue;

                var mergedDict = CreateDictionaryInstance(memberType) ?? new Hashtable();
                bool anyAssigned = false;

                for (int i = 0; i < chain.Count; i++)
                {
                    if (GetMemberValue(chain[i], member) is not IDictionary sourceDict || sourceDict.Count == 0)
                        continue;

                    MergeDictionaryInto(mergedDict, sourceDict, memberType);
                    anyAssigned = true;
                }

                if (!anyAssigned)
                    continue;

                if (TrySetMemberValue(targetObject, member, mergedDict))
                {
                    changed = true;
                }
                else
                {
                    OverlapClaimsModSystem.DeepDebug($"PERM MATERIALIZE SET SKIP: claim={GetClaimLabel(comparisonClaim)}, member={member.Name}, memberType={memberType.FullName}, mode=clone-fast");
                }
            }

            return changed;
        }

        /// <summary>
        /// Merges source entries into target in place, matching keys by their normalized form. For
        /// example, target {"Bob": Use} and source {"bob": Build} merge into the single key "Bob".
        /// A source entry whose key normalizes to blank is ignored.
        /// </summary>
        private static void MergeDictionaryInto(IDictionary target, IDictionary source, Type memberType)
        {
            var targetValueType = InferDictionaryValueType(target, memberType);
            var matchedTargetKeys = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            // Only the first target key per normalized form is mapped, so when a dictionary holds
            // both "Bob" and "bob", merges go to whichever enumerates first.
            foreach (DictionaryEntry existing in target)
            {
                var subject = Norm(existing.Key?.ToString());
                if (string.IsNullOrWhiteSpace(subject) || matchedTargetKeys.ContainsKey(subject)) continue;
                matchedTargetKeys[subject] = existing.Key;
            }

            foreach (DictionaryEntry entry in source)
            {
                var subject = Norm(entry.Key?.ToString());
                if (string.IsNullOrWhiteSpace(subject)) continue;

                matchedTargetKeys.TryGetValue(subject, out var matchedKey);
                // A new subject keeps the source's original key, not the normalized one.
                var keyForWrite = matchedKey ?? entry.Key ?? subject;
                var merged = MergePermissionValue(
                    matchedKey != null ? target[matchedKey] : null,
                    entry.Value,
                    targetValueType);

                target[keyForWrite] = merged;
                // New keys are recorded so a later source key with the same normalized form merges
                // into this entry instead of adding another.
                if (!matchedTargetKeys.ContainsKey(subject))
                    matchedTargetKeys[subject] = keyForWrite;
            }
        }

        /// <summary>
        /// Combines an already merged value with a value from another chain claim so that access
        /// only accumulates. Enums OR their bits, for example 0b01 with 0b10 gives 0b11. Bools OR.
        /// Strings form a token union. Nested dictionaries merge recursively. For any other type,
        /// or a mix of types, the existing value wins.
        /// </summary>
        private static object MergePermissionValue(object existingValue, object inheritedValue, Type targetType)
        {
            // The first value seen for a subject is cloned into the target's value type rather
            // than shared with the source claim.
            if (existingValue == null) return CloneValueForMember(inheritedValue, targetType, 0);
            if (inheritedValue == null) return existingValue;

            var existingType = existingValue.GetType();

            if (existingType.IsEnum)
            {
                try
                {
                    ulong leftBits = Convert.ToUInt64(existingValue, System.Globalization.CultureInfo.InvariantCulture);
                    ulong rightBits = Convert.ToUInt64(inheritedValue, System.Globalization.CultureInfo.InvariantCulture);
                    return Enum.ToObject(existingType, leftBits | rightBits);
                }
                catch { }
            }

            if (existingValue is bool leftBool && inheritedValue is bool rightBool)
                return leftBool || rightBool;

            // Tokens are split on comma, semicolon or bar, trimmed, deduplicated ignoring case,
            // keeping the first spelling, and sorted. "use; build" with "Build,attack" gives
            // "attack, build, use".
            if (existingValue is string leftString && inheritedValue is string rightString)
            {
                var tokensA = leftString.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim()).ToArray();
                var tokensB = rightString.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim()).ToArray();

                return string.Join(", ",
                    tokensA.Concat(tokensB)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
            }

            if (existingValue is IDictionary existingDict && inheritedValue is IDictionary inheritedDict)
            {
                // The existing dictionary is copied before merging, so the dictionary already held
                // in the target is not changed in place.
                var merged = CreateDictionaryInstance(existingDict.GetType()) ?? new Hashtable();
                foreach (DictionaryEntry entry in existingDict)
                    merged[entry.Key] = CloneValueForMember(entry.Value, entry.Value?.GetType() ?? typeof(object), 0);

                MergeDictionaryInto(merged, inheritedDict, existingDict.GetType());
                return merged;
            }

            return existingValue;
        }

        /// <summary>
        /// Linear scan returning the first key whose normalized text equals subject. Callers pass a
        /// normalized subject.
        /// </summary>
        private static object FindMatchingDictionaryKey(IDictionary dict, string subject)
        {
            foreach (DictionaryEntry entry in dict)
            {
                if (string.Equals(Norm(entry.Key?.ToString()), subject, StringComparison.OrdinalIgnoreCase))
                    return entry.Key;
            }

            return null;
        }

        /// <summary>
        /// Guesses the value type of a dictionary: the runtime type of its first non-null value,
        /// else the second generic argument of the member type, else object. An empty
        /// Dictionary&lt;string, Foo&gt; gives Foo.
        /// </summary>
        private static Type InferDictionaryValueType(IDictionary dict, Type memberType)
        {
            foreach (DictionaryEntry entry in dict)
            {
                if (entry.Value != null)
                    return entry.Value.GetType();
            }

            if (memberType.IsGenericType)
            {
                var genericArgs = memberType.GetGenericArguments();
                if (genericArgs.Length == 2)
                    return genericArgs[1];
            }

            return typeof(object);
        }

        /// <summary>
        /// Builds both views of each claim in one pass over its permission members. The fingerprint
        /// is "name=serialized;" per member, in the member order from the cache, so it also covers
        /// non-dictionary members. The entries keep only dictionary members that have at least one
        /// usable key.
        /// </summary>
        private static PermissionStateSnapshot CapturePermissionState(IEnumerable<LandClaim> claims)
        {
            var fingerprints = new Dictionary<LandClaim, string>(ClaimReflectionHelper.LandClaimReferenceComparer.Instance);
            var permissionEntries = new Dictionary<LandClaim, Dictionary<string, Dictionary<string, object>>>(ClaimReflectionHelper.LandClaimReferenceComparer.Instance);

            foreach (var claim in claims)
            {
                var entriesByMember = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
                var sb = new StringBuilder();

                foreach (var member in GetRelevantPermissionMembers(claim.GetType()))
                {
                    var value = GetMemberValue(claim, member);
                    var extractedEntries = ExtractEntries(value);
                    if (extractedEntries.Count > 0)
                        entriesByMember[member.Name] = extractedEntries;

                    sb.Append(member.Name)
                      .Append('=')
                      .Append(SerializeValue(value, 0))
                      .Append(';');
                }

                permissionEntries[claim] = entriesByMember;
                fingerprints[claim] = sb.ToString();
            }

            return new PermissionStateSnapshot(fingerprints, permissionEntries);
        }

        /// <summary>
        /// Turns a dictionary member into subject-to-value pairs with normalized keys.
        /// Non-dictionary or null values give an empty map. The values are the references held in
        /// the dictionary, not copies. Keys that collide after normalization keep the last one
        /// enumerated.
        /// </summary>
        private static Dictionary<string, object> ExtractEntries(object value)
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (value == null) return result;

            if (value is IDictionary dict)
            {
                foreach (DictionaryEntry entry in dict)
                {
                    var subject = Norm(entry.Key?.ToString());
                    if (string.IsNullOrWhiteSpace(subject)) continue;
                    result[subject] = entry.Value;
                }
            }

            return result;
        }

        /// <summary>
        /// Lists claims whose fingerprint differs between the snapshots, in allClaims order. Claims
        /// with no after fingerprint are skipped; claims with no before fingerprint count as
        /// changed.
        /// </summary>
        private static List<LandClaim> FindChangedClaims(
            IEnumerable<LandClaim> allClaims,
            Dictionary<LandClaim, string> before,
            Dictionary<LandClaim, string> after)
        {
            var changed = new List<LandClaim>();

            foreach (var claim in allClaims)
            {
                if (!after.TryGetValue(claim, out var newSig)) continue;

                if (!before.TryGetValue(claim, out var oldSig))
                {
                    changed.Add(claim);
                    OverlapClaimsModSystem.DeepDebug("PERM CHANGE: " + GetClaimLabel(claim) + " was not present before");
                    continue;
                }

                if (!string.Equals(newSig, oldSig, StringComparison.Ordinal))
                {
                    changed.Add(claim);
                    OverlapClaimsModSystem.DeepDebug($"PERM CHANGE: {GetClaimLabel(claim)} old={ShortValue(oldSig)} new={ShortValue(newSig)}");
                }
            }

            return changed;
        }

        /// <summary>
        /// Returns the cached member array for the type, building it on first use. Properties must
        /// be both readable and writable; fields need only a matching name.
        /// </summary>
        private static IEnumerable<MemberInfo> GetRelevantPermissionMembers(Type t)
        {
            lock (RelevantPermissionMembersLock)
            {
                if (RelevantPermissionMembersCache.TryGetValue(t, out var cached))
                    return cached;

                var members = ReflectionCacheHelper.GetMembers(
                        t,
                        BindingFlags.Public |
                        BindingFlags.NonPublic |
                        BindingFlags.Instance)
                    .Where(member =>
                        member is PropertyInfo property && property.CanRead && property.CanWrite && LooksLikePermissionMember(property.Name) ||
                        member is FieldInfo field && LooksLikePermissionMember(field.Name))
                    .ToArray();

                RelevantPermissionMembersCache[t] = members;
                return members;
            }
        }

        /// <summary>
        /// Decides by substring of the lower-cased name. The exclusion list is checked first, so a
        /// member that matches both lists is dropped; "ownerAccess" is excluded through "owner",
        /// although it contains "access". Inclusion is broad, for example any name containing "use"
        /// or "flag".
        /// </summary>
        private static bool LooksLikePermissionMember(string memberName)
        {
            var lower = memberName.ToLowerInvariant();

            if (lower.Contains("owner") || lower.Contains("area") || lower.Contains("claimid") || lower == "id" ||
                lower.Contains("name") || lower.Contains("title") || lower.Contains("description"))
                return false;

            return
                lower.Contains("access") ||
                lower.Contains("grant") ||
                lower.Contains("revoke") ||
                lower.Contains("permit") ||
                lower.Contains("allow") ||
                lower.Contains("deny") ||
                lower.Contains("perm") ||
                lower.Contains("right") ||
                lower.Contains("flag") ||
                lower.Contains("build") ||
                lower.Contains("traverse") ||
                lower.Contains("use") ||
                lower.Contains("attack") ||
                lower.Contains("pvp");
        }

        private static Type GetMemberType(MemberInfo member)
        {
            return member switch
            {
                PropertyInfo p => p.PropertyType,
                FieldInfo f => f.FieldType,
                _ => typeof(object)
            };
        }

        private static object GetMemberValue(object obj, MemberInfo member)
        {
            return ReflectionCacheHelper.GetMemberValue(obj, member);
        }

        private static bool TrySetMemberValue(object obj, MemberInfo member, object value)
        {
            return ReflectionCacheHelper.TrySetMemberValue(obj, member, value);
        }

        /// <summary>
        /// Copies a value toward targetType, up to depth 4, after which it returns null. A null
        /// value becomes an empty dictionary or list when the target type is a collection.
        /// Primitives, strings, decimals, Guids and enums are returned as they are. Dictionaries
        /// and lists are rebuilt item by item. Other objects get a new instance with each writable
        /// property and each field cloned; if no instance can be made, the original reference is
        /// returned.
        /// </summary>
        private static object CloneValueForMember(object value, Type targetType, int depth)
        {
            if (value == null)
            {
                if (typeof(IDictionary).IsAssignableFrom(targetType))
                    return CreateDictionaryInstance(targetType) ?? new Hashtable();
                if (typeof(IList).IsAssignableFrom(targetType))
                    return CreateListInstance(targetType) ?? new ArrayList();
                return null;
            }

            if (depth > 4) return null;

            var runtimeType = value.GetType();
            if (runtimeType.IsPrimitive || value is string || value is decimal || value is Guid || runtimeType.IsEnum)
                return value;

            if (value is IDictionary dict)
            {
                var clone = CreateDictionaryInstance(targetType) ?? new Hashtable();
                foreach (DictionaryEntry entry in dict)
                {
                    // A key that clones to null keeps its original reference, since a dictionary
                    // cannot hold a null key.
                    var clonedKey = CloneValueForMember(entry.Key, entry.Key?.GetType() ?? typeof(object), depth + 1) ?? entry.Key;
                    var clonedValue = CloneValueForMember(entry.Value, entry.Value?.GetType() ?? typeof(object), depth + 1);
                    clone[clonedKey] = clonedValue;
                }
                return clone;
            }

            if (value is IList list)
            {
                var clone = CreateListInstance(targetType) ?? new ArrayList();
                foreach (var item in list)
                    clone.Add(CloneValueForMember(item, item?.GetType() ?? typeof(object), depth + 1));
                return clone;
            }

            var obj = CreateObjectInstance(runtimeType);
            if (obj != null)
            {
                foreach (var prop in ReflectionCacheHelper.GetMembers(runtimeType, AnyInstance).OfType<PropertyInfo>())
                {
                    if (!prop.CanRead || !prop.CanWrite) continue;
                    try
                    {
                        var inner = prop.GetValue(value);
                        prop.SetValue(obj, CloneValueForMember(inner, prop.PropertyType, depth + 1));
                    }
                    catch {}
                }

                foreach (var field in ReflectionCacheHelper.GetMembers(runtimeType, AnyInstance).OfType<FieldInfo>())
                {
                    try
                    {
                        var inner = field.GetValue(value);
                        field.SetValue(obj, CloneValueForMember(inner, field.FieldType, depth + 1));
                    }
                    catch {}
                }

                return obj;
            }

            return value;
        }

        /// <summary>
        /// Concrete types are created directly. An abstract or interface generic type with two
        /// arguments becomes Dictionary&lt;K,V&gt;, so IDictionary&lt;string,int&gt; gives
        /// Dictionary&lt;string,int&gt;. Any other abstract dictionary type becomes a Hashtable.
        /// Returns null for non-dictionary types or when creation throws.
        /// </summary>
        private static IDictionary CreateDictionaryInstance(Type t)
        {
            try
            {
                if (!typeof(IDictionary).IsAssignableFrom(t)) return null;
                if (!t.IsInterface && !t.IsAbstract) return Activator.CreateInstance(t) as IDictionary;

                if (t.IsGenericType)
                {
                    var args = t.GetGenericArguments();
                    if (args.Length == 2)
                    {
                        var dictType = typeof(Dictionary<,>).MakeGenericType(args[0], args[1]);
                        return Activator.CreateInstance(dictType) as IDictionary;
                    }
                }

                return new Hashtable();
            }
            catch {}

            return null;
        }

        /// <summary>
        /// Concrete types are created directly; otherwise a List&lt;T&gt; is built when one element
        /// type is found, else an ArrayList. Returns null for non-list types or when creation
        /// throws.
        /// </summary>
        private static IList CreateListInstance(Type t)
        {
            try
            {
                if (!typeof(IList).IsAssignableFrom(t)) return null;
                if (!t.IsInterface && !t.IsAbstract) return Activator.CreateInstance(t) as IList;

                Type elementType = null;
                if (t.IsArray)
                    elementType = t.GetElementType();
                else if (t.IsGenericType)
                {
                    var args = t.GetGenericArguments();
                    if (args.Length == 1)
                        elementType = args[0];
                }

                if (elementType != null)
                {
                    var listType = typeof(List<>).MakeGenericType(elementType);
                    return Activator.CreateInstance(listType) as IList;
                }

                return new ArrayList();
            }
            catch {}

            return null;
        }

        /// <summary>
        /// Needs a public parameterless constructor, or a value type, for concrete types. Abstract
        /// collections defer to the two factories above. Anything else, or a thrown exception,
        /// gives null.
        /// </summary>
        private static object CreateObjectInstance(Type t)
        {
            try
            {
                if (!t.IsInterface && !t.IsAbstract)
                    return Activator.CreateInstance(t);

                if (typeof(IDictionary).IsAssignableFrom(t))
                    return CreateDictionaryInstance(t);

                if (typeof(IList).IsAssignableFrom(t))
                    return CreateListInstance(t);
            }
            catch {}

            return null;
        }

        /// <summary>
        /// Produces the canonical string used for fingerprints and equality checks. Dictionary
        /// entries, sequence items and object members are each sorted ordinally, so
        /// {"bob":3,"amy":1} becomes "{amy:1,bob:3}" whatever the insertion order. Below depth 3
        /// everything collapses to "#depth", so differences that deep do not register. Strings are
        /// returned unquoted, and numbers use invariant culture.
        /// </summary>
        private static string SerializeValue(object value, int depth)
        {
            if (value == null) return "null";
            if (depth > 3) return "#depth";

            if (value is string s) return s;

            var t = value.GetType();
            if (t.IsPrimitive || value is decimal || value is Guid || t.IsEnum)
                return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;

            if (value is IDictionary dict)
            {
                var items = new List<string>();
                foreach (DictionaryEntry entry in dict)
                    items.Add(SerializeValue(entry.Key, depth + 1) + ":" + SerializeValue(entry.Value, depth + 1));

                items.Sort(StringComparer.Ordinal);
                return "{" + string.Join(",", items) + "}";
            }

            if (value is IEnumerable enumerable && value is not string)
            {
                var items = new List<string>();
                foreach (var item in enumerable)
                    items.Add(SerializeValue(item, depth + 1));

                items.Sort(StringComparer.Ordinal);
                return "[" + string.Join(",", items) + "]";
            }

            var parts = new List<string>();

            // Properties and fields are listed as name=value and sorted together; members that
            // throw on read are left out.
            foreach (var prop in ReflectionCacheHelper.GetMembers(t, AnyInstance).OfType<PropertyInfo>())
            {
                if (!prop.CanRead) continue;
                try
                {
                    parts.Add(prop.Name + "=" + SerializeValue(prop.GetValue(value), depth + 1));
                }
                catch {}
            }

            foreach (var field in ReflectionCacheHelper.GetMembers(t, AnyInstance).OfType<FieldInfo>())
            {
                try
                {
                    parts.Add(field.Name + "=" + SerializeValue(field.GetValue(value), depth + 1));
                }
                catch {}
            }

            parts.Sort(StringComparer.Ordinal);
            return "(" + string.Join(",", parts) + ")";
        }


        /// <summary>
        /// Renders a delta for the log, sorted by member and then subject, as
        /// "member=[subject:Kind:value,...]", with members joined by " || " and each value
        /// shortened.
        /// </summary>
        private static string FormatDelta(Dictionary<string, Dictionary<string, EntryDelta>> delta)
        {
            var parts = new List<string>();

            foreach (var memberEntry in delta.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                var subParts = new List<string>();
                foreach (var entry in memberEntry.Value.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                {
                    subParts.Add($"{entry.Key}:{entry.Value.Kind}:{ShortValue(SerializeValue(entry.Value.Value, 0))}");
                }

                parts.Add(memberEntry.Key + "=[" + string.Join(",", subParts) + "]");
            }

            return string.Join(" || ", parts);
        }

        /// <summary>
        /// Debug label built from the claim's id, owner and volume, with "unknown" or "null" when a
        /// lookup gives nothing.
        /// </summary>
        private static string GetClaimLabel(LandClaim claim)
        {
            return $"id={ClaimReflectionHelper.TryGetClaimId(claim)?.ToString() ?? "unknown"},owner={ClaimReflectionHelper.TryGetOwnerUid(claim) ?? "null"},volume={ClaimReflectionHelper.TryGetClaimVolume(claim)}";
        }

        /// <summary>
        /// Keeps log lines single-line and bounded: line breaks become spaces, text over 240
        /// characters is cut with "...", and null or empty becomes "&lt;empty&gt;".
        /// </summary>
        private static string ShortValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return "<empty>";
            value = value.Replace('\r', ' ').Replace('\n', ' ');
            return value.Length <= 240 ? value : value.Substring(0, 240) + "...";
        }

        /// <summary>
        /// Normal form for subject keys: trimmed and lower-cased invariantly; null gives an empty
        /// string, which callers treat as no key.
        /// </summary>
        private static string Norm(string value) => value?.Trim().ToLowerInvariant() ?? string.Empty;
    }
}
