using RunicMagic.Casting.Model;
using RunicMagic.Core;
using RunicMagic.Discovery.Services;
using RunicMagic.Language.SpellSyntax;
using RunicMagic.Magic.Model;
using RunicMagic.WrittenSpells.Model;

namespace RunicMagic.WrittenSpells.Services;

/// <summary>
/// Owns durable immutable capabilities behind written source inputs.
/// Runtimes may cache materializations in items and log entries, but consumes
/// the canonical binding here so copied relics/editions cannot create fresh charges.
/// </summary>
public sealed class WrittenSpellBindingRegistry
{
    private readonly WrittenSpellBindingStoreState state;
    private readonly SpellCodec spellCodec;
    private readonly CharacterKnowledgeService knowledge;
    private readonly Action<WrittenSpellBindingStoreState>? persistState;

    public WrittenSpellBindingRegistry(
        WrittenSpellBindingStoreState state,
        SpellCodec spellCodec,
        CharacterKnowledgeService knowledge,
        Action<WrittenSpellBindingStoreState>? persistState = null)
    {
        this.state = state ?? throw new ArgumentNullException(nameof(state));
        this.spellCodec = spellCodec ?? throw new ArgumentNullException(nameof(spellCodec));
        this.knowledge = knowledge ?? throw new ArgumentNullException(nameof(knowledge));
        this.persistState = persistState;
        ValidateStoreShape();
        RecoverInterruptedConsumptionClaims();
    }

    public WrittenSpellBindingStoreState State => state;

    public WrittenSpellBindingCreateResult TryCreate(
        string? creatorCharacterId,
        CastSourceProfileKind sourceKind,
        string? inscriptionText,
        double createdAtTotalHours)
    {
        var normalizedInscription = NormalizeInscription(inscriptionText);
        // The inscription is measured after whitespace is collapsed, so padding cannot push it
        // over or under the 4096-character limit.
        if (normalizedInscription.Length == 0 || normalizedInscription.Length > 4096 ||
            !double.IsFinite(createdAtTotalHours) || createdAtTotalHours < 0)
        {
            return new WrittenSpellBindingCreateResult(WrittenSpellBindingCreateStatus.InvalidRequest, null);
        }
        // Creation fails once 250000 bindings exist. Existing bindings can still be read, consumed
        // and pruned.
        if (state.Bindings.Count >= RunicHardLimits.MaximumRegistryEntries)
        {
            return new WrittenSpellBindingCreateResult(
                WrittenSpellBindingCreateStatus.InvalidRequest,
                null,
                "The written-spell binding registry has reached its safety capacity.");
        }

        CastSourceProfile sourceProfile;
        try { sourceProfile = CastSourceProfiles.Get(sourceKind); }
        catch (ArgumentOutOfRangeException)
        {
            return new WrittenSpellBindingCreateResult(WrittenSpellBindingCreateStatus.UnsupportedSource, null);
        }
        if (!sourceProfile.UsesWrittenSpellBinding)
        {
            return new WrittenSpellBindingCreateResult(WrittenSpellBindingCreateStatus.UnsupportedSource, null);
        }
        var normalizedCreator = NormalizeCreator(creatorCharacterId);
        if (sourceProfile.Authority == InscriptionAuthorityKind.PlayerWritten)
        {
            // Player-authored material must retain a durable creator until the relic/page is destroyed.
            if (string.IsNullOrWhiteSpace(normalizedCreator) || normalizedCreator!.Length > 160)
            {
                return new WrittenSpellBindingCreateResult(WrittenSpellBindingCreateStatus.InvalidRequest, null);
            }
        }
        else if (sourceProfile.Authority == InscriptionAuthorityKind.ServerDefined)
        {
            // Shared sacred instances are not attributed to a casting character.
            normalizedCreator = null;
        }
        else
        {
            return new WrittenSpellBindingCreateResult(WrittenSpellBindingCreateStatus.UnsupportedSource, null);
        }

        var parse = spellCodec.Parse(normalizedInscription);
        if (!parse.Success || parse.Spell is null)
        {
            return new WrittenSpellBindingCreateResult(WrittenSpellBindingCreateStatus.ParseRejected, null, parse.Detail);
        }

        if (sourceProfile.KnowledgePolicy == CastKnowledgePolicyKind.RequireAllWrittenTokensKnown)
        {
            // Knowledge-gated profiles need a creator to check against. A server-defined profile
            // that also required vocabulary would always be rejected here, because its creator was
            // nulled above.
            if (normalizedCreator is null)
            {
                return new WrittenSpellBindingCreateResult(WrittenSpellBindingCreateStatus.InvalidRequest, null);
            }
            var knowledgeCheck = knowledge.CheckKnownTokens(normalizedCreator, normalizedInscription);
            if (!knowledgeCheck.Allowed)
            {
                return new WrittenSpellBindingCreateResult(
                    WrittenSpellBindingCreateStatus.KnowledgeRejected,
                    null);
            }
        }

        // IDs are always produced in canonical "N" form, so they pass IsCanonicalBindingId.
        var id = Guid.NewGuid().ToString("N");
        var record = new WrittenSpellBindingRecord
        {
            BindingId = id,
            SourceKind = sourceKind,
            // Creator identities are display/attribution signatures, not capability
            // secrets. Knowledge was verified above against the current account/character.
            CreatorCharacterId = normalizedCreator,
            InscriptionText = normalizedInscription,
            CanonicalFingerprint = WrittenSpellFingerprint.Create(parse.Spell),
            CreatedAtTotalHours = createdAtTotalHours,
            ConsumedAtTotalHours = null
        };
        // The record is added before persisting so the saved state includes it. If persisting
        // fails, the insertion is undone and the exception propagates.
        state.Bindings.Add(id, record);
        try { PersistMutation(); }
        catch
        {
            state.Bindings.Remove(id);
            throw;
        }
        return new WrittenSpellBindingCreateResult(WrittenSpellBindingCreateStatus.Success, record);
    }

