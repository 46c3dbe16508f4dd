/*
 * Data shapes for artifact bindings, the stored registry that holds them, and the result of
 * inscribing a rune lesson. The stored state is what ArtifactBindingStateSerializer writes to and
 * reads from camelCase JSON.
 */
using System;
using System.Collections.Generic;

namespace RunicMagic.Artifacts.Model
{
    public sealed class ArtifactBindingRecord
    {
        public string InstanceId { get; set; } = string.Empty;
        public string DefinitionId { get; set; } = string.Empty;
        public string CreatorCharacterId { get; set; } = string.Empty;
        public ArtifactBindingKind Kind { get; set; }
        public int DiscoveryTier { get; set; }
        public bool SingleUse { get; set; }
        /// <summary>
        /// The pending-use and consumed fields are nullable; null means no use is pending or the
        /// artifact has not been used up.
        /// </summary>
        public string PendingUseOperationId { get; set; }
        public string PendingUseCharacterId { get; set; }
        public double? PendingUseAtTotalHours { get; set; }
        public double? ConsumedAtTotalHours { get; set; }
    }

    public sealed class ArtifactBindingStoreState
    {
        /// <summary>
        /// The serializer accepts stored versions 1 through this value, and a missing version is
        /// read as this value.
        /// </summary>
        public const int CurrentSchemaVersion = 3;

        public int SchemaVersion { get; set; } = CurrentSchemaVersion;
        public Dictionary<string, ArtifactBindingRecord> Bindings { get; set; } = new();
        /// <summary>
        /// Maps a binding key to a text reason. The deserializer fills it for entries it could not
        /// read.
        /// </summary>
        public Dictionary<string, string> Quarantine { get; set; } = new(StringComparer.Ordinal);
    }

    public sealed record RuneLessonInscriptionResult(
        bool Success,
        string LanguageKey,
        string Detail = null);
}
