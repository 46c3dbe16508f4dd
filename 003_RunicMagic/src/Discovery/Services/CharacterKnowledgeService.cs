/*
 * Keeps per-character magical knowledge in a shared store: the semantic components each character
 * has encountered, the spell texts they observed, a discovery history keyed by discovery ID, guide
 * unlocks and free-text research notes. Every grant (tome, fragment, inscription, observed cast,
 * teaching, administrative) validates its input and resolves token text through the lexicon and
 * semantic registry. Each one then reaches ApplyDiscovery, which records a discovery ID at most
 * once. Writes change the cached character and then call the optional persist callback; if that
 * throws, the cached entry is swapped for a deep clone taken before the change and the exception
 * is rethrown. The constructor checks the whole store, and the static migrate and prune helpers
 * repair stored data against the active language.
 */
using System.Collections.Generic;
using System.Linq;
using RunicMagic.Core;
using RunicMagic.Discovery.Model;
using RunicMagic.Language.Model;
using RunicMagic.Language.SpellSyntax;
using RunicMagic.Magic.Model;
using RunicMagic.Magic.Semantics;

namespace RunicMagic.Discovery.Services;

/// <summary>
/// Instances are not locked, so every caller shares and mutates the same store object and the
/// character records inside it.
/// </summary>
public sealed class CharacterKnowledgeService
{
    /// <summary>
    /// Live store whose Characters map is both the in-memory cache and the source handed to
    /// persistence; rollbacks replace entries in this map.
    /// </summary>
    private readonly CharacterKnowledgeStoreState store;
    private readonly SemanticRegistry semantics;
    private readonly WorldLexicon lexicon;
    private readonly SpellCodec spellCodec;
    /// <summary>
    /// Optional durability hook that receives the live character after each mutation. When it is
    /// null, PersistMutation does nothing and changes stay in memory only.
    /// </summary>
    private readonly System.Action<CharacterMagicKnowledgeState> persistCharacter;

    public CharacterKnowledgeService(
        CharacterKnowledgeStoreState store,
        SemanticRegistry semantics,
        WorldLexicon lexicon,
        SpellCodec spellCodec,
        System.Action<CharacterMagicKnowledgeState> persistCharacter = null)
    {
        this.store = store;
        this.semantics = semantics;
        this.lexicon = lexicon;
        this.spellCodec = spellCodec;
        this.persistCharacter = persistCharacter;
        // Validation runs last, after all collaborators are assigned, because it needs the
        // registry, lexicon and codec to check stored IDs and spell texts. A store that breaks any
        // rule makes construction throw InvalidOperationException.
        ValidateStore();
    }

    /// <summary>
    /// Exposes the live store, not a copy, so outside changes bypass the checks and rollback done
    /// here.
    /// </summary>
    public CharacterKnowledgeStoreState Store => store;

    /// <summary>
    /// Because this is static, it can run on a store before a service is built over it, so
    /// ValidateStore then sees the renamed IDs. It returns the total number of dictionary entries
    /// moved or dropped across all characters.
    /// </summary>
    public static int MigrateSemanticAliases(CharacterKnowledgeStoreState store)
    {
        var repairedRecords = 0;
        // A store with no character map has nothing to repair; the constructor rejects such a
        // store separately.
        if (store.Characters is null) return repairedRecords;

        foreach (var character in store.Characters.Values)
        {
            repairedRecords += MigrateSemanticAlias(character, "descriptor:duration.long", "descriptor:projectile_range.long");
            repairedRecords += MigrateSemanticAlias(character, "action:smelt_item", "action:heat_item");
        }

        return repairedRecords;
    }

    /// <summary>
    /// Renames one legacy key in EncounteredComponents and ResearchEntries. If the current key
    /// already exists, that record wins and the legacy record is discarded. Either way the legacy
    /// key is gone and the count rises by one per dictionary. Example: a character holding both
    /// "action:smelt_item" and "action:heat_item" components loses the first and the method returns
    /// 1 for that dictionary.
    /// </summary>
    private static int MigrateSemanticAlias(
        CharacterMagicKnowledgeState character,
        string legacySemanticId,
        string currentSemanticId)
    {
        var repairedRecords = 0;

        if (character.EncounteredComponents is not null &&
            character.EncounteredComponents.TryGetValue(legacySemanticId, out var legacyComponent))
        {
            character.EncounteredComponents.Remove(legacySemanticId);
            if (!character.EncounteredComponents.ContainsKey(currentSemanticId))
            {
                // The record's own SemanticId is rewritten as well, because ValidateStore requires
                // every key to equal its record's SemanticId.
                legacyComponent.SemanticId = currentSemanticId;
                character.EncounteredComponents.Add(currentSemanticId, legacyComponent);
            }

            repairedRecords++;
        }

        if (character.ResearchEntries is not null &&
            character.ResearchEntries.TryGetValue(legacySemanticId, out var legacyResearchEntry))
        {
            character.ResearchEntries.Remove(legacySemanticId);
            if (!character.ResearchEntries.ContainsKey(currentSemanticId))
            {
                legacyResearchEntry.SemanticId = currentSemanticId;
                character.ResearchEntries.Add(currentSemanticId, legacyResearchEntry);
            }

            repairedRecords++;
        }

        return repairedRecords;
    }