    public bool TryGet(string? bindingId, out WrittenSpellBindingRecord? binding)
        => state.Bindings.TryGetValue(bindingId, out binding);

    public bool IsTrustedSource(
        string? bindingId,
        CastSourceProfileKind sourceKind,
        string? inscriptionText,
        Spell? parsedSpell)
    {
        // A non-canonical ID is rejected before the lookup, even if a record was somehow stored
        // under that spelling.
        if (!IsCanonicalBindingId(bindingId) ||
            !TryGet(bindingId, out var binding) ||
            binding is null ||
            binding.SourceKind != sourceKind ||
            // The codec is suffix-tolerant, so an overwritten book page with the
            // same first line must never inherit a previous valid record's signature.
            !string.Equals(binding.InscriptionText, NormalizeInscription(inscriptionText), StringComparison.Ordinal))
        {
            return false;
        }

        CastSourceProfile sourceProfile;
        try { sourceProfile = CastSourceProfiles.Get(sourceKind); }
        catch (ArgumentOutOfRangeException) { return false; }
        if (!sourceProfile.UsesWrittenSpellBinding)
        {
            return false;
        }

        // One-shot single-copy relics must not reward offline item-copy replay
        // by ignoring a previously persisted consumption timestamp.
        // Multi-copy books are supported character resources/templates; their
        // shared IDs are deliberately not offline-duplicate guarded by this entry point.
        if (sourceProfile.ConsumptionPolicy == CastConsumptionPolicyKind.ConsumeOnSuccessfulCast &&
            (binding.ConsumedAtTotalHours.HasValue || binding.PendingConsumptionOperationId is not null))
        {
            return false;
        }

        // The fingerprint of the spell the caller parsed must equal the one minted at creation. A
        // null parsedSpell is passed through to the fingerprint helper unchanged.
        var fingerprint = WrittenSpellFingerprint.Create(parsedSpell);
        return string.Equals(binding.CanonicalFingerprint, fingerprint, StringComparison.Ordinal);
    }

