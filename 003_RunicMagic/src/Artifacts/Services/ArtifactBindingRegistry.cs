/*
 * Keeps the persisted table of artifact bindings, keyed by canonical instance id, and runs every
 * change through one persist callback. Each mutating method changes the shared state in memory,
 * then calls PersistMutation, and puts back the earlier values if that call throws, so memory
 * never runs ahead of a failed save. Single-use bindings move through claim, then commit or
 * release. Claims still pending at load time are marked consumed by the constructor. On
 * construction the store is checked, old semantic ids are rewritten, invalid records are pruned
 * into quarantine, and interrupted claims are recovered, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RunicMagic.Artifacts.Model;
using RunicMagic.Core;
using RunicMagic.Core.Configuration;
using RunicMagic.Magic.Semantics;

namespace RunicMagic.Artifacts.Services;

public sealed partial class ArtifactBindingRegistry
{
    /// <summary>
    /// Inclusive range for DiscoveryTier that TryAdd accepts, so a tier of 0 or 5 is rejected.
    /// </summary>
    private const int MinimumDiscoveryTier = 1;
    private const int MaximumDiscoveryTier = 4;

    private readonly ArtifactBindingStoreState state;
    /// <summary>
    /// Optional save callback. When it is null, changes stay in memory only.
    /// </summary>
    private readonly Action<ArtifactBindingStoreState>? persistState;

    /// <summary>
    /// Each step after ValidateStoreShape may persist on its own. ValidateStoreShape runs first
    /// because the later steps need non-null dictionaries. Alias migration comes before pruning so
    /// that IsDefinitionValid sees the rewritten ids.
    /// </summary>
    public ArtifactBindingRegistry(
        ArtifactBindingStoreState state,
        Action<ArtifactBindingStoreState>? persistState = null,
        MagicAssetCatalog? catalog = null,
        SemanticRegistry? semantics = null)
    {
        // Content validation needs both the catalog and the semantics registry, or neither.
        // Passing only one of them throws rather than quietly skipping the check.
        if ((catalog is null) != (semantics is null))
        {
            throw new ArgumentException("Artifact content validation requires both the asset catalog and semantic registry.");
        }

        this.state = state ?? throw new ArgumentNullException(nameof(state));
        this.persistState = persistState;
        ValidateStoreShape();
        MigrateSemanticAliases();
        PruneInvalidBindings(catalog, semantics);
        RecoverInterruptedSingleUseClaims();
    }

    public ArtifactBindingStoreState State => state;

    /// <summary>
    /// Unlike the mutating methods, this lookup does not check that the id is in canonical form.
    /// </summary>
    public bool TryGet(string instanceId, out ArtifactBindingRecord binding)
        => state.Bindings.TryGetValue(instanceId, out binding!);

    /// <summary>
    /// Passes an empty creator and singleUse false. The full overload requires a creator and
    /// singleUse for RuneLesson, so this overload only succeeds for other kinds.
    /// </summary>
    public bool TryAdd(string instanceId, ArtifactBindingKind kind, string definitionId, int discoveryTier, out ArtifactBindingRecord binding)
        => TryAdd(instanceId, kind, definitionId, discoveryTier, string.Empty, false, out binding);

    /// <summary>
    /// Sets singleUse from the kind: RuneLesson bindings are single-use and no other kind is.
    /// </summary>
    public bool TryAdd(
        string instanceId,
        ArtifactBindingKind kind,
        string definitionId,
        int discoveryTier,
        string creatorCharacterId,
        out ArtifactBindingRecord binding)
        => TryAdd(
            instanceId,
            kind,
            definitionId,
            discoveryTier,
            creatorCharacterId,
            kind == ArtifactBindingKind.RuneLesson,
            out binding);

    /// <summary>
    /// Returns false without changing anything when the id is not canonical, the definition id is
    /// blank or over 128 characters, the tier is out of range, or the id is already present. It
    /// also returns false if the store is full.
    /// </summary>
    public bool TryAdd(
        string instanceId,
        ArtifactBindingKind kind,
        string definitionId,
        int discoveryTier,
        string creatorCharacterId,
        bool singleUse,
        out ArtifactBindingRecord binding)
    {
        binding = null!;
        bool runeLesson = kind == ArtifactBindingKind.RuneLesson;
        // For RuneLesson, both a non-blank creator and singleUse true are required. For any other
        // kind, both must be absent.
        if (!IsCanonicalInstanceId(instanceId)
            || string.IsNullOrWhiteSpace(definitionId)
            || definitionId.Length > 128
            || discoveryTier is < MinimumDiscoveryTier or > MaximumDiscoveryTier
            || runeLesson != !string.IsNullOrWhiteSpace(creatorCharacterId)
            || creatorCharacterId.Length > 128
            || singleUse != runeLesson
            || state.Bindings.Count >= RunicHardLimits.MaximumRegistryEntries
            || state.Bindings.ContainsKey(instanceId))
        {
            return false;
        }

        var record = new ArtifactBindingRecord
        {
            InstanceId = instanceId,
            Kind = kind,
            DefinitionId = definitionId,
            DiscoveryTier = discoveryTier,
            CreatorCharacterId = creatorCharacterId,
            SingleUse = singleUse
        };
        // The record is added before saving so the callback persists it. If the save throws, the
        // entry is removed and the exception is rethrown, so a false result never means a failed
        // save.
        state.Bindings.Add(instanceId, record);
        try
        {
            PersistMutation();
        }
        catch
        {
            state.Bindings.Remove(instanceId);
            throw;
        }

        binding = record;
        return true;
    }

    /// <summary>
    /// Removal only happens when the stored kind matches, so a caller cannot delete a binding of
    /// another kind that happens to share the id.
    /// </summary>
    public bool TryRemove(string instanceId, ArtifactBindingKind expectedKind)
    {
        if (!state.Bindings.TryGetValue(instanceId, out ArtifactBindingRecord? current)
            || current.Kind != expectedKind)
        {
            return false;
        }

        state.Bindings.Remove(instanceId);
        try
        {
            PersistMutation();
        }
        catch
        {
            // Puts back the same record object that was removed, so the entry is restored exactly.
            state.Bindings[instanceId] = current;
            throw;
        }

        return true;
    }

    /// <summary>
    /// First step of a single-use consumption. It records who is using the binding, under which
    /// operation id, and at what time. It refuses a binding that is already consumed or that
    /// already has a pending claim, so at most one operation can hold it at a time.
    /// </summary>
    public bool TryClaimSingleUse(
        string instanceId,
        ArtifactBindingKind expectedKind,
        string operationId,
        string characterId,
        double claimedAtTotalHours)
    {
        if (!IsCanonicalInstanceId(instanceId)
            || !IsCanonicalInstanceId(operationId)
            || string.IsNullOrWhiteSpace(characterId)
            || characterId.Length > 128
            || !double.IsFinite(claimedAtTotalHours)
            || claimedAtTotalHours < 0
            || !state.Bindings.TryGetValue(instanceId, out ArtifactBindingRecord? current)
            || current.Kind != expectedKind
            || !current.SingleUse
            || current.ConsumedAtTotalHours is not null
            || current.PendingUseOperationId is not null)
        {
            return false;
        }

        // The clone is taken before the pending fields change. A failed save then swaps the clone
        // back into the dictionary under the same id.
        var original = CloneRecord(current);
        current.PendingUseOperationId = operationId;
        current.PendingUseCharacterId = characterId;
        current.PendingUseAtTotalHours = claimedAtTotalHours;
        try
        {
            PersistMutation();
        }
        catch
        {
            state.Bindings[instanceId] = original;
            throw;
        }

        return true;
    }

    /// <summary>
    /// Finishes a claim made by TryClaimSingleUse. It succeeds only for the same operation id and
    /// character id, compared as exact ordinal strings.
    /// </summary>
    public bool TryCommitSingleUse(
        string instanceId,
        ArtifactBindingKind expectedKind,
        string operationId,
        string characterId,
        double consumedAtTotalHours)
    {
        if (!IsCanonicalInstanceId(instanceId)
            || !IsCanonicalInstanceId(operationId)
            || string.IsNullOrWhiteSpace(characterId)
            || characterId.Length > 128
            || !double.IsFinite(consumedAtTotalHours)
            || consumedAtTotalHours < 0
            || !state.Bindings.TryGetValue(instanceId, out ArtifactBindingRecord? current)
            || current.Kind != expectedKind
            || !current.SingleUse
            || current.ConsumedAtTotalHours is not null
            || !string.Equals(current.PendingUseOperationId, operationId, StringComparison.Ordinal)
            || !string.Equals(current.PendingUseCharacterId, characterId, StringComparison.Ordinal))
        {
            return false;
        }

        var original = CloneRecord(current);
        // The consumption time never goes earlier than the claim time. For example, a claim at
        // 10.5 committed at 9.0 stores 10.5. If no claim time was stored, the commit time is used
        // as given.
        current.ConsumedAtTotalHours = Math.Max(
            consumedAtTotalHours,
            current.PendingUseAtTotalHours ?? consumedAtTotalHours);
        ClearPendingUse(current);
        try
        {
            PersistMutation();
        }
        catch
        {
            state.Bindings[instanceId] = original;
            throw;
        }

        return true;
    }

    /// <summary>
    /// Abandons a pending claim without consuming the binding, so it can be claimed again. It needs
    /// the same operation and character that made the claim.
    /// </summary>
    public bool TryReleaseSingleUseClaim(
        string instanceId,
        ArtifactBindingKind expectedKind,
        string operationId,
        string characterId)
    {
        if (!IsCanonicalInstanceId(instanceId)
            || !IsCanonicalInstanceId(operationId)
            || string.IsNullOrWhiteSpace(characterId)
            || characterId.Length > 128
            || !state.Bindings.TryGetValue(instanceId, out ArtifactBindingRecord? current)
            || current.Kind != expectedKind
            || !current.SingleUse
            || current.ConsumedAtTotalHours is not null
            || !string.Equals(current.PendingUseOperationId, operationId, StringComparison.Ordinal)
            || !string.Equals(current.PendingUseCharacterId, characterId, StringComparison.Ordinal))
        {
            return false;
        }

        var original = CloneRecord(current);
        ClearPendingUse(current);
        try
        {
            PersistMutation();
        }
        catch
        {
            state.Bindings[instanceId] = original;
            throw;
        }

        return true;
    }

    /// <summary>
    /// Returns true while a single-use binding is consumed or has a pending claim. It returns false
    /// for unknown ids, ids that are not canonical, a kind that does not match, or bindings that
    /// are not single-use.
    /// </summary>
    public bool IsUnavailableForSingleUseReplay(string instanceId, ArtifactBindingKind expectedKind)
        => IsCanonicalInstanceId(instanceId)
           && state.Bindings.TryGetValue(instanceId, out ArtifactBindingRecord? current)
           && current.Kind == expectedKind
           && current.SingleUse
           && (current.ConsumedAtTotalHours is not null || current.PendingUseOperationId is not null);

    /// <summary>
    /// Exceptions from the callback are not caught here. Each caller catches them to roll back its
    /// own change and then rethrows.
    /// </summary>
    private void PersistMutation()
    {
        persistState?.Invoke(state);
    }

    /// <summary>
    /// Rewrites retired RuneLesson definition ids to their current ids and returns how many records
    /// changed. The old ids are kept so that all rewrites can be undone together if the save fails.
    /// </summary>
    public int MigrateSemanticAliases()
    {
        var migrated = new List<(ArtifactBindingRecord Record, string PreviousId)>();
        foreach (ArtifactBindingRecord binding in state.Bindings.Values)
        {
            if (binding.Kind != ArtifactBindingKind.RuneLesson)
            {
                continue;
            }

            string? currentId = binding.DefinitionId switch
            {
                "descriptor:duration.long" => "descriptor:projectile_range.long",
                "action:smelt_item" => "action:heat_item",
                _ => null
            };
            if (currentId is null)
            {
                continue;
            }

            migrated.Add((binding, binding.DefinitionId));
            binding.DefinitionId = currentId;
        }

        // Skips the save when nothing changed, so loading an up-to-date store writes nothing.
        if (migrated.Count == 0)
        {
            return 0;
        }

        try
        {
            PersistMutation();
        }
        catch
        {
            foreach (var (binding, previousId) in migrated)
            {
                binding.DefinitionId = previousId;
            }

            throw;
        }

        return migrated.Count;
    }

    /// <summary>
    /// Removes bindings that fail IsRecordValid, and also bindings that fail IsDefinitionValid when
    /// both content sources are given. It returns the number removed. Each removed id is passed to
    /// the quarantine map with a reason.
    /// </summary>
    public int PruneInvalidBindings(
        MagicAssetCatalog? catalog = null,
        SemanticRegistry? semantics = null)
    {
        if ((catalog is null) != (semantics is null))
        {
            throw new ArgumentException("Artifact content validation requires both the asset catalog and semantic registry.");
        }

        // The ids are copied to an array before any removal, so the dictionary is not changed
        // while it is being enumerated.
        string[] invalidInstanceIds = state.Bindings
            .Where(pair => !IsRecordValid(pair.Key, pair.Value)
                || catalog is not null
                && semantics is not null
                && !IsDefinitionValid(pair.Value, catalog, semantics))
            .Select(pair => pair.Key)
            .ToArray();
        if (invalidInstanceIds.Length == 0)
        {
            return 0;
        }

        Dictionary<string, ArtifactBindingRecord> originalBindings = invalidInstanceIds
            .Where(state.Bindings.ContainsKey)
            .ToDictionary(
                id => id,
                id => CloneRecord(state.Bindings[id]),
                StringComparer.Ordinal);
        // Records each id's earlier quarantine reason, with null meaning there was no entry.
        // Rollback can then delete new entries and restore overwritten ones.
        Dictionary<string, string?> originalQuarantine = invalidInstanceIds
            .ToDictionary(
                id => id,
                id => state.Quarantine.TryGetValue(id, out string? reason) ? reason : null,
                StringComparer.Ordinal);

        foreach (string instanceId in invalidInstanceIds)
        {
            state.Bindings.Remove(instanceId);
            PersistenceHardening.Quarantine(state.Quarantine, instanceId, "semantic-validation-failed");
        }

        try
        {
            PersistMutation();
        }
        catch
        {
            foreach ((string instanceId, ArtifactBindingRecord original) in originalBindings)
            {
                state.Bindings[instanceId] = original;
            }

            foreach ((string instanceId, string? previousReason) in originalQuarantine)
            {
                if (previousReason is null)
                {
                    state.Quarantine.Remove(instanceId);
                }
                else
                {
                    state.Quarantine[instanceId] = previousReason;
                }
            }

            throw;
        }

        return invalidInstanceIds.Length;
    }

    /// <summary>
    /// A binding is valid only when its DiscoveryTier matches the content it names. Tomes must be
    /// enabled catalog entries with the same id and tier. Fragments must also point to a semantic
    /// entry with that tier. Lessons are looked up directly in the semantics registry, and any
    /// other kind is invalid.
    /// </summary>
    public static bool IsDefinitionValid(
        ArtifactBindingRecord binding,
        MagicAssetCatalog catalog,
        SemanticRegistry semantics)
    {
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(semantics);

        return binding.Kind switch
        {
            ArtifactBindingKind.AncientTome => catalog.Tomes.Any(tome =>
                tome.Enabled
                && string.Equals(tome.Id, binding.DefinitionId, StringComparison.Ordinal)
                && tome.DiscoveryTier == binding.DiscoveryTier),
            ArtifactBindingKind.RunicFragment => catalog.Fragments.Any(fragment =>
                fragment.Enabled
                && string.Equals(fragment.Id, binding.DefinitionId, StringComparison.Ordinal)
                && fragment.DiscoveryTier == binding.DiscoveryTier
                && semantics.TryGet(fragment.SemanticId, out SemanticEntry fragmentSemantic)
                && fragmentSemantic.DiscoveryTier == binding.DiscoveryTier),
            ArtifactBindingKind.RuneLesson => semantics.TryGet(
                    binding.DefinitionId,
                    out SemanticEntry lessonSemantic)
                && lessonSemantic.DiscoveryTier == binding.DiscoveryTier,
            _ => false
        };
    }

    /// <summary>
    /// A claim that was never committed or released is treated as consumed, so a lesson whose use
    /// was interrupted cannot be used a second time. The consumption time is the claim time,
    /// floored at 0. A claim at 12 becomes consumed at 12, and a missing time becomes 0.
    /// </summary>
    private void RecoverInterruptedSingleUseClaims()
    {
        var originalRecords = new Dictionary<string, ArtifactBindingRecord>(StringComparer.Ordinal);
        foreach ((string instanceId, ArtifactBindingRecord current) in state.Bindings)
        {
            if (!current.SingleUse
                || current.ConsumedAtTotalHours is not null
                || current.PendingUseOperationId is null)
            {
                continue;
            }

            originalRecords[instanceId] = CloneRecord(current);
            current.ConsumedAtTotalHours = Math.Max(0, current.PendingUseAtTotalHours ?? 0);
            ClearPendingUse(current);
        }

        if (originalRecords.Count == 0)
        {
            return;
        }

        try
        {
            PersistMutation();
        }
        catch
        {
            foreach ((string instanceId, ArtifactBindingRecord original) in originalRecords)
            {
                state.Bindings[instanceId] = original;
            }

            throw;
        }
    }

    private void ValidateStoreShape()
    {
        // Only schema version 3 is accepted. Any other version throws before the data is changed.
        if (state.SchemaVersion != 3)
        {
            throw new InvalidOperationException(
                $"Unsupported artifact binding schema version {state.SchemaVersion}.");
        }

        // Missing dictionaries from stored data are replaced with empty ones, so later code can
        // rely on both being non-null.
        state.Bindings ??= new Dictionary<string, ArtifactBindingRecord>();
        state.Quarantine ??= new Dictionary<string, string>(StringComparer.Ordinal);
        PersistenceHardening.ValidateRegistryCount(
            state.Bindings.Count,
            "Artifact binding registry");
    }

    /// <summary>
    /// Copies every field, including the pending-use and consumption fields, so rollbacks restore
    /// the full single-use state.
    /// </summary>
    private static ArtifactBindingRecord CloneRecord(ArtifactBindingRecord binding)
        => new()
        {
            InstanceId = binding.InstanceId,
            Kind = binding.Kind,
            DefinitionId = binding.DefinitionId,
            DiscoveryTier = binding.DiscoveryTier,
            CreatorCharacterId = binding.CreatorCharacterId,
            SingleUse = binding.SingleUse,
            PendingUseOperationId = binding.PendingUseOperationId,
            PendingUseCharacterId = binding.PendingUseCharacterId,
            PendingUseAtTotalHours = binding.PendingUseAtTotalHours,
            ConsumedAtTotalHours = binding.ConsumedAtTotalHours
        };

    private static void ClearPendingUse(ArtifactBindingRecord binding)
    {
        binding.PendingUseOperationId = null;
        binding.PendingUseCharacterId = null;
        binding.PendingUseAtTotalHours = null;
    }

    /// <summary>
    /// Accepts only the 32-digit "N" format that round-trips exactly. Guid.ToString("N") writes
    /// lowercase with no dashes, so an id that contains uppercase hex digits or dashes is rejected.
    /// </summary>
    public static bool IsCanonicalInstanceId(string instanceId)
        => Guid.TryParseExact(instanceId, "N", out Guid parsed)
           && string.Equals(parsed.ToString("N"), instanceId, StringComparison.Ordinal);
}
