/*
 * Compiles a player's hand-written book into a registered spellbook and later resolves signed
 * copies of it back to that registration. The compile path checks the title, splits the text into
 * spells between the start and finish rune tokens, creates one written-spell row per spell through
 * the written-spell registry, then adds a book record keyed by a fresh GUID and stamps its id and
 * display data onto the item stack. Resolution prefers that stamped id and falls back to matching
 * signer, source hash and spell texts only for stacks carrying none of the stamped keys. Book
 * records and a quarantine map live in the shared store state. Each mutation is persisted through
 * the optional callback, and in-memory changes are undone when that callback throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RunicMagic.Casting.Model;
using RunicMagic.Discovery.Services;
using RunicMagic.Language.Model;
using RunicMagic.WrittenSpells.BookModel;
using RunicMagic.WrittenSpells.Model;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace RunicMagic.WrittenSpells.Services;

/// <summary>
/// Composes one pending book with its pre-created written-spell rows.
/// </summary>
public sealed class RunicBookBindingRegistry
{
    /// <summary>
    /// Default spell cap for compilation; IsRecordValid and MigrateSourceHashes also treat any
    /// stored record with fewer than 1 or more than this many spell ids as invalid.
    /// </summary>
    public const int DefaultMaximumSpellsPerBook = 8;
    private readonly RunicBookBindingStoreState state;
    private readonly WrittenSpellBindingRegistry writtenBindings;
    private readonly CharacterKnowledgeService knowledge;
    private readonly WorldLexicon lexicon;
    /// <summary>
    /// When this is null, PersistMutation does nothing and every change stays in memory only.
    /// </summary>
    private readonly Action<RunicBookBindingStoreState>? persistState;

    public RunicBookBindingRegistry(
        RunicBookBindingStoreState state,
        WrittenSpellBindingRegistry writtenBindings,
        CharacterKnowledgeService knowledge,
        WorldLexicon lexicon,
        Action<RunicBookBindingStoreState>? persistState = null)
    {
        this.state = state ?? throw new ArgumentNullException(nameof(state));
        this.writtenBindings = writtenBindings ?? throw new ArgumentNullException(nameof(writtenBindings));
        this.knowledge = knowledge ?? throw new ArgumentNullException(nameof(knowledge));
        this.lexicon = lexicon ?? throw new ArgumentNullException(nameof(lexicon));
        this.persistState = persistState;
        // Rejects a store whose schema version is not 1 or whose bindings map is null before any
        // member can read it.
        ValidateStoreShape();
    }

    public RunicBookBindingStoreState State { get { return state; } }

    /// <summary>
    /// A title qualifies when its first whitespace-separated word equals, ordinally, the lexicon
    /// token for the spell-container concept. For example, "  X notes" qualifies when X is that
    /// token, because FirstToken trims and skips empty entries. If the lexicon has no such token,
    /// no title qualifies.
    /// </summary>
    public bool IsRunicBookCandidateTitle(string? title)
    {
        return lexicon.TryGetToken("other:spell_container", out string? containerToken) &&
            string.Equals(FirstToken(title), containerToken, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns NotRunicBook, InvalidBook, an extraction error, a rejected-spell status, or Success
    /// with the reused or newly created book record; only a fresh record sets CreatedNewBinding.
    /// </summary>
    public RunicBookCompileResult TryCompileAndBind(
        IPlayer player,
        ItemSlot slot,
        string? title,
        string? text,
        double createdAtTotalHours,
        int maximumSpells = DefaultMaximumSpellsPerBook)
    {
        ArgumentNullException.ThrowIfNull(player);
        ArgumentNullException.ThrowIfNull(slot);
        if (!IsRunicBookCandidateTitle(title))
        {
            return new RunicBookCompileResult(RunicBookCompileStatus.NotRunicBook);
        }

        ItemStack? sourceStack = slot.Itemstack;
        // The held stack must be a single ItemBook that is not a transcription substrate, whose
        // collectible is both editable and readable, and which has no "signedby" entry yet. The
        // timestamp must be finite and non-negative, and the spell cap must be positive.
        if (sourceStack == null ||
            sourceStack.StackSize != 1 ||
            sourceStack.Collectible is not ItemBook ||
            RunicWrittenMediaRules.IsTranscriptionSubstrate(sourceStack) ||
            sourceStack.Collectible.Attributes?["editable"].AsBool(false) != true ||
            sourceStack.Collectible.Attributes?["readable"].AsBool(false) != true ||
            sourceStack.Attributes.GetString("signedby") != null ||
            !double.IsFinite(createdAtTotalHours) ||
            createdAtTotalHours < 0 ||
            maximumSpells <= 0)
        {
            return new RunicBookCompileResult(RunicBookCompileStatus.InvalidBook);
        }

        RunicBookCompileResult phrases = TryExtractPlayerWrittenSpells(player, title, text, maximumSpells, out string[] spellTexts);
        if (!phrases.Success)
        {
            return phrases;
        }

        string authorCharacterId = player.PlayerUID;
        string sourceHash = RunicBookSourceHash.CreateFromSpellTexts(spellTexts);
        // A valid record from the same author with the same hash and equivalent spell texts is
        // re-stamped onto the stack instead of minting duplicate rows. Compiling identical text
        // twice therefore returns the older record.
        if (TryFindBySignedSource(authorCharacterId, sourceHash, spellTexts, out RunicBookBindingRecord? existing) && existing != null)
        {
            AttachBookMetadata(slot, existing, spellTexts);
            return new RunicBookCompileResult(RunicBookCompileStatus.Success, existing);
        }

        const int maximumSpellRows = 250_000;
        // The book count is capped directly, while the spell count is compared with the room left
        // in the written-spell registry, written as a subtraction so the counts are never added.
        // Example: with 249,998 existing rows, 3 spells exceed the 2 remaining slots and are
        // rejected.
        if (state.Bindings.Count >= maximumSpellRows ||
            spellTexts.Length > maximumSpellRows - writtenBindings.State.Bindings.Count)
        {
            return new RunicBookCompileResult(
                RunicBookCompileStatus.SpellRejected,
                Detail: "The Runic binding registries have reached their safety capacity.");
        }

        // Records the ids of rows created so far, so a failure partway through can remove exactly
        // those rows.
        List<string> created = new(spellTexts.Length);
        string? bookBindingId = null;
        try
        {
            for (int spellIndex = 0; spellIndex < spellTexts.Length; spellIndex++)
            {
                WrittenSpellBindingCreateResult result = writtenBindings.TryCreate(
                    authorCharacterId,
                    CastSourceProfileKind.PlayerWrittenBookPage,
                    spellTexts[spellIndex],
                    createdAtTotalHours);
                // If a later spell fails, the rows made for earlier spells are removed first.
                // SpellIndex is the zero-based position of the failing spell, and a knowledge
                // rejection is reported as UnknownSpellRune.
                if (!result.Success || result.Binding == null)
                {
                    RollBack(created);
                    return new RunicBookCompileResult(
                        result.Status == WrittenSpellBindingCreateStatus.KnowledgeRejected
                            ? RunicBookCompileStatus.UnknownSpellRune
                            : RunicBookCompileStatus.SpellRejected,
                        SpellIndex: spellIndex,
                        Detail: result.Detail);
                }

                created.Add(result.Binding.BindingId);
            }

            // The "N" format gives 32 lowercase hex digits without hyphens, the only shape
            // IsCanonicalBindingId accepts.
            string bookId = Guid.NewGuid().ToString("N");
            bookBindingId = bookId;
            RunicBookBindingRecord book = new()
            {
                BindingId = bookId,
                AuthorCharacterId = authorCharacterId,
                SourceHash = sourceHash,
                SpellBindingIds = created.ToList(),
                CreatedAtTotalHours = createdAtTotalHours
            };
            // The record is added before persisting, and the stack is stamped only after
            // PersistMutation returns. A throwing persist therefore leaves the stack untouched,
            // and the catch block removes the record.
            state.Bindings.Add(bookId, book);
            PersistMutation();
            AttachBookMetadata(slot, book, spellTexts);
            return new RunicBookCompileResult(RunicBookCompileStatus.Success, book, CreatedNewBinding: true);
        }
        catch
        {
            // The book record is removed first and the removal persisted without masking the
            // original exception. Then every created spell row is removed, continuing past
            // individual failures, before rethrowing.
            if (bookBindingId != null)
            {
                state.Bindings.Remove(bookBindingId);
                TryPersistCleanup();
            }
            RollBackBestEffort(created);
            throw;
        }
    }

    /// <summary>
    /// Spell texts are produced only after the title and cap checks pass and the player has
    /// encountered all three control runes; on any failure the out array stays empty.
    /// </summary>
    public RunicBookCompileResult TryExtractPlayerWrittenSpells(
        IPlayer player,
        string? title,
        string? text,
        int maximumSpells,
        out string[] spellTexts)
    {
        ArgumentNullException.ThrowIfNull(player);
        spellTexts = Array.Empty<string>();
        if (!IsRunicBookCandidateTitle(title))
        {
            return new RunicBookCompileResult(RunicBookCompileStatus.NotRunicBook);
        }

        if (maximumSpells <= 0)
        {
            return new RunicBookCompileResult(RunicBookCompileStatus.InvalidBook);
        }

        string playerId = player.PlayerUID;
        string[] requiredControls =
        {
            "other:spell_container",
            "other:spell_start",
            "other:spell_finish"
        };
        foreach (string rune in requiredControls)
        {
            // Runes are checked in the order container, start, finish, and the first one not yet
            // encountered is returned in Detail.
            if (!knowledge.HasEncountered(playerId, rune))
            {
                return new RunicBookCompileResult(RunicBookCompileStatus.UnknownControlRune, Detail: rune);
            }
        }

        if (!lexicon.TryGetToken("other:spell_start", out string? startToken) ||
            !lexicon.TryGetToken("other:spell_finish", out string? finishToken))
        {
            return new RunicBookCompileResult(RunicBookCompileStatus.InvalidBook);
        }

        return ExtractSpellTexts(
            text,
            startToken!,
            finishToken!,
            maximumSpells,
            out spellTexts);
    }

    public bool TryGet(string bindingId, out RunicBookBindingRecord? binding)
    {
        // Plain key lookup with no validation; callers that need a usable record check it with
        // IsRecordValid.
        return state.Bindings.TryGetValue(bindingId, out binding);
    }

    /// <summary>
    /// Resolves a signed runic book from its live binding token. Stack attributes are projections and never authority.
    /// </summary>
    public bool TryResolveHeldBook(IPlayer player, ItemSlot slot, out RunicBookBindingRecord? book)
    {
        ArgumentNullException.ThrowIfNull(player);
        ArgumentNullException.ThrowIfNull(slot);
        return TryResolveSignedBook(slot, out book);
    }

    /// <summary>
    /// Resolves only current live authority from the stack token for a signed standard book.
    /// Malformed owned metadata fails closed, including player-UID mismatches and compromised bindings.
    /// </summary>
    public bool TryResolveSignedBook(ItemSlot slot, out RunicBookBindingRecord? book)
    {
        ArgumentNullException.ThrowIfNull(slot);
        book = null;
        if (!IsSignedBookStack(slot.Itemstack))
        {
            return false;
        }

        ItemStack stack = slot.Itemstack!;
        // Presence of either stamped key disqualifies the stack from the fallback matching path
        // below, even when the primary path fails.
        bool exposesRunicMetadata =
            stack.Attributes.HasAttribute("runicmagic:spellbookSchemaVersion") ||
            stack.Attributes.HasAttribute("runicmagic:spellbookBindingId");

        string bindingId = stack.Attributes.GetString("runicmagic:spellbookBindingId", string.Empty);
        // Primary path: schema 1, a canonical id, and a stored record that passes full validation,
        // including every child spell row.
        if (stack.Attributes.GetInt("runicmagic:spellbookSchemaVersion", 0) == 1 &&
            IsCanonicalBindingId(bindingId) &&
            TryGet(bindingId, out RunicBookBindingRecord? routedBook) &&
            routedBook != null &&
            IsRecordValid(routedBook.BindingId, routedBook))
        {
            string signedByUid = stack.Attributes.GetString("signedbyuid", string.Empty);
            // A non-blank signer uid that differs from the record's author rejects the stack
            // outright.
            if (!string.IsNullOrWhiteSpace(signedByUid) &&
                !string.Equals(routedBook.AuthorCharacterId, signedByUid, StringComparison.Ordinal))
            {
                return false;
            }

            // A blank signer uid is filled in from the record, which modifies the inventory stack
            // and marks the slot dirty.
            if (string.IsNullOrWhiteSpace(signedByUid))
            {
                stack.Attributes.SetString("signedbyuid", routedBook.AuthorCharacterId);
                slot.MarkDirty();
            }

            book = routedBook;
            return true;
        }

        // Do not route manually edited paper through the untrusted mirrored source hash.
        // A complete current-schema stack with the wrong binding is inauthentic, not a
        // transparent opportunity to reinterpret and rewrite its identity.
        if (exposesRunicMetadata)
        {
            return false;
        }

        // Fallback for stacks with no stamped metadata: the signer uid must be present and the
        // page text must parse under the default cap. A match is stamped onto the stack, so later
        // calls take the primary path.
        string signedBy = stack.Attributes.GetString("signedbyuid", string.Empty);
        if (string.IsNullOrWhiteSpace(signedBy) ||
            !TryExtractSignedSpellTexts(stack.Attributes.GetString("text", string.Empty), out string[] signedSpells))
        {
            return false;
        }

        string sourceHash = RunicBookSourceHash.CreateFromSpellTexts(signedSpells);
        if (!TryFindBySignedSource(signedBy, sourceHash, signedSpells, out RunicBookBindingRecord? compatibilityBook) || compatibilityBook == null)
        {
            return false;
        }

        AttachBookMetadata(slot, compatibilityBook, signedSpells);
        book = compatibilityBook;
        return true;
    }

    /// <summary>
    /// Builds already-validated HUD projections from a signed book without mutating the inventory stack.
    /// </summary>
    public bool TryBuildPresentation(
        ItemSlot slot,
        out string identityKey,
        out string[] summaries,
        out int[] colors)
    {
        // Out values start empty, so every false return also yields empty arrays.
        identityKey = string.Empty;
        summaries = Array.Empty<string>();
        colors = Array.Empty<int>();
        if (!TryResolveSignedBook(slot, out RunicBookBindingRecord? book) || book == null)
        {
            return false;
        }

        // Derive every visible word from the validated child spell text instead of trusting the
        // optional stack metadata projection. A missing or repainted projection cannot change the
        // minted spell.
        List<string> spellTexts = new(book.SpellBindingIds.Count);
        // A single missing child row fails the whole presentation rather than showing a partial
        // book.
        foreach (string bindingId in book.SpellBindingIds)
        {
            if (!writtenBindings.TryGet(bindingId, out WrittenSpellBindingRecord? spellBinding) ||
                spellBinding == null)
            {
                return false;
            }

            spellTexts.Add(spellBinding.InscriptionText);
        }

        identityKey = RunicBookIdentity.CreateFromBindingId(book.BindingId);
        summaries = spellTexts
            .Select(spell => WrittenSpellPresentation.BuildCoreRuneSummary(spell, lexicon))
            .ToArray();
        colors = spellTexts
            .Select(spell => WrittenSpellPresentation.ResolveDisplayRgb(spell, lexicon))
            .ToArray();
        // The literal 8 equals DefaultMaximumSpellsPerBook, so a validated record always passes
        // this count check. Colors must stay parallel to summaries.
        return RunicBookIdentity.IsCanonical(identityKey) &&
            summaries.Length is > 0 and <= 8 &&
            colors.Length == summaries.Length;
    }

    /// <summary>
    /// The key depends only on the binding id, so every stack resolving to the same record shares
    /// it.
    /// </summary>
    public string GetIdentityKey(RunicBookBindingRecord book)
    {
        ArgumentNullException.ThrowIfNull(book);
        return RunicBookIdentity.CreateFromBindingId(book.BindingId);
    }

    /// <summary>
    /// Succeeds only for an in-range index whose child row still exists, is a book-page spell, is
    /// unconsumed and was created by the book's author.
    /// </summary>
    public bool TryGetSpell(
        RunicBookBindingRecord book,
        int spellIndex,
        out WrittenSpellBindingRecord? spellBinding)
    {
        spellBinding = null;
        if (spellIndex < 0 || spellIndex >= book.SpellBindingIds.Count)
        {
            return false;
        }

        string bindingId = book.SpellBindingIds[spellIndex];
        return writtenBindings.TryGet(bindingId, out spellBinding) &&
            spellBinding != null &&
            spellBinding.SourceKind == CastSourceProfileKind.PlayerWrittenBookPage &&
            !spellBinding.ConsumedAtTotalHours.HasValue &&
            string.Equals(spellBinding.CreatorCharacterId, book.AuthorCharacterId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Recomputes each record's hash from its child rows' inscription texts. A record is updated
    /// only when it has 1 to 8 children that all pass the child checks and the new hash differs
    /// from the stored one. All changes are persisted once, the previous hashes are restored if
    /// that throws, and the count of changed records is returned.
    /// </summary>
    public int MigrateSourceHashes()
    {
        List<(RunicBookBindingRecord Record, string Original)> originals = new();
        int migrated = 0;
        foreach (RunicBookBindingRecord record in state.Bindings.Values)
        {
            // Null records and records with a missing or out-of-range child list are left
            // unchanged.
            if (record?.SpellBindingIds == null ||
                record.SpellBindingIds.Count is < 1 or > DefaultMaximumSpellsPerBook)
            {
                continue;
            }

            List<string> spellTexts = new(record.SpellBindingIds.Count);
            bool allValid = true;
            foreach (string spellBindingId in record.SpellBindingIds)
            {
                // Every child invariant must hold before its canonical text becomes
                // new semantic authority. The old hex mirror is not evidence after a
                // spell has been consumed, divorced, or stored under a foreign author.
                if (!writtenBindings.TryGet(spellBindingId, out WrittenSpellBindingRecord? spellBinding) ||
                    spellBinding == null ||
                    spellBinding.SourceKind != CastSourceProfileKind.PlayerWrittenBookPage ||
                    spellBinding.ConsumedAtTotalHours.HasValue ||
                    !string.Equals(spellBinding.CreatorCharacterId, record.AuthorCharacterId, StringComparison.Ordinal))
                {
                    allValid = false;
                    break;
                }

                spellTexts.Add(spellBinding.InscriptionText);
            }

            if (!allValid)
            {
                continue;
            }

            string migratedHash = RunicBookSourceHash.CreateFromSpellTexts(spellTexts);
            if (string.Equals(record.SourceHash, migratedHash, StringComparison.Ordinal))
            {
                continue;
            }

            originals.Add((record, record.SourceHash));
            record.SourceHash = migratedHash;
            migrated++;
        }

        // Returns without persisting when no hash changed.
        if (migrated <= 0)
        {
            return 0;
        }

        try
        {
            PersistMutation();
        }
        catch
        {
            foreach ((RunicBookBindingRecord record, string original) in originals)
            {
                record.SourceHash = original;
            }
            throw;
        }

        return migrated;
    }

    /// <summary>
    /// Removes only orphaned or semantically invalid synchronized records.
    /// </summary>
    public int PruneInvalidBindings()
    {
        // Materialized into an array because entries are removed from the dictionary in the loop
        // below.
        string[] removedIds = state.Bindings
            .Where(pair => !IsRecordValid(pair.Key, pair.Value))
            .Select(pair => pair.Key)
            .ToArray();
        if (removedIds.Length == 0)
        {
            return 0;
        }

        // Clones of the removed records and the prior quarantine values, or null where none
        // existed, allow an exact restore if persisting fails.
        Dictionary<string, RunicBookBindingRecord> removedPayloads = removedIds
            .Where(state.Bindings.ContainsKey)
            .ToDictionary(id => id, id => CloneRecord(state.Bindings[id]), StringComparer.Ordinal);
        Dictionary<string, string?> previousQuarantine = removedIds
            .ToDictionary(id => id, id => state.Quarantine.TryGetValue(id, out string? value) ? value : null, StringComparer.Ordinal);
        foreach (string removedId in removedIds)
        {
            state.Bindings.Remove(removedId);
            // Each removed id is passed with a fixed reason string to
            // PersistenceHardening.Quarantine together with the store's quarantine map.
            Core.PersistenceHardening.Quarantine(state.Quarantine, removedId, "semantic-or-child-integrity-validation-failed");
        }
        try
        {
            PersistMutation();
        }
        catch
        {
            foreach ((string id, RunicBookBindingRecord payload) in removedPayloads)
            {
                state.Bindings[id] = payload;
            }
            foreach ((string id, string? previous) in previousQuarantine)
            {
                // A null snapshot means the id had no quarantine entry before, so any entry added
                // above is deleted instead of overwritten.
                if (previous == null)
                {
                    state.Quarantine.Remove(id);
                }
                else
                {
                    state.Quarantine[id] = previous;
                }
            }
            throw;
        }
        return removedIds.Length;
    }

    private void PersistMutation()
    {
        persistState?.Invoke(state);
    }

    /// <summary>
    /// Round-trip test: the text must parse as "N" format and reformat to the identical string.
    /// Uppercase hex parses but reformats to lowercase, so it is rejected.
    /// </summary>
    public static bool IsCanonicalBindingId(string? bindingId)
    {
        return bindingId != null &&
            Guid.TryParseExact(bindingId, "N", out Guid parsed) &&
            string.Equals(parsed.ToString("N"), bindingId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Removes all four stamped keys and marks the slot dirty; the vanilla signature attributes are
    /// left in place.
    /// </summary>
    public static void ClearBookMetadata(ItemSlot slot)
    {
        ItemStack? stack = slot.Itemstack;
        if (stack == null)
        {
            return;
        }

        // Never destructure or copy stack.Attributes.Tree: TreeAttribute.Clone clones its
        // live ICoreAPI reference before HasAttribute can intercept and erase the key.
        stack.Attributes.RemoveAttribute("runicmagic:spellbookSchemaVersion");
        stack.Attributes.RemoveAttribute("runicmagic:spellbookBindingId");
        stack.Attributes.RemoveAttribute("runicmagic:spellbookDisplaySummaries");
        stack.Attributes.RemoveAttribute("runicmagic:spellbookDisplayColors");
        slot.MarkDirty();
    }

    /// <summary>
    /// Splits on any whitespace and joins the tokens between each start and finish token with
    /// single spaces; tokens outside a spell are dropped. Example: "S a b F x S c F" yields ["a b",
    /// "c"]. Errors report SpellIndex as the number of spells completed before the problem.
    /// </summary>
    private static RunicBookCompileResult ExtractSpellTexts(
        string? text,
        string startToken,
        string finishToken,
        int maximumSpells,
        out string[] spellTexts)
    {
        spellTexts = Array.Empty<string>();
        string[] tokens = (text ?? string.Empty).Split((char[]?)null, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        List<string> spells = new();
        List<string>? current = null;
        for (int i = 0; i < tokens.Length; i++)
        {
            string token = tokens[i];
            if (string.Equals(token, startToken, StringComparison.Ordinal))
            {
                if (current != null)
                {
                    // A second start token before a finish closes the open spell counts as
                    // nesting.
                    return new RunicBookCompileResult(RunicBookCompileStatus.NestedSpellStart, SpellIndex: spells.Count);
                }

                current = new List<string>();
                continue;
            }

            if (string.Equals(token, finishToken, StringComparison.Ordinal))
            {
                if (current == null)
                {
                    return new RunicBookCompileResult(RunicBookCompileStatus.MissingStartOrFinish, SpellIndex: spells.Count);
                }

                if (current.Count == 0)
                {
                    return new RunicBookCompileResult(RunicBookCompileStatus.EmptySpell, SpellIndex: spells.Count);
                }

                spells.Add(string.Join(' ', current));
                // The cap is checked after adding, so with a cap of 1, "S a F S b F" fails on the
                // second spell with SpellIndex 1.
                if (spells.Count > maximumSpells)
                {
                    return new RunicBookCompileResult(RunicBookCompileStatus.TooManySpells, SpellIndex: spells.Count - 1);
                }

                current = null;
                continue;
            }

            current?.Add(token);
        }

        // Text that ends with a spell still open, or that contains no spell at all, counts as
        // missing a start or finish token.
        if (current != null || spells.Count == 0)
        {
            return new RunicBookCompileResult(RunicBookCompileStatus.MissingStartOrFinish, SpellIndex: spells.Count);
        }

        spellTexts = spells.ToArray();
        return new RunicBookCompileResult(RunicBookCompileStatus.Success);
    }

    /// <summary>
    /// Among all matching records, the earliest created is chosen, with ties broken by ordinal
    /// binding id, so repeated lookups return the same record.
    /// </summary>
    private bool TryFindBySignedSource(
        string authorCharacterId,
        string sourceHash,
        IReadOnlyList<string> spellTexts,
        out RunicBookBindingRecord? book)
    {
        book = state.Bindings.Values
            .Where(candidate => RecordMatchesSourceAndSpells(candidate, authorCharacterId, sourceHash, spellTexts))
            .OrderBy(candidate => candidate.CreatedAtTotalHours)
            .ThenBy(candidate => candidate.BindingId, StringComparer.Ordinal)
            .FirstOrDefault();
        return book != null;
    }

    private bool RecordMatchesSourceAndSpells(
        RunicBookBindingRecord? record,
        string authorCharacterId,
        string sourceHash,
        IReadOnlyList<string> spellTexts)
    {
        // The cheap checks on validity, author, hash and count run before comparing each child's
        // inscription against the text at the same position.
        if (record == null ||
            !IsRecordValid(record.BindingId, record) ||
            !string.Equals(record.AuthorCharacterId, authorCharacterId, StringComparison.Ordinal) ||
            !string.Equals(record.SourceHash, sourceHash, StringComparison.Ordinal) ||
            record.SpellBindingIds.Count != spellTexts.Count)
        {
            return false;
        }

        for (int i = 0; i < spellTexts.Count; i++)
        {
            if (!writtenBindings.TryGet(record.SpellBindingIds[i], out WrittenSpellBindingRecord? existing) ||
                existing == null ||
                !RunicBookSourceHash.AreEquivalentSpellTexts(existing.InscriptionText, spellTexts[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Parses signed page text with the default cap, since no caller-supplied cap exists on the
    /// resolution path.
    /// </summary>
    private bool TryExtractSignedSpellTexts(string? text, out string[] spellTexts)
    {
        spellTexts = Array.Empty<string>();
        if (!lexicon.TryGetToken("other:spell_start", out string? startToken) ||
            !lexicon.TryGetToken("other:spell_finish", out string? finishToken))
        {
            return false;
        }

        return ExtractSpellTexts(
            text,
            startToken!,
            finishToken!,
            DefaultMaximumSpellsPerBook,
            out spellTexts).Success;
    }

    private static bool IsSignedBookStack(ItemStack? stack)
    {
        // Bound, generated-glyph transcriptions share ItemBook and metadata with standard pages
        // while deliberately omitting Vanilla's signature entry. Only their server routing token
        // may resolve into a Runic book here.
        return stack != null &&
            stack.StackSize == 1 &&
            stack.Collectible is ItemBook &&
            !RunicWrittenMediaRules.IsTranscriptionSubstrate(stack) &&
            stack.Attributes.GetString("signedby") != null;
    }

    /// <summary>
    /// Summaries and colors are computed from the texts passed in, not from the child rows.
    /// TryBuildPresentation derives them from child rows instead.
    /// </summary>
    private void AttachBookMetadata(ItemSlot slot, RunicBookBindingRecord book, IReadOnlyList<string> knownSpellTexts)
    {
        ItemStack? stack = slot.Itemstack;
        if (stack == null)
        {
            return;
        }

        stack.Attributes.SetInt("runicmagic:spellbookSchemaVersion", 1);
        stack.Attributes.SetString("runicmagic:spellbookBindingId", book.BindingId);
        stack.Attributes["runicmagic:spellbookDisplaySummaries"] = new StringArrayAttribute(
            knownSpellTexts.Select(spell => WrittenSpellPresentation.BuildCoreRuneSummary(spell, lexicon)).ToArray());
        stack.Attributes["runicmagic:spellbookDisplayColors"] = new IntArrayAttribute(
            knownSpellTexts.Select(spell => WrittenSpellPresentation.ResolveDisplayRgb(spell, lexicon)).ToArray());
        slot.MarkDirty();
    }

    /// <summary>
    /// The record's key must be canonical and equal its BindingId. The author must be non-blank,
    /// the hash canonical, and the time finite and non-negative. There must be 1 to 8 distinct
    /// spell ids, and each child must be canonical, present, a book-page spell, unconsumed and by
    /// the same author.
    /// </summary>
    private bool IsRecordValid(string? id, RunicBookBindingRecord? record)
    {
        bool valid = record != null &&
            IsCanonicalBindingId(id) &&
            string.Equals(id, record.BindingId, StringComparison.Ordinal) &&
            !string.IsNullOrWhiteSpace(record.AuthorCharacterId) &&
            RunicBookSourceHash.IsCanonical(record.SourceHash) &&
            double.IsFinite(record.CreatedAtTotalHours) &&
            record.CreatedAtTotalHours >= 0 &&
            record.SpellBindingIds != null &&
            record.SpellBindingIds.Count is >= 1 and <= DefaultMaximumSpellsPerBook &&
            record.SpellBindingIds.Distinct(StringComparer.Ordinal).Count() == record.SpellBindingIds.Count;
        if (!valid || record == null)
        {
            return false;
        }

        foreach (string spellId in record.SpellBindingIds)
        {
            if (!WrittenSpellBindingRegistry.IsCanonicalBindingId(spellId) ||
                !writtenBindings.TryGet(spellId, out WrittenSpellBindingRecord? spell) ||
                spell == null ||
                spell.SourceKind != CastSourceProfileKind.PlayerWrittenBookPage ||
                spell.ConsumedAtTotalHours.HasValue ||
                !string.Equals(spell.CreatorCharacterId, record.AuthorCharacterId, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Removes and persists the book record first, restoring it if persisting throws. Child rows
    /// are removed afterwards, and the first child failure is rethrown only after all removals have
    /// been attempted, with the book's removal already persisted.
    /// </summary>
    public bool TryRemoveBookBinding(string bindingId)
    {
        if (string.IsNullOrWhiteSpace(bindingId) || !state.Bindings.Remove(bindingId, out RunicBookBindingRecord? removed) || removed == null)
        {
            return false;
        }

        try
        {
            PersistMutation();
        }
        catch
        {
            state.Bindings[bindingId] = removed;
            throw;
        }

        RollBackBestEffort(removed.SpellBindingIds, rethrowFirstFailure: true);
        return true;
    }

    private void ValidateStoreShape()
    {
        if (state.SchemaVersion != 1)
        {
            throw new InvalidOperationException(
                $"Unsupported runic book binding schema version {state.SchemaVersion}.");
        }

        if (state.Bindings == null)
        {
            throw new InvalidOperationException("Runic book binding map is missing.");
        }
    }

    /// <summary>
    /// Strict variant: attempts every removal, then rethrows the first failure.
    /// </summary>
    private void RollBack(IEnumerable<string> spellBindingIds)
    {
        RollBackBestEffort(spellBindingIds, rethrowFirstFailure: true);
    }

    /// <summary>
    /// Continues past individual failures and keeps only the first exception; without the flag, all
    /// failures are discarded.
    /// </summary>
    private void RollBackBestEffort(IEnumerable<string> spellBindingIds, bool rethrowFirstFailure = false)
    {
        Exception? firstFailure = null;
        foreach (string bindingId in spellBindingIds)
        {
            try
            {
                writtenBindings.TryRemoveUnconsumed(bindingId, CastSourceProfileKind.PlayerWrittenBookPage);
            }
            catch (Exception error)
            {
                firstFailure ??= error;
            }
        }

        if (rethrowFirstFailure && firstFailure != null)
        {
            throw firstFailure;
        }
    }

    /// <summary>
    /// Used only inside a catch block, so a second persistence error does not replace the exception
    /// already propagating.
    /// </summary>
    private void TryPersistCleanup()
    {
        try
        {
            PersistMutation();
        }
        catch
        {
            // Preserve the original persistence failure.
        }
    }

    /// <summary>
    /// Copies the spell id list so the restored record does not share a list with the removed one.
    /// </summary>
    private static RunicBookBindingRecord CloneRecord(RunicBookBindingRecord record)
    {
        return new RunicBookBindingRecord
        {
            BindingId = record.BindingId,
            AuthorCharacterId = record.AuthorCharacterId,
            SourceHash = record.SourceHash,
            SpellBindingIds = record.SpellBindingIds.ToList(),
            CreatedAtTotalHours = record.CreatedAtTotalHours
        };
    }

    /// <summary>
    /// Returns an empty string for null, blank or all-whitespace input.
    /// </summary>
    private static string FirstToken(string? value)
    {
        return (value ?? string.Empty).Split((char[]?)null, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
    }
}