    /// <summary>
    /// Removes a minted record only if no consuming cast has resolved it. This
    /// supports caster-rejected writes without allowing a partly-loaded item
    /// identity to erase a capability that still exists or has spent charges.
    /// </summary>
    public bool TryRemoveUnconsumed(string? bindingId, CastSourceProfileKind sourceKind)
    {
        // Dictionary removal is the last condition, so it only runs once every other check has
        // passed.
        if (!IsCanonicalBindingId(bindingId) ||
            !TryGet(bindingId, out var binding) ||
            binding is null ||
            binding.SourceKind != sourceKind ||
            binding.ConsumedAtTotalHours.HasValue ||
            binding.PendingConsumptionOperationId is not null ||
            !state.Bindings.Remove(bindingId!))
        {
            return false;
        }

        try { PersistMutation(); }
        catch
        {
            // If persistence fails, the same record instance is reinserted under its ID.
            state.Bindings[bindingId!] = binding;
            throw;
        }
        return true;
    }

    /// <summary>
    /// Temporarily reserves a one-shot binding while a purpose-specific side
    /// effect (for example instrument prepayment) is attempted. Runtimes must not
    /// perform irreversible player-visible work before this reservation succeeds.
    /// A successful caller must commit or release the exact stable operation ID.
    /// </summary>
    public bool TryClaimConsumption(
        string? bindingId,
        CastSourceProfileKind sourceKind,
        string operationId,
        double claimedAtTotalHours)
    {
        // Operation IDs use the same canonical 32-character Guid "N" form as binding IDs, so they
        // compare ordinally without case or format aliasing.
        if (!double.IsFinite(claimedAtTotalHours) || claimedAtTotalHours < 0 ||
            !IsCanonicalBindingId(bindingId) ||
            !IsCanonicalBindingId(operationId) ||
            !TryGet(bindingId, out var binding) ||
            binding is null ||
            binding.SourceKind != sourceKind ||
            binding.ConsumedAtTotalHours.HasValue ||
            binding.PendingConsumptionOperationId is not null ||
            !CastSourceProfiles.TryGet(sourceKind, out var sourceProfile) ||
            sourceProfile is null ||
            sourceProfile.ConsumptionPolicy != CastConsumptionPolicyKind.ConsumeOnSuccessfulCast)
        {
            return false;
        }
        // Claims, commits and releases mutate the live record and then restore a detached clone if
        // persistence throws. Callers therefore never see a half-applied reservation.
        var previous = CloneRecord(binding);
        binding.PendingConsumptionOperationId = operationId;
        binding.PendingConsumptionAtTotalHours = claimedAtTotalHours;
        try { PersistMutation(); }
        catch
        {
            // On a failed save the whole record is replaced by the snapshot rather than having
            // individual fields reverted.
            state.Bindings[bindingId!] = previous;
            throw;
        }
        return true;
    }

    /// <summary>
    /// Finalizes only the operation that reserved this binding. Recalculating the
    /// reservation operation IDs from detached clones must not erase the committed
    /// timestamp, which is the anti-replay state the effect will read next.
    /// </summary>
    public bool TryCommitConsumption(
        string? bindingId,
        CastSourceProfileKind sourceKind,
        string operationId,
        double consumedAtTotalHours)
    {
        if (!double.IsFinite(consumedAtTotalHours) || consumedAtTotalHours < 0 ||
            !IsCanonicalBindingId(bindingId) ||
            !IsCanonicalBindingId(operationId) ||
            !TryGet(bindingId, out var binding) ||
            binding is null ||
            binding.SourceKind != sourceKind ||
            binding.ConsumedAtTotalHours.HasValue ||
            !string.Equals(binding.PendingConsumptionOperationId, operationId, StringComparison.Ordinal))
        {
            return false;
        }

        var previous = CloneRecord(binding);
        // The committed time is never earlier than the reservation time. For example, a claim at
        // 120.5 hours followed by a commit reporting 118.0 records 120.5.
        binding.ConsumedAtTotalHours = Math.Max(
            consumedAtTotalHours,
            binding.PendingConsumptionAtTotalHours ?? binding.CreatedAtTotalHours);
        binding.PendingConsumptionOperationId = null;
        binding.PendingConsumptionAtTotalHours = null;
        try { PersistMutation(); }
        catch
        {
            state.Bindings[bindingId!] = previous;
            throw;
        }
        return true;
    }