    /// <summary>
    /// Removes data that the active language no longer supports, then recomputes discovery
    /// summaries so ValidateStore's consistency checks pass. Characters with any null collection
    /// are skipped untouched. DiscoveryHistory records themselves are never removed.
    /// </summary>
    public static int PruneInactiveData(
        CharacterKnowledgeStoreState store,
        SemanticRegistry semantics,
        WorldLexicon lexicon,
        SpellCodec spellCodec)
    {
        var prunedRecords = 0;
        if (store.Characters is null) return prunedRecords;

        foreach (var character in store.Characters.Values)
        {
            if (character.EncounteredComponents is null ||
                character.ObservedSpells is null ||
                character.DiscoveryHistory is null ||
                character.ResearchEntries is null)
            {
                continue;
            }

            // Each key list is copied with ToArray before the loop, because removing entries while
            // enumerating the dictionary's live Keys would throw.
            foreach (var id in character.EncounteredComponents.Keys
                .Where(id => !semantics.TryGet(id, out _) || !lexicon.TryGetToken(id, out _))
                .ToArray())
            {
                if (character.EncounteredComponents.Remove(id)) prunedRecords++;
                // A research note for a dropped component goes with it. Only the component removal
                // is counted, so this removal does not add to the total.
                character.ResearchEntries.Remove(id);
            }

            // Catches notes left behind for other reasons: a note whose component is absent, or
            // whose ID is unknown to the registry or the lexicon.
            foreach (var id in character.ResearchEntries.Keys
                .Where(id => !character.EncounteredComponents.ContainsKey(id) ||
                    !semantics.TryGet(id, out _) ||
                    !lexicon.TryGetToken(id, out _))
                .ToArray())
            {
                if (character.ResearchEntries.Remove(id)) prunedRecords++;
            }

            // Observed spells are kept only if their stored text still parses under the current
            // codec.
            foreach (var id in character.ObservedSpells
                .Where(pair => !spellCodec.Parse(pair.Value.TokenText).Success)
                .Select(pair => pair.Key)
                .ToArray())
            {
                if (character.ObservedSpells.Remove(id)) prunedRecords++;
            }

            // Resets each history summary from the evidence that survived pruning. Example: if
            // discovery "d1" first granted three components and one was pruned, NewComponentCount
            // becomes 2. AddedObservation turns false if the "d1" observation was removed.
            foreach (var (discoveryId, record) in character.DiscoveryHistory)
            {
                record.NewComponentCount = character.EncounteredComponents.Values.Count(component =>
                    string.Equals(component.FirstDiscoveryId, discoveryId, System.StringComparison.Ordinal));
                record.AddedObservation = character.ObservedSpells.ContainsKey(discoveryId);
            }
        }

        return prunedRecords;
    }

    /// <summary>
    /// Returns the cached character or creates an empty one. A creation is persisted at once, so
    /// any caller that reads through this method can cause a write. It throws ArgumentException for
    /// a blank or over-long ID.
    /// </summary>
    public CharacterMagicKnowledgeState GetOrCreate(string characterId)
    {
        ValidateIdentifier(characterId, nameof(characterId));
        if (!store.Characters.TryGetValue(characterId, out var character))
        {
            // The limit is checked only when a new character would be added; existing characters
            // are still returned once the store is full.
            if (store.Characters.Count >= RunicHardLimits.MaximumKnowledgeCharacters)
                throw new System.InvalidOperationException("RunicMagic character knowledge registry reached its hard character limit.");

            character = new CharacterMagicKnowledgeState { CharacterId = characterId };
            store.Characters.Add(characterId, character);
            try { PersistMutation(characterId); }
            catch
            {
                // No durable record exists yet, so the lazy character must not
                // linger in cache and make the next operation appear durable.
                store.Characters.Remove(characterId);
                throw;
            }
        }

        return character;
    }

    /// <summary>
    /// Read-only probe. It never creates a character, and it returns false for an unknown character
    /// rather than throwing.
    /// </summary>
    public bool HasEncountered(string characterId, string semanticId)
    {
        return store.Characters.TryGetValue(characterId, out var character) && character.EncounteredComponents.ContainsKey(semanticId);
    }

    /// <summary>
    /// Linear scan over the character's history, comparing source IDs with ordinal, case-sensitive
    /// equality.
    /// </summary>
    public bool HasDiscoveredSource(string characterId, string sourceId)
    {
        return store.Characters.TryGetValue(characterId, out var character) &&
            character.DiscoveryHistory.Values.Any(record => string.Equals(record.SourceId, sourceId, System.StringComparison.Ordinal));
    }

