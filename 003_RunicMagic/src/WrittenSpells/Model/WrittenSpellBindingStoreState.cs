using System;
using System.Collections.Generic;

namespace RunicMagic.WrittenSpells.Model;

/// <summary>
/// World-transaction wrapper for the binding registry dictionaries.
/// </summary>
/// <preconditions>
/// Uses initialized static registry state.
/// </preconditions>
/// <postconditions>
/// Mutable collection on success.
/// </postconditions>
public sealed class WrittenSpellBindingStoreState
{
    /// <summary>
    /// Serialize writes whatever SchemaVersion holds; a new state starts at this value, and the
    /// loader accepts versions 1 to 4.
    /// </summary>
    public const int CurrentSchemaVersion = 4;

    /// <summary>
    /// Persisted schema version; unknown versions are rejected by the serializer.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    /// <summary>
    /// The default comparer is ordinal for string keys, which matches the ordinal quarantine map.
    /// </summary>
    public Dictionary<string, WrittenSpellBindingRecord> Bindings { get; set; } = new();
    public Dictionary<string, string> Quarantine { get; set; } = new(StringComparer.Ordinal);
}