    /// <summary>
    /// Clears only the specific operation's advisory reservation. This allows an
    /// unrelated caster rejection or a subsequent in-memory retry to continue
    /// while an older owner can no longer overwrite the committed consumption.
    /// </summary>
    public bool TryReleaseConsumptionClaim(
        string? bindingId,
        CastSourceProfileKind sourceKind,
        string operationId)
    {
        if (!IsCanonicalBindingId(bindingId) ||
            !IsCanonicalBindingId(operationId) ||
            !TryGet(bindingId, out var binding) ||
            binding is null ||
            binding.SourceKind != sourceKind ||
            binding.ConsumedAtTotalHours.HasValue ||
            !string.Equals(binding.PendingConsumptionOperationId, operationId, StringComparison.Ordinal))
        {
            return false;
        }
        var previous = CloneRecord(binding);
        binding.PendingConsumptionOperationId = null;
        binding.PendingConsumptionAtTotalHours = null;
        try { PersistMutation(); }
        catch
        {
            state.Bindings[bindingId!] = previous;
            throw;
        }
        return true;
    }

    /// <summary>
    /// A pending reservation is still a valid one-shot. Returning it to usable
    /// only after final saturation rejection would let a retry succeed later.
    /// </summary>
    public bool IsUnavailableForReplay(string? bindingId, CastSourceProfileKind sourceKind)
        => IsCanonicalBindingId(bindingId) &&
           TryGet(bindingId, out var binding) &&
           binding is not null &&
           binding.SourceKind == sourceKind &&
           (binding.ConsumedAtTotalHours.HasValue || binding.PendingConsumptionOperationId is not null);

    /// <summary>
    /// Converts the short-lived 0.0.1-alpha.18 python/LRP alias to the canonical
    /// destination modifier. Current codec spelling remains unchanged.
    /// </summary>
    public int MigrateSemanticAliases()
    {
        var previous = new List<(WrittenSpellBindingRecord Binding, string Fingerprint)>();
        var migrated = 0;
        foreach (var binding in state.Bindings.Values)
        {
            var normalizedInscription = NormalizeInscription(binding.InscriptionText);
            var parse = spellCodec.Parse(normalizedInscription);
            if (!parse.Success || parse.Spell is null)
            {
                // Inscriptions that no longer parse are left untouched here; PruneInvalidBindings
                // is what quarantines them.
                continue;
            }
            var canonicalFingerprint = WrittenSpellFingerprint.Create(parse.Spell);
            if (string.Equals(binding.CanonicalFingerprint, canonicalFingerprint, StringComparison.Ordinal))
            {
                continue;
            }

            // Only exact alpha.18 projections may migrate. This intentionally
            // does not restore the old merchant template or older destination
            // semantics, which alpha.25 deprecated with a manual repair path.
            var migratesFromLegacyLongRange = false;
            // Tries the long-range alias alone, the heat-item alias alone, then both together. The
            // stored fingerprint only has to match one projection for the record to migrate.
            foreach (var (legacyLongRange, legacyHeatItem) in new[] {
                (true, false), (false, true), (true, true) })
            {
                var legacySpell = CreateLegacyAliasSpell(parse.Spell, legacyLongRange, legacyHeatItem);
                var legacyFingerprint = WrittenSpellFingerprint.Create(legacySpell);
                if (string.Equals(
                        binding.CanonicalFingerprint,
                        legacyFingerprint,
                        StringComparison.Ordinal))
                {
                    migratesFromLegacyLongRange = true;
                    break;
                }
            }
            if (!migratesFromLegacyLongRange)
            {
                continue;
            }

            // The old fingerprint is remembered before it is overwritten, so a persistence failure
            // can put every migrated record back the way it was.
            previous.Add((binding, binding.CanonicalFingerprint));
            binding.CanonicalFingerprint = canonicalFingerprint;
            migrated++;
        }
        if (migrated > 0)
        {
            try { PersistMutation(); }
            catch
            {
                // Rollback restores only the fingerprints, since that is the only field this
                // migration changes.
                foreach (var (binding, fingerprint) in previous) binding.CanonicalFingerprint = fingerprint;
                throw;
            }
        }
        return migrated;
    }

