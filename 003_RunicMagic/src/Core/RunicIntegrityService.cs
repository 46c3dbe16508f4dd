/*
 * Checks and repairs the links between the three runtime registries: written spell bindings,
 * spellbook bindings and artifact bindings. Validate only reads the registries and counts. It
 * counts book pages referenced by a spellbook but absent from the written bindings, and
 * player-written page bindings that no book references. Repair prunes each registry's invalid
 * records, then prunes orphaned pages against the book references as they stand after that
 * pruning. Both return an "unavailable" result, with all counts zero, when any registry is null.
 */
using RunicMagic.Casting.Model;

namespace RunicMagic.Core;

/// <summary>
/// Cross-registry integrity of the written-spell, spellbook and artifact bindings. Validate only
/// reads; Repair prunes invalid records and orphaned book pages into the registries' quarantine.
/// </summary>
public static class RunicIntegrityService
{
    public sealed record IntegrityReport(
        bool Available,
        int WrittenSpellBindings,
        int SpellbookBindings,
        int ArtifactBindings,
        int MissingBookPages,
        int OrphanedBookPages,
        int QuarantinedRecords)
    {
        /// <summary>
        /// Quarantined records do not affect health; only missing or orphaned pages make an
        /// available report unhealthy.
        /// </summary>
        public bool Healthy => Available && MissingBookPages == 0 && OrphanedBookPages == 0;

        public override string ToString() => Available
            ? $"Integrity {(Healthy ? "healthy" : "unhealthy")}: {WrittenSpellBindings} written spell bindings, {SpellbookBindings} spellbook bindings, {ArtifactBindings} artifact bindings, {MissingBookPages} missing book pages, {OrphanedBookPages} orphaned book pages, {QuarantinedRecords} quarantined records."
            : "Integrity unavailable: the Runic registries are not loaded.";
    }

    public sealed record RepairResult(bool Success, int PrunedWrittenSpells, int PrunedSpellbooks, int PrunedArtifacts, int PrunedOrphanedPages)
    {
        public override string ToString() => Success
            ? $"Repair done: pruned {PrunedWrittenSpells} written spell, {PrunedSpellbooks} spellbook, {PrunedArtifacts} artifact and {PrunedOrphanedPages} orphaned page bindings."
            : "Repair unavailable: the Runic registries are not loaded.";
    }

    public static IntegrityReport Validate()
    {
        var written = RunicMagicRuntime.WrittenSpellBindings;
        var books = RunicMagicRuntime.RunicBooks;
        var artifacts = RunicMagicRuntime.ArtifactBindings;
        if (written is null || books is null || artifacts is null)
        {
            return new IntegrityReport(false, 0, 0, 0, 0, 0, 0);
        }

        var referenced = ReferencedPages();
        // Because referenced is a set, each missing page id is counted once, even if several books
        // list it.
        int missing = referenced.Count(id => !written.State.Bindings.ContainsKey(id));
        // The property pattern skips null binding values. Only bindings whose source kind is a
        // player-written book page can count as orphaned, so written spells of other kinds are
        // never counted here.
        int orphaned = written.State.Bindings.Count(pair =>
            pair.Value is { SourceKind: CastSourceProfileKind.PlayerWrittenBookPage } && !referenced.Contains(pair.Key));
        return new IntegrityReport(
            true,
            written.State.Bindings.Count,
            books.State.Bindings.Count,
            artifacts.State.Bindings.Count,
            missing,
            orphaned,
            written.State.Quarantine.Count + books.State.Quarantine.Count + artifacts.State.Quarantine.Count);
    }

    public static RepairResult Repair()
    {
        var written = RunicMagicRuntime.WrittenSpellBindings;
        var books = RunicMagicRuntime.RunicBooks;
        var artifacts = RunicMagicRuntime.ArtifactBindings;
        if (written is null || books is null || artifacts is null)
        {
            return new RepairResult(false, 0, 0, 0, 0);
        }

        int prunedWritten = written.PruneInvalidBindings();
        int prunedBooks = books.PruneInvalidBindings();
        // Artifact pruning is given the runtime assets and semantics as inputs, unlike the other
        // two registries.
        int prunedArtifacts = artifacts.PruneInvalidBindings(RunicMagicRuntime.Assets, RunicMagicRuntime.Semantics);
        // The reference set is built after the books are pruned. Pages referenced only by a
        // spellbook removed in this pass therefore count as orphaned and are pruned in the same
        // repair.
        int prunedOrphans = written.PruneOrphanedBookPageBindings(ReferencedPages());
        return new RepairResult(true, prunedWritten, prunedBooks, prunedArtifacts, prunedOrphans);
    }

    /// <summary>
    /// Reads RunicMagicRuntime.RunicBooks directly, so callers check it for null first. Books with
    /// a null id list are skipped. Ids are compared ordinally, with duplicates merged.
    /// </summary>
    private static HashSet<string> ReferencedPages() =>
        RunicMagicRuntime.RunicBooks.State.Bindings.Values
            .Where(book => book?.SpellBindingIds != null)
            .SelectMany(book => book.SpellBindingIds)
            .ToHashSet(StringComparer.Ordinal);
}
