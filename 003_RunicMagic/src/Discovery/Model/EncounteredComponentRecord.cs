/*
 * First encounter of a semantic component, keeping the source, tier, time and discovery ID from
 * that first encounter.
 */
using RunicMagic.Discovery.Model;

namespace RunicMagic.Discovery.Model;

public sealed class EncounteredComponentRecord
{
    public string SemanticId { get; set; } = string.Empty;

    public DiscoverySourceKind SourceKind { get; set; }

    public int DiscoveryTier { get; set; }

    public double FirstEncounteredTotalHours { get; set; }

    public string FirstDiscoveryId { get; set; } = string.Empty;

    public string SourceId { get; set; } = string.Empty;
}
