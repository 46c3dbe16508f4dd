namespace RunicMagic.Core.Configuration;

/// <summary>
/// Declarative, semantically meaningful token selection group.
/// </summary>
public sealed class TokenGroupDefinition
{
    /// <summary>
    /// Relative weight among the groups of one generator; the default of 1 makes unweighted groups
    /// equally likely.
    /// </summary>
    public double Weight { get; set; } = 1;

    public List<string> Tokens { get; set; } = new();
}