    private static Spell CreateLegacyAliasSpell(
        Spell spell,
        bool legacyLongRange,
        bool legacyHeatItem)
        => new(
            spell.SubjectId,
            spell.Effects.Select(effect => new SpellEffect(
                legacyHeatItem && string.Equals(
                    effect.ActionId,
                    "action:heat_item",
                    StringComparison.Ordinal)
                    ? "action:smelt_item"
                    : effect.ActionId,
                effect.DescriptorIds.Select(descriptorId => legacyLongRange &&
                    string.Equals(descriptorId, "descriptor:projectile_range.long", StringComparison.Ordinal)
                        ? "descriptor:duration.long"
                        : descriptorId))));

    public int PruneInvalidBindings()
    {
        var invalidIds = state.Bindings
            .Where(pair => !IsRecordValid(pair.Key, pair.Value))
            .Select(pair => pair.Key)
            .ToArray();
        return QuarantineBindings(invalidIds, "semantic-validation-failed");
    }

    /// <summary>
    /// Quarantines only player-authored page rows that are no longer referenced
    /// by any saved book item or sparse page overlay. Shared relic bindings and
    /// corrupt referenced page rows deliberately remain fail-closed for repair.
    /// </summary>
    public int PruneOrphanedBookPageBindings(IReadOnlySet<string> referencedBindingIds)
    {
        ArgumentNullException.ThrowIfNull(referencedBindingIds);
        // Only book-page rows are candidates; every other source kind is kept even if
        // unreferenced. An empty reference set quarantines every book-page binding.
        string[] orphanedIds = state.Bindings
            .Where(pair => pair.Value is { SourceKind: CastSourceProfileKind.PlayerWrittenBookPage } &&
                           !referencedBindingIds.Contains(pair.Key))
            .Select(pair => pair.Key)
            .ToArray();
        return QuarantineBindings(orphanedIds, "orphan-book-page-binding");
    }

    private void RecoverInterruptedConsumptionClaims()
    {
        var recovered = new Dictionary<string, WrittenSpellBindingRecord>(StringComparer.Ordinal);
        foreach (var (bindingId, binding) in state.Bindings)
        {
            // A previous process may crash between reservation and atomic commit.
            // Do not guess success: failing closed is safer than preserving an
            // unbounded path where the side effect happened but persistence lost
            // both the item update and consumption timestamp.
            if (binding.ConsumedAtTotalHours is null && binding.PendingConsumptionOperationId is not null)
            {
                // Clones are taken before mutation so that a failed save can restore the exact
                // pre-recovery records, including their pending reservations.
                recovered[bindingId] = CloneRecord(binding);
                // Recovery treats an interrupted reservation as spent. With a claim at 42.0 and
                // creation at 40.0, the binding is stamped consumed at 42.0. With no reservation
                // time, it falls back to the creation time.
                binding.ConsumedAtTotalHours = Math.Max(
                    binding.CreatedAtTotalHours,
                    binding.PendingConsumptionAtTotalHours ?? binding.CreatedAtTotalHours);
                binding.PendingConsumptionOperationId = null;
                binding.PendingConsumptionAtTotalHours = null;
            }
        }
        if (recovered.Count == 0)
        {
            return;
        }

        try { PersistMutation(); }
        catch
        {
            foreach (var (bindingId, binding) in recovered)
            {
                // The clones replace the live records, which were mutated in place during the
                // loop.
                state.Bindings[bindingId] = binding;
            }
            throw;
        }
    }