    /// <summary>
    /// Goes through GetOrCreate, so asking for an unknown character's journal creates and persists
    /// an empty record for it and then returns an empty list.
    /// </summary>
    public IReadOnlyList<ResearchJournalEntryView> GetResearchJournal(string characterId)
    {
        var character = GetOrCreate(characterId);
        return character.EncounteredComponents.Values
            .Select(record =>
            {
                // Every encountered component must still map to a token; ValidateStore and
                // PruneInactiveData enforce this, so a miss here means the lexicon changed after
                // loading.
                if (!lexicon.TryGetToken(record.SemanticId, out var token))
                    throw new System.InvalidOperationException("Encountered component '" + record.SemanticId + "' lost its world token.");
                return new ResearchJournalEntryView(
                    token,
                    character.ResearchEntries.TryGetValue(record.SemanticId, out var researchEntry) ? researchEntry.Interpretation : string.Empty,
                    record.DiscoveryTier);
            })
            .OrderBy(entry => entry.TokenText, System.StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Picks the most recent observations up to the sync limit, then returns them oldest first.
    /// Example: with a limit of 2 and observations at hours 1, 5 and 3, the two newest (5 and 3)
    /// are kept and returned as 3, 5. Ties on hours are broken by observation ID with ordinal
    /// order, both when picking and when ordering.
    /// </summary>
    public IReadOnlyList<ResearchJournalObservationView> GetResearchObservations(string characterId)
    {
        return GetOrCreate(characterId).ObservedSpells.Values
            .OrderByDescending(record => record.ObservedAtTotalHours)
            .ThenByDescending(record => record.ObservationId, System.StringComparer.Ordinal)
            .Take(DiscoveryLimits.MaximumSynchronizedResearchObservations)
            .OrderBy(record => record.ObservedAtTotalHours)
            .ThenBy(record => record.ObservationId, System.StringComparer.Ordinal)
            .Select(record => new ResearchJournalObservationView(record.TokenText, record.DiscoveryTier))
            .ToArray();
    }

    /// <summary>
    /// Maps every rejection to a status instead of throwing, except a persist failure, which is
    /// rethrown after rollback. The checks run in order: token shape and lexicon lookup,
    /// interpretation length, encounter state, world time. An empty interpretation deletes the
    /// note.
    /// </summary>
    public ResearchJournalUpdateResult UpdateResearchJournal(
        string characterId,
        string tokenText,
        string interpretation,
        double totalHours)
    {
        var trimmedTokenText = tokenText?.Trim() ?? string.Empty;
        var trimmedInterpretation = interpretation?.Trim() ?? string.Empty;
        // A valid token is one non-empty word of at most 160 characters, with no inner whitespace,
        // that the lexicon maps to a semantic ID the registry knows.
        if (trimmedTokenText.Length == 0 || trimmedTokenText.Any(char.IsWhiteSpace) ||
            trimmedTokenText.Length > 160 ||
            !lexicon.TryGetSemantic(trimmedTokenText, out var semanticId) ||
            !semantics.TryGet(semanticId, out _))
        {
            return new ResearchJournalUpdateResult(ResearchJournalUpdateStatus.InvalidRequest, trimmedTokenText);
        }

        if (trimmedInterpretation.Length > DiscoveryLimits.MaximumResearchInterpretationLength)
            return new ResearchJournalUpdateResult(ResearchJournalUpdateStatus.InterpretationTooLong, trimmedTokenText);
        // This check fails for an unknown character, so the GetOrCreate call below always finds an
        // existing record and never creates one here.
        if (!HasEncountered(characterId, semanticId))
            return new ResearchJournalUpdateResult(ResearchJournalUpdateStatus.TokenNotEncountered, trimmedTokenText);

        // ValidateTotalHours reports bad time by throwing; the exception is turned into an
        // InvalidRequest status to match the other input checks.
        try { ValidateTotalHours(totalHours); }
        catch (System.ArgumentOutOfRangeException)
        {
            return new ResearchJournalUpdateResult(ResearchJournalUpdateStatus.InvalidRequest, trimmedTokenText);
        }

        var character = GetOrCreate(characterId);
        if (trimmedInterpretation.Length == 0)
        {
            if (!character.ResearchEntries.ContainsKey(semanticId))
                return new ResearchJournalUpdateResult(ResearchJournalUpdateStatus.Unchanged, trimmedTokenText);

            // Deletion takes its own snapshot, because a failed persist must bring the removed
            // note back.
            var previousState = CloneCharacterState(character);
            character.ResearchEntries.Remove(semanticId);
            try { PersistMutation(characterId); }
            catch { store.Characters[characterId] = previousState; throw; }
            return new ResearchJournalUpdateResult(ResearchJournalUpdateStatus.Deleted, trimmedTokenText);
        }

        // Resubmitting the same trimmed text makes no write and no clone.
        if (character.ResearchEntries.TryGetValue(semanticId, out var existing) &&
            string.Equals(existing.Interpretation, trimmedInterpretation, System.StringComparison.Ordinal))
        {
            return new ResearchJournalUpdateResult(ResearchJournalUpdateStatus.Unchanged, trimmedTokenText);
        }

        // Cloning is deliberately delayed until a real write is known to be
        // necessary. Ordinary reads and Unchanged submissions therefore do
        // not allocate a second copy of the player's knowledge.
        var committedState = CloneCharacterState(character);
        // An existing note is overwritten, not merged, and its UpdatedAtTotalHours becomes the
        // request's time.
        character.ResearchEntries[semanticId] = new ResearchEntryRecord
        {
            SemanticId = semanticId,
            Interpretation = trimmedInterpretation,
            UpdatedAtTotalHours = totalHours,
        };
        try { PersistMutation(characterId); }
        catch { store.Characters[characterId] = committedState; throw; }
        return new ResearchJournalUpdateResult(ResearchJournalUpdateStatus.Applied, trimmedTokenText);
    }

    /// <summary>
    /// Serializing the Spell object first means the stored observation is the codec's canonical
    /// text, not any caller-formatted string.
    /// </summary>
    public DiscoveryGrantResult RecordTome(string characterId, string discoveryId, string sourceId, Spell spell, int discoveryTier, string context, double totalHours)
    {
        // Normalize the trusted object into its stable spell grammar before
        // resolving semantic IDs.
        var normalizedTokenText = spellCodec.Serialize(spell);
        return RecordTrustedText(characterId, discoveryId, DiscoverySourceKind.AncientTome,
            sourceId, normalizedTokenText, discoveryTier, context, totalHours, addObservation: true,
            grantEncounteredComponents: true);
    }

    /// <summary>
    /// A fragment grants exactly one component and records no observation, so observed-spell
    /// history is unaffected.
    /// </summary>
    public DiscoveryGrantResult RecordFragment(string characterId, string discoveryId, string sourceId, string semanticId, int discoveryTier, double totalHours)
    {
        // Checked here so that an unknown ID gets a fragment-specific message; ApplyDiscovery
        // repeats the same check.
        if (!semantics.TryGet(semanticId, out _) || !lexicon.TryGetToken(semanticId, out _)) return DiscoveryGrantResult.Invalid("Fragment references unknown semantic ID '" + semanticId + "'.");
        return ApplyDiscovery(characterId, discoveryId, DiscoverySourceKind.RunicFragment,
            sourceId, [semanticId], observedTokenText: null, discoveryTier, context: null, totalHours);
    }

    public DiscoveryGrantResult RecordWorldInscription(string characterId, string discoveryId, string sourceId, string tokenText, int discoveryTier, string context, double totalHours)
        => RecordTrustedText(characterId, discoveryId, DiscoverySourceKind.WorldInscription, sourceId, tokenText, discoveryTier, context, totalHours, addObservation: true, grantEncounteredComponents: true);

    /// <summary>
    /// An observed cast only records the spell text. No components are granted, because
    /// grantEncounteredComponents is false, yet every token must still resolve for the request to
    /// be accepted.
    /// </summary>
    public DiscoveryGrantResult RecordObservedCast(string characterId, string discoveryId, string sourceId, Spell spell, int discoveryTier, string context, double totalHours)
    {
        var normalizedTokenText = spellCodec.Serialize(spell);
        return RecordTrustedText(characterId, discoveryId, DiscoverySourceKind.ObservedCast,
            sourceId, normalizedTokenText, discoveryTier, context, totalHours, addObservation: true,
            grantEncounteredComponents: false);
    }

    /// <summary>
    /// The teacher must already have encountered every requested ID; otherwise the full list of
    /// missing IDs comes back and nothing is written. Only the student's record changes.
    /// </summary>
    public DiscoveryGrantResult RecordTeaching(string teacherCharacterId, string studentCharacterId, string discoveryId, string sourceId, IEnumerable<string> semanticIds, int discoveryTier, double totalHours)
    {
        if (!TryValidateTeachingRequest(teacherCharacterId, studentCharacterId,
            semanticIds, out var distinctIds, out var invalid))
            return invalid;

        // HasEncountered does not create the teacher, so an unknown teacher reports every
        // requested ID as missing.
        var missing = distinctIds.Where(id => !HasEncountered(teacherCharacterId, id)).ToArray();
        if (missing.Length != 0) return DiscoveryGrantResult.TeacherMissingKnowledge(missing);
        return RecordVerifiedTeaching(teacherCharacterId, studentCharacterId, discoveryId,
            sourceId, distinctIds, discoveryTier, totalHours);
    }

    /// <summary>
    /// Ledger entry point for teaching that skips the teacher knowledge check.
    /// It does not fabricate previously unencountered semantic IDs into a teacher.
    /// </summary>
    public DiscoveryGrantResult RecordVerifiedTeaching(string teacherCharacterId,
        string studentCharacterId, string discoveryId, string sourceId,
        IEnumerable<string> semanticIds, int discoveryTier, double totalHours)
    {
        if (!TryValidateTeachingRequest(teacherCharacterId, studentCharacterId,
            semanticIds, out var distinctIds, out var invalid))
            return invalid;

        return ApplyDiscovery(studentCharacterId, discoveryId,
            DiscoverySourceKind.PlayerTeaching, sourceId, distinctIds,
            observedTokenText: null, discoveryTier, context: null, totalHours);
    }

    /// <summary>
    /// Shared by both teaching entry points. Input errors come back as an Invalid result rather
    /// than being thrown. Duplicate IDs are collapsed with ordinal comparison before any check, so
    /// "a", "a" counts as one.
    /// </summary>
    private bool TryValidateTeachingRequest(string teacherCharacterId,
        string studentCharacterId, IEnumerable<string> semanticIds,
        out string[] distinctIds, out DiscoveryGrantResult invalid)
    {
        distinctIds = System.Array.Empty<string>();
        invalid = null;
        if (semanticIds is null)
        {
            invalid = DiscoveryGrantResult.Invalid("Teaching requires at least one semantic ID.");
            return false;
        }

        distinctIds = semanticIds.Distinct(System.StringComparer.Ordinal).ToArray();
        // Unlike the administrative grant, a blank or null entry rejects the whole request instead
        // of being skipped.
        if (distinctIds.Length == 0 || distinctIds.Any(string.IsNullOrWhiteSpace))
        {
            invalid = DiscoveryGrantResult.Invalid("Teaching requires at least one semantic ID.");
            return false;
        }
        try
        {
            ValidateIdentifier(teacherCharacterId, nameof(teacherCharacterId));
            ValidateIdentifier(studentCharacterId, nameof(studentCharacterId));
        }
        catch (System.ArgumentException exception)
        {
            invalid = DiscoveryGrantResult.Invalid(exception.Message);
            return false;
        }
        foreach (var id in distinctIds)
        {
            if (!semantics.TryGet(id, out _) || !lexicon.TryGetToken(id, out _))
            {
                invalid = DiscoveryGrantResult.Invalid($"Teaching references unknown semantic ID '{id}'.");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Skips blank entries and IDs the character already has, then grants the rest in one
    /// discovery. If nothing is left, it returns Duplicate without validating or creating anything.
    /// </summary>
    public DiscoveryGrantResult GrantAdministrativeKnowledge(string characterId, IEnumerable<string> semanticIds, double totalHours)
    {
        if (semanticIds is null) return DiscoveryGrantResult.Invalid("Administrative discovery semantic IDs are missing.");
        var unresolved = semanticIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(System.StringComparer.Ordinal)
            .Where(id => !HasEncountered(characterId, id)).ToArray();
        return unresolved.Length == 0
            ? DiscoveryGrantResult.Duplicate()
            : ApplyDiscovery(characterId, "admin:" + System.Guid.NewGuid().ToString("N"), DiscoverySourceKind.Administrator,
                "runicadmin:discoverall", unresolved, null, discoveryTier: 4, context: null, totalHours);
    }

    /// <summary>
    /// Reports which tokens of a spell text the character has not encountered. When parsing fails,
    /// the parse result is returned with an empty unknown list, so callers must check the parse
    /// status before trusting that list.
    /// </summary>
    public TokenKnowledgeCheckResult CheckKnownTokens(string characterId, string tokenText)
    {
        var parseResult = spellCodec.Parse(tokenText);
        if (!parseResult.Success) return new TokenKnowledgeCheckResult(parseResult, System.Array.Empty<string>());
        // Any failure to resolve a successfully parsed text, including the length and token-count
        // limits in TryResolveSemanticIds, is raised as an exception instead of being returned.
        if (!TryResolveSemanticIds(tokenText, out var semanticIds, out _))
            throw new System.InvalidOperationException("A successfully parsed spell contained a token missing from the world lexicon.");
        var unknown = semanticIds.Where(id => !HasEncountered(characterId, id)).Distinct(System.StringComparer.Ordinal).ToArray();
        return new TokenKnowledgeCheckResult(parseResult, unknown);
    }

    /// <summary>
    /// The two flags decide what the resolved text contributes. Without grantEncounteredComponents
    /// the ID list passed on is empty. Without addObservation no text is passed on. Resolution
    /// still runs in both cases, so unknown tokens always reject the request.
    /// </summary>
    private DiscoveryGrantResult RecordTrustedText(string characterId, string discoveryId, DiscoverySourceKind sourceKind,
        string sourceId, string tokenText, int discoveryTier, string context, double totalHours, bool addObservation, bool grantEncounteredComponents)
    {
        if (!TryResolveSemanticIds(tokenText, out var semanticIds, out var error))
            return DiscoveryGrantResult.Invalid(error);
        return ApplyDiscovery(characterId, discoveryId, sourceKind, sourceId, grantEncounteredComponents ? semanticIds : System.Array.Empty<string>(),
            addObservation ? tokenText : null, discoveryTier, context, totalHours);
    }

    /// <summary>
    /// Common write path for every grant. Inputs are validated before any state is touched; a
    /// discovery ID already in history is a replay and returns Duplicate. A request that would add
    /// no new component and no new observation also returns Duplicate, and in that case no history
    /// entry is written.
    /// </summary>
    private DiscoveryGrantResult ApplyDiscovery(string characterId, string discoveryId, DiscoverySourceKind sourceKind,
        string sourceId, IEnumerable<string> semanticIds, string observedTokenText, int discoveryTier, string context, double totalHours)
    {
        if (semanticIds is null) return DiscoveryGrantResult.Invalid("Discovery semantic IDs are missing.");
        try
        {
            ValidateIdentifier(characterId, nameof(characterId));
            ValidateIdentifier(discoveryId, nameof(discoveryId));
            ValidateIdentifier(sourceId, nameof(sourceId));
            ValidateTier(discoveryTier);
            ValidateTextLengths(observedTokenText, context);
            ValidateTotalHours(totalHours);
        }
        catch (System.ArgumentException exception) { return DiscoveryGrantResult.Invalid(exception.Message); }

        var distinctIds = semanticIds.Distinct(System.StringComparer.Ordinal).ToArray();
        foreach (var id in distinctIds)
        {
            if (!semantics.TryGet(id, out _) || !lexicon.TryGetToken(id, out _))
                return DiscoveryGrantResult.Invalid($"Discovery references unknown semantic ID '{id}'.");
        }

        // Called only after validation, so a rejected request never creates or persists an empty
        // character.
        var character = GetOrCreate(characterId);
        if (character.DiscoveryHistory.ContainsKey(discoveryId)) return DiscoveryGrantResult.Duplicate();

        var unresolved = distinctIds.Where(semanticId => !character.EncounteredComponents.ContainsKey(semanticId)).ToList();
        // An observation counts as new only if no stored observation has the same source kind,
        // source ID and exact text. Replaying an inscription under a new discovery ID therefore
        // adds nothing unless it also grants components.
        var addsObservation = !string.IsNullOrWhiteSpace(observedTokenText)
            && !character.ObservedSpells.Values.Any(record => record.SourceKind == sourceKind
                && string.Equals(record.SourceId, sourceId, System.StringComparison.Ordinal)
                && string.Equals(record.TokenText, observedTokenText, System.StringComparison.Ordinal));
        if (unresolved.Count == 0 && !addsObservation) return DiscoveryGrantResult.Duplicate();

        // Exactly one deep committed copy is required for attempted rollback.
        // Keep it untouched for inexpensive immediate idempotent replays and
        // duplicate-only requests; clone only after one of those fast exits.
        var committedState = CloneCharacterState(character);

        try
        {
            foreach (var semanticId in unresolved)
            {
                // Example: a tome whose text resolves to A, B and C, read by a character who knows
                // A, adds B and C here with this discovery as their first, and the history below
                // records NewComponentCount 2.
                character.EncounteredComponents.Add(semanticId, new EncounteredComponentRecord
                {
                    SemanticId = semanticId,
                    FirstDiscoveryId = discoveryId,
                    SourceKind = sourceKind,
                    SourceId = sourceId,
                    DiscoveryTier = discoveryTier,
                    FirstEncounteredTotalHours = totalHours,
                });
            }

            if (addsObservation)
            {
                // Store the normalized spell exactly as accepted.
                character.ObservedSpells.Add(discoveryId, new ObservedSpellRecord
                {
                    ObservationId = discoveryId,
                    TokenText = observedTokenText,
                    SourceKind = sourceKind,
                    SourceId = sourceId,
                    Context = context ?? string.Empty,
                    DiscoveryTier = discoveryTier,
                    ObservedAtTotalHours = totalHours,
                });
            }

            // These summary fields must match the evidence just added, because ValidateStore
            // recounts components per FirstDiscoveryId and checks for an observation under this
            // ID.
            var historyRecord = new DiscoveryHistoryRecord
            {
                DiscoveryId = discoveryId,
                SourceKind = sourceKind,
                SourceId = sourceId,
                DiscoveryTier = discoveryTier,
                DiscoveredAtTotalHours = totalHours,
                NewComponentCount = unresolved.Count,
                AddedObservation = addsObservation,
            };
            character.DiscoveryHistory.Add(discoveryId, historyRecord);

            PersistMutation(characterId);
        }
        catch
        {
            store.Characters[characterId] = committedState;
            throw;
        }

        return DiscoveryGrantResult.Applied(unresolved);
    }

    /// <summary>
    /// Splits on whitespace (a null separator array with RemoveEmptyEntries and TrimEntries) and
    /// maps each token to a registered semantic ID. The result has duplicates removed in first-seen
    /// order. Example: "a b a" gives [id(a), id(b)]. Blank text, text over the stored-length limit,
    /// or more than 256 tokens fail before any lookup.
    /// </summary>
    private bool TryResolveSemanticIds(string tokenText, out string[] semanticIds, out string error)
    {
        semanticIds = System.Array.Empty<string>();
        error = null;
        if (string.IsNullOrWhiteSpace(tokenText)) { error = "Discovery text is empty."; return false; }
        if (tokenText.Length > DiscoveryLimits.MaximumObservedTextLength) { error = "Discovery text exceeds the maximum stored length."; return false; }
        var tokens = tokenText.Split(default(char[]), System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        if (tokens.Length > 256) { error = "Discovery text contains too many tokens."; return false; }
        var resolved = new List<string>();
        foreach (var token in tokens)
        {
            if (!lexicon.TryGetSemantic(token, out var semanticId) || !semantics.TryGet(semanticId, out _))
            {
                error = $"Discovery text contains unknown token '{token}'.";
                return false;
            }
            resolved.Add(semanticId);
        }
        semanticIds = resolved.Distinct(System.StringComparer.Ordinal).ToArray();
        return true;
    }

    /// <summary>
    /// Deep copy used as the rollback snapshot. Every record is rebuilt so later changes to the
    /// live character cannot reach it, and every collection uses ordinal comparison whatever
    /// comparer the source used. A field added to any record type must also be copied here, or a
    /// rollback would lose it.
    /// </summary>
    private static CharacterMagicKnowledgeState CloneCharacterState(
        CharacterMagicKnowledgeState source)
        => new()
        {
            CharacterId = source.CharacterId,
            EncounteredComponents = source.EncounteredComponents.ToDictionary(
                pair => pair.Key,
                pair => new EncounteredComponentRecord
                {
                    SemanticId = pair.Value.SemanticId,
                    FirstDiscoveryId = pair.Value.FirstDiscoveryId,
                    SourceKind = pair.Value.SourceKind,
                    SourceId = pair.Value.SourceId,
                    DiscoveryTier = pair.Value.DiscoveryTier,
                    FirstEncounteredTotalHours = pair.Value.FirstEncounteredTotalHours,
                },
                System.StringComparer.Ordinal),
            ObservedSpells = source.ObservedSpells.ToDictionary(
                pair => pair.Key,
                pair => new ObservedSpellRecord
                {
                    ObservationId = pair.Value.ObservationId,
                    TokenText = pair.Value.TokenText,
                    SourceKind = pair.Value.SourceKind,
                    SourceId = pair.Value.SourceId,
                    Context = pair.Value.Context,
                    DiscoveryTier = pair.Value.DiscoveryTier,
                    ObservedAtTotalHours = pair.Value.ObservedAtTotalHours,
                },
                System.StringComparer.Ordinal),
            DiscoveryHistory = source.DiscoveryHistory.ToDictionary(
                pair => pair.Key,
                pair => new DiscoveryHistoryRecord
                {
                    DiscoveryId = pair.Value.DiscoveryId,
                    SourceKind = pair.Value.SourceKind,
                    SourceId = pair.Value.SourceId,
                    DiscoveryTier = pair.Value.DiscoveryTier,
                    DiscoveredAtTotalHours = pair.Value.DiscoveredAtTotalHours,
                    NewComponentCount = pair.Value.NewComponentCount,
                    AddedObservation = pair.Value.AddedObservation,
                },
                System.StringComparer.Ordinal),
            GuideUnlocks = new HashSet<string>(source.GuideUnlocks, System.StringComparer.Ordinal),
            ResearchEntries = source.ResearchEntries.ToDictionary(
                pair => pair.Key,
                pair => new ResearchEntryRecord
                {
                    SemanticId = pair.Value.SemanticId,
                    Interpretation = pair.Value.Interpretation,
                    UpdatedAtTotalHours = pair.Value.UpdatedAtTotalHours,
                },
                System.StringComparer.Ordinal),
        };

    /// <summary>
    /// Passes the live cached object, not a copy, to the callback. Exceptions from the callback are
    /// not caught here; each caller decides how to roll back.
    /// </summary>
    private void PersistMutation(string characterId)
    {
        if (persistCharacter is not null &&
            store.Characters.TryGetValue(characterId, out var character) &&
            character is not null)
        {
            persistCharacter(character);
        }
    }

    /// <summary>
    /// Cross-checks the store against the active language and its own internal links. Map keys must
    /// equal the IDs inside their records. Every component and observation must point to an
    /// existing history entry. Every history summary must match the recounted evidence. Every
    /// research note needs an encountered component.
    /// </summary>
    private void ValidateStore()
    {
        // Only schema version 1 is accepted; any other value stops construction.
        if (store.SchemaVersion != 1)
            throw new System.InvalidOperationException($"Unsupported RunicMagic character knowledge schema version {store.SchemaVersion}.");
        if (store.Characters is null)
            throw new System.InvalidOperationException("RunicMagic character knowledge has no character map.");
        if (store.Characters.Count > RunicHardLimits.MaximumKnowledgeCharacters)
            throw new System.InvalidOperationException($"RunicMagic character knowledge exceeds the hard character limit ({store.Characters.Count}).");

        foreach (var (characterId, character) in store.Characters)
        {
            ValidateStoredIdentifier(characterId, "character ID");
            if (!string.Equals(characterId, character.CharacterId, System.StringComparison.Ordinal))
                throw new System.InvalidOperationException($"Character knowledge key '{characterId}' does not match its stored character ID.");
            if (character.EncounteredComponents is null || character.ObservedSpells is null ||
                character.DiscoveryHistory is null || character.GuideUnlocks is null || character.ResearchEntries is null)
                throw new System.InvalidOperationException($"Character knowledge collections are missing for '{characterId}'.");

            foreach (var (semanticId, component) in character.EncounteredComponents)
            {
                if (!string.Equals(semanticId, component.SemanticId, System.StringComparison.Ordinal))
                    throw new System.InvalidOperationException($"Encountered component key '{semanticId}' does not match its record.");
                if (!semantics.TryGet(semanticId, out _) || !lexicon.TryGetToken(semanticId, out _))
                    throw new System.InvalidOperationException($"Encountered component '{semanticId}' is absent from the active world language.");
                // The component's own first-discovery metadata must pass the same identifier,
                // tier, time and source-kind rules as new grants.
                ValidateStoredDiscoveryRecord(component.FirstDiscoveryId, component.SourceId, component.SourceKind, component.DiscoveryTier, component.FirstEncounteredTotalHours);
                if (!character.DiscoveryHistory.ContainsKey(component.FirstDiscoveryId))
                    throw new System.InvalidOperationException($"Encountered component '{semanticId}' has no first-discovery history record.");
            }

            foreach (var (observationId, observation) in character.ObservedSpells)
            {
                if (!string.Equals(observationId, observation.ObservationId, System.StringComparison.Ordinal))
                    throw new System.InvalidOperationException($"Observed spell key '{observationId}' does not match its record.");
                ValidateStoredDiscoveryRecord(observation.ObservationId, observation.SourceId, observation.SourceKind, observation.DiscoveryTier, observation.ObservedAtTotalHours);
                ValidateTextLengths(observation.TokenText, observation.Context);
                if (!spellCodec.Parse(observation.TokenText).Success)
                    throw new System.InvalidOperationException($"Observed spell '{observationId}' is not valid in the active world language.");
                if (!character.DiscoveryHistory.ContainsKey(observationId))
                    throw new System.InvalidOperationException($"Observed spell '{observationId}' has no discovery-history record.");
            }

            foreach (var (discoveryId, historyRecord) in character.DiscoveryHistory)
            {
                if (!string.Equals(discoveryId, historyRecord.DiscoveryId, System.StringComparison.Ordinal))
                    throw new System.InvalidOperationException($"Discovery history key '{discoveryId}' does not match its record.");
                ValidateStoredDiscoveryRecord(historyRecord.DiscoveryId, historyRecord.SourceId, historyRecord.SourceKind, historyRecord.DiscoveryTier, historyRecord.DiscoveredAtTotalHours);
                if (historyRecord.NewComponentCount < 0)
                    throw new System.InvalidOperationException($"Discovery '{discoveryId}' has a negative component count.");
                // Recounts the components whose first discovery is this ID; PruneInactiveData
                // resets summaries the same way so the two stay in agreement.
                var actualComponents = character.EncounteredComponents.Values.Count(component =>
                    string.Equals(component.FirstDiscoveryId, discoveryId, System.StringComparison.Ordinal));
                if (historyRecord.NewComponentCount != actualComponents ||
                    historyRecord.AddedObservation != character.ObservedSpells.ContainsKey(discoveryId))
                {
                    throw new System.InvalidOperationException($"Discovery '{discoveryId}' summary does not match its stored evidence.");
                }
            }

            foreach (var unlockId in character.GuideUnlocks)
                ValidateStoredIdentifier(unlockId, "guide unlock ID");

            foreach (var (semanticId, researchEntry) in character.ResearchEntries)
            {
                if (!string.Equals(semanticId, researchEntry.SemanticId, System.StringComparison.Ordinal) ||
                    !character.EncounteredComponents.ContainsKey(semanticId) ||
                    !semantics.TryGet(semanticId, out _) || !lexicon.TryGetToken(semanticId, out _) ||
                    string.IsNullOrWhiteSpace(researchEntry.Interpretation) || researchEntry.Interpretation.Length > DiscoveryLimits.MaximumResearchInterpretationLength)
                {
                    throw new System.InvalidOperationException($"Research entry '{semanticId}' is malformed.");
                }
                // A bad timestamp on a stored note becomes InvalidOperationException, matching the
                // other stored-data failures, with the range error kept as the inner exception.
                try { ValidateTotalHours(researchEntry.UpdatedAtTotalHours); }
                catch (System.ArgumentOutOfRangeException exception)
                { throw new System.InvalidOperationException($"Research entry '{semanticId}' has invalid world time.", exception); }
            }
        }
    }

    /// <summary>
    /// Applies the request-time rules to stored metadata but reports failures as
    /// InvalidOperationException, treating them as corrupt data rather than a bad argument.
    /// </summary>
    private static void ValidateStoredDiscoveryRecord(string discoveryId, string sourceId, DiscoverySourceKind sourceKind, int discoveryTier, double totalHours)
    {
        ValidateStoredIdentifier(discoveryId, "discovery ID");
        ValidateStoredIdentifier(sourceId, "source ID");
        try { ValidateTier(discoveryTier); ValidateTotalHours(totalHours); }
        catch (System.ArgumentException exception) { throw new System.InvalidOperationException("Stored discovery metadata is invalid.", exception); }
        // Enum.IsDefined rejects integer values cast into the enum that match no named member.
        if (!System.Enum.IsDefined(typeof(DiscoverySourceKind), sourceKind))
            throw new System.InvalidOperationException("Stored discovery source kind is invalid.");
    }

    /// <summary>
    /// Same length rule as ValidateIdentifier but a different exception type, so load failures and
    /// bad caller arguments stay distinguishable.
    /// </summary>
    private static void ValidateStoredIdentifier(string value, string label)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > DiscoveryLimits.MaximumIdentifierLength)
            throw new System.InvalidOperationException($"Stored {label} is invalid.");
    }

    /// <summary>
    /// An identifier must be non-blank and at most MaximumIdentifierLength characters; null and
    /// whitespace-only strings fail.
    /// </summary>
    private static void ValidateIdentifier(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > DiscoveryLimits.MaximumIdentifierLength)
            throw new System.ArgumentException($"{parameterName} must contain 1-{DiscoveryLimits.MaximumIdentifierLength} characters.", parameterName);
    }

    /// <summary>
    /// Both ends of the tier range are inclusive.
    /// </summary>
    private static void ValidateTier(int discoveryTier)
    {
        if (discoveryTier < DiscoveryLimits.MinimumTier || discoveryTier > DiscoveryLimits.MaximumTier)
            throw new System.ArgumentOutOfRangeException(nameof(discoveryTier), $"Discovery tier must be {DiscoveryLimits.MinimumTier}-{DiscoveryLimits.MaximumTier}.");
    }

    /// <summary>
    /// Null text or context passes, because a lifted comparison with a null length is false; only
    /// over-long values throw.
    /// </summary>
    private static void ValidateTextLengths(string tokenText, string context)
    {
        if (tokenText?.Length > DiscoveryLimits.MaximumObservedTextLength) throw new System.ArgumentException("Observed token text is too long.", nameof(tokenText));
        if (context?.Length > DiscoveryLimits.MaximumContextLength) throw new System.ArgumentException("Discovery context is too long.", nameof(context));
    }

    /// <summary>
    /// Rejects NaN, both infinities and negative values; zero is a valid world time.
    /// </summary>
    private static void ValidateTotalHours(double totalHours)
    {
        if (!double.IsFinite(totalHours) || totalHours < 0) throw new System.ArgumentOutOfRangeException(nameof(totalHours), "Discovery world time must be a finite non-negative value.");
    }
}
