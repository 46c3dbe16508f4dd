/*
 * One spell observation: the token text seen, its source and context, the discovery tier and when
 * it was observed.
 */
using RunicMagic.Discovery.Model;

namespace RunicMagic.Discovery.Model;

public sealed class ObservedSpellRecord
{
    public string ObservationId { get; set; } = string.Empty;

    public string TokenText { get; set; } = string.Empty;

    public DiscoverySourceKind SourceKind { get; set; }

    public string SourceId { get; set; } = string.Empty;

    public string Context { get; set; } = string.Empty;

    public int DiscoveryTier { get; set; }

    public double ObservedAtTotalHours { get; set; }
}