    private int QuarantineBindings(IEnumerable<string> bindingIds, string reason)
    {
        // Duplicate ids are collapsed so that each binding is removed and quarantined once, and
        // the returned count matches the distinct ids affected.
        var affectedIds = bindingIds.Distinct(StringComparer.Ordinal).ToArray();
        // An empty request returns 0 without persisting anything.
        if (affectedIds.Length == 0) return 0;
        // Only ids that exist in Bindings get a snapshot. Ids that are referenced but absent are
        // still quarantined, and on rollback they are simply not re-added.
        var previous = affectedIds
            .Where(state.Bindings.ContainsKey)
            .ToDictionary(id => id, id => CloneRecord(state.Bindings[id]), StringComparer.Ordinal);
        // Any earlier quarantine reason is recorded per id, with null meaning none, so rollback
        // can either restore the old reason or delete the entry added here.
        var previousQuarantine = affectedIds.ToDictionary(
            id => id,
            id => state.Quarantine.TryGetValue(id, out var reason) ? reason : null,
            StringComparer.Ordinal);
        foreach (var bindingId in affectedIds)
        {
            state.Bindings.Remove(bindingId);
            PersistenceHardening.Quarantine(state.Quarantine, bindingId, reason);
        }
        try { PersistMutation(); }
        catch
        {
            foreach (var pair in previous) state.Bindings[pair.Key] = pair.Value;
            foreach (var pair in previousQuarantine)
            {
                if (pair.Value is null) state.Quarantine.Remove(pair.Key);
                else state.Quarantine[pair.Key] = pair.Value;
            }
            throw;
        }
        return affectedIds.Length;
    }

    private static WrittenSpellBindingRecord CloneRecord(WrittenSpellBindingRecord binding)
        => new()
        {
            BindingId = binding.BindingId,
            SourceKind = binding.SourceKind,
            CreatorCharacterId = binding.CreatorCharacterId,
            InscriptionText = binding.InscriptionText,
            CanonicalFingerprint = binding.CanonicalFingerprint,
            CreatedAtTotalHours = binding.CreatedAtTotalHours,
            ConsumedAtTotalHours = binding.ConsumedAtTotalHours,
            PendingConsumptionOperationId = binding.PendingConsumptionOperationId,
            PendingConsumptionAtTotalHours = binding.PendingConsumptionAtTotalHours
        };

    /// <summary>
    /// With no persistence callback, mutations stay in memory only and the rollback paths never
    /// run.
    /// </summary>
    private void PersistMutation() => persistState?.Invoke(state);

    public static bool IsCanonicalBindingId(string? bindingId)
    {
        // N is Guid.ToString("N"), not a generic lower-hex check: hyphens,
        // uppercase, padding, sign, and non-culture-invariant hex forms would
        // otherwise create distinct capabilities with the same parsed Guid.
        return Guid.TryParseExact(bindingId, "N", out var parsed) &&
               string.Equals(parsed.ToString("N"), bindingId, StringComparison.Ordinal);
    }

