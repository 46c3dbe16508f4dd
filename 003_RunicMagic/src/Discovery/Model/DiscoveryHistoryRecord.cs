/*
 * One logged discovery event: its source, its tier, when it happened, how many components it added
 * and whether it added an observation.
 */
using RunicMagic.Discovery.Model;

namespace RunicMagic.Discovery.Model;

public sealed class DiscoveryHistoryRecord
{
    public string DiscoveryId { get; set; } = string.Empty;

    public string SourceId { get; set; } = string.Empty;

    public DiscoverySourceKind SourceKind { get; set; }

    public int DiscoveryTier { get; set; }

    public double DiscoveredAtTotalHours { get; set; }

    public int NewComponentCount { get; set; }

    public bool AddedObservation { get; set; }
}
