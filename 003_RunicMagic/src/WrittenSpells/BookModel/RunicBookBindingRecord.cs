using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using RunicMagic.Casting;
using RunicMagic.Casting.Model;
using RunicMagic.Core;
using RunicMagic.WrittenSpells;
using RunicMagic.WrittenSpells.Items;
using RunicMagic.WrittenSpells.Services;

namespace RunicMagic.WrittenSpells.BookModel;

/// <summary>
/// One immutable shared-book compilation snapshot.
/// </summary>
/// <param name="BindingId">Source-hash-derived all-or-nothing snapshot identity.</param>
/// <param name="AuthorCharacterId">Copyable author identity; never an executor.</param>
/// <param name="SourceHash">Canonical hash of owner, source, and requested order.</param>
/// <param name="SpellBindingIds">Request-order compatibility references.</param>
/// <param name="CreatedAtTotalHours">Compilation game-hour timestamp.</param>
/// <preconditions>BindingId and AuthorCharacterId are non-null.</preconditions>
/// <postconditions>Snapshot is immutable by convention after compilation.</postconditions>
public sealed class RunicBookBindingRecord
{
    /// <summary>
    /// Snapshot identity derived from the source hash, used as the mint reference for exact reuse.
    /// </summary>
    public string BindingId { get; set; } = string.Empty;
    public string AuthorCharacterId { get; set; } = string.Empty;
    public string SourceHash { get; set; } = string.Empty;
    /// <summary>
    /// Source references in request order, with no addon-item-specific retention code.
    /// </summary>
    /// <preconditions>Values follow independent authoritative source cleanup rules.</preconditions>
    /// <postconditions>Compatibility fallback must validate stale or nonauthoritative references.</postconditions>
    public List<string> SpellBindingIds { get; set; } = new();
    /// <summary>
    /// World compilation-commit time, not the source snapshot's authorship time.
    /// </summary>
    /// <preconditions>Positive total-game-hours value.</preconditions>
    /// <postconditions>Author time remains in independent source snapshots.</postconditions>
    public double CreatedAtTotalHours { get; set; }
}

/// <summary>
/// Versioned owner-local shared-book state.
/// </summary>
/// <preconditions>
/// Registry has been initialized for the current world save.
/// </preconditions>
/// <postconditions>
/// Mutations are dirty-tracked only after commit.
/// </postconditions>
public sealed class RunicBookBindingStoreState
{
    /// <summary>
    /// Versioned on its own, separate from the schema-4 spell-binding store.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    /// <summary>
    /// Immutable book snapshots keyed by source-derived mint reference.
    /// </summary>
    /// <preconditions>Unknown future versions are rejected by the serializer.</preconditions>
    /// <postconditions>Inner references point to the spell-binding registry.</postconditions>
    public Dictionary<string, RunicBookBindingRecord> Bindings { get; set; } = new();
    /// <summary>
    /// Ordinal keys, the same as the spell-binding quarantine map.
    /// </summary>
    public Dictionary<string, string> Quarantine { get; set; } = new(StringComparer.Ordinal);
}
