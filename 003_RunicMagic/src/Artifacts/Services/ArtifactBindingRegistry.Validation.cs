using System;
using RunicMagic.Artifacts.Model;

namespace RunicMagic.Artifacts.Services;

public sealed partial class ArtifactBindingRegistry
{
    /// <summary>
    /// The invariants TryAdd enforces, checked again on stored records.
    /// </summary>
    private static bool IsRecordValid(string key, ArtifactBindingRecord record)
    {
        // Any one failed condition rejects the record. The key must be canonical and equal to the
        // record's own InstanceId, the definition id must be non-blank and at most 128 characters,
        // the tier must lie in range, and Kind must be a defined enum value.
        if (record == null
            || !IsCanonicalInstanceId(key)
            || !string.Equals(key, record.InstanceId, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(record.DefinitionId)
            || record.DefinitionId.Length > 128
            || record.DiscoveryTier is < MinimumDiscoveryTier or > MaximumDiscoveryTier
            || !Enum.IsDefined(record.Kind))
        {
            return false;
        }

        bool runeLesson = record.Kind == ArtifactBindingKind.RuneLesson;
        string creator = record.CreatorCharacterId ?? string.Empty;
        // Rune lessons must have a creator and be single-use, and every other kind must have
        // neither. For example, a RuneLesson with a blank creator makes both sides true, so it
        // fails. A non-lesson with creator "c1" makes both sides false, so it also fails.
        if (runeLesson == string.IsNullOrWhiteSpace(creator) || creator.Length > 128 || record.SingleUse != runeLesson)
        {
            return false;
        }

        // The consumed time is optional, but when present it must be finite and not negative.
        if (record.ConsumedAtTotalHours is { } consumed && (!double.IsFinite(consumed) || consumed < 0))
        {
            return false;
        }

        // The three pending-use fields come as a set: either all are absent, or all are present
        // with a finite, non-negative time. A partly filled set is invalid.
        bool anyPending = record.PendingUseOperationId != null
            || record.PendingUseCharacterId != null
            || record.PendingUseAtTotalHours.HasValue;
        bool allPending = record.PendingUseOperationId != null
            && record.PendingUseCharacterId != null
            && record.PendingUseAtTotalHours is { } pendingAt
            && double.IsFinite(pendingAt)
            && pendingAt >= 0;
        return !anyPending || allPending;
    }
}