    private bool IsRecordValid(string bindingId, WrittenSpellBindingRecord? binding)
    {
        // The dictionary key must equal the record's own BindingId, so a row cannot be reached
        // through one ID while claiming another.
        if (binding is null || !IsCanonicalBindingId(bindingId) || !string.Equals(bindingId, binding.BindingId, StringComparison.Ordinal) ||
            !double.IsFinite(binding.CreatedAtTotalHours) || binding.CreatedAtTotalHours < 0 ||
            !WrittenSpellFingerprint.IsCanonical(binding.CanonicalFingerprint))
        {
            return false;
        }

        CastSourceProfile sourceProfile;
        try { sourceProfile = CastSourceProfiles.Get(binding.SourceKind); }
        catch (ArgumentOutOfRangeException) { return false; }

        if (!sourceProfile.UsesWrittenSpellBinding)
        {
            return false;
        }
        if (sourceProfile.Authority == InscriptionAuthorityKind.PlayerWritten)
        {
            if (string.IsNullOrWhiteSpace(binding.CreatorCharacterId) ||
                binding.CreatorCharacterId!.Length > 160)
            {
                return false;
            }
        }
        else if (sourceProfile.Authority == InscriptionAuthorityKind.ServerDefined)
        {
            // Server-defined bindings must not carry any creator. An empty string is accepted
            // because it counts as no creator.
            if (!string.IsNullOrEmpty(binding.CreatorCharacterId))
            {
                return false;
            }
        }
        else
        {
            return false;
        }
        // A consumed timestamp is only legal on consume-on-cast profiles and may not be earlier
        // than creation.
        if (binding.ConsumedAtTotalHours.HasValue &&
            (!double.IsFinite(binding.ConsumedAtTotalHours.Value) ||
             binding.ConsumedAtTotalHours.Value < binding.CreatedAtTotalHours ||
             sourceProfile.ConsumptionPolicy != CastConsumptionPolicyKind.ConsumeOnSuccessfulCast))
        {
            return false;
        }
        // A consumed binding is itself a durable one-shot. Retaining a stale
        // reservation after consumption would make recovery semantics ambiguous.
        if (binding.PendingConsumptionOperationId is { } pendingOperationId &&
            (binding.ConsumedAtTotalHours.HasValue ||
             sourceProfile.ConsumptionPolicy != CastConsumptionPolicyKind.ConsumeOnSuccessfulCast ||
             !IsCanonicalBindingId(pendingOperationId) ||
             binding.PendingConsumptionAtTotalHours is not { } pendingAt ||
             !double.IsFinite(pendingAt) || pendingAt < binding.CreatedAtTotalHours))
        {
            return false;
        }
        // A reservation time without an operation ID is treated as corrupt, not as an idle
        // reservation.
        if (binding.PendingConsumptionOperationId is null && binding.PendingConsumptionAtTotalHours.HasValue)
        {
            return false;
        }

        var normalized = NormalizeInscription(binding.InscriptionText);
        // The stored text must already be in normalized form. Otherwise the ordinal comparison in
        // IsTrustedSource could never match it.
        if (normalized.Length == 0 || normalized.Length > 4096 || !string.Equals(binding.InscriptionText, normalized, StringComparison.Ordinal))
        {
            return false;
        }

        var parse = spellCodec.Parse(normalized);
        return parse.Success && parse.Spell is not null &&
            string.Equals(
                WrittenSpellFingerprint.Create(parse.Spell),
                binding.CanonicalFingerprint,
                StringComparison.Ordinal);
    }

    private void ValidateStoreShape()
    {
        // Only schema version 4 is accepted. Any other version throws before recovery can rewrite
        // the store.
        if (state.SchemaVersion != 4)
        {
            throw new InvalidOperationException(
                $"Unsupported written spell binding schema version {state.SchemaVersion}.");
        }
        // Null collections from deserialization are replaced with empty ones. Note that Bindings
        // gets the default string comparer, not an explicit ordinal one.
        state.Bindings ??= new Dictionary<string, WrittenSpellBindingRecord>();
        state.Quarantine ??= new Dictionary<string, string>(StringComparer.Ordinal);
        PersistenceHardening.ValidateRegistryCount(state.Bindings.Count, "Written spell binding registry");
    }

    private static string NormalizeInscription(string? inscriptionText)
        => string.Join(
            ' ',
            (inscriptionText ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    private static string? NormalizeCreator(string? creatorCharacterId)
    {
        // A creator made only of whitespace becomes null, so it is treated as absent rather than
        // as an empty identity.
        var normalized = creatorCharacterId?.Trim() ?? string.Empty;
        return normalized.Length == 0 ? null : normalized;
    }

}
