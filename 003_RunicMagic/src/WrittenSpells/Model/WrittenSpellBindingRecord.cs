using RunicMagic.Casting.Model;

namespace RunicMagic.WrittenSpells.Model;

/// <summary>
/// Persisted written-spell binding record.
/// </summary>
/// <remarks>
/// Ownership: <see cref="RunicMagic.WrittenSpells.Services.WrittenSpellBindingService"/>. Legacy
/// consumed and pending fields are compatibility-only and must not drive new cooldown state.
/// </remarks>
public sealed class WrittenSpellBindingRecord
{
    /// <summary>
    /// Source kind whose shim identity is supplied at execution time.
    /// </summary>
    public CastSourceProfileKind SourceKind { get; set; }
    /// <summary>
    /// Per-carrier binding identity and schema-4 consume key.
    /// </summary>
    public string BindingId { get; set; } = string.Empty;
    /// <summary>
    /// Creator attribution retained even when another character casts.
    /// </summary>
    public string? CreatorCharacterId { get; set; }
    /// <summary>
    /// Written onto schema-1 upgrades straight from the legacy record, along with the fingerprint.
    /// </summary>
    public string InscriptionText { get; set; } = string.Empty;
    public string CanonicalFingerprint { get; set; } = string.Empty;
    /// <summary>
    /// Global total-game-hour creation time for audit and conflict handling.
    /// </summary>
    public double CreatedAtTotalHours { get; set; }

    /// <summary>
    /// Compatibility-only legacy consume timestamp, never used for live cooldown decisions.
    /// </summary>
    public double? ConsumedAtTotalHours { get; set; }

    /// <summary>
    /// Compatibility-only legacy pending operation ID, never used for live consume decisions.
    /// </summary>
    public string? PendingConsumptionOperationId { get; set; }

    /// <summary>
    /// Compatibility-only legacy pending timestamp, never used for live consume decisions.
    /// </summary>
    public double? PendingConsumptionAtTotalHours { get; set; }
}
