/*
 * Interpretation text for one semantic ID and the time it was last updated.
 */
using RunicMagic.Discovery.Model;

namespace RunicMagic.Discovery.Model;

public sealed class ResearchEntryRecord
{
    public string SemanticId { get; set; } = string.Empty;

    public string Interpretation { get; set; } = string.Empty;

    public double UpdatedAtTotalHours { get; set; }
}
