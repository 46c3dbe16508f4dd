namespace RunicMagic.Core.Configuration;

/// <summary>
/// Preferences for the cost-affecting optional inputs among the cast components.
/// </summary>
public static class OptionalCastReagentModes
{
    /// <summary>
    /// These are config strings, and a misspelt mode matches neither constant.
    /// </summary>
    public const string AllOrNothing = "all_or_nothing";
    public const string Proportional = "proportional";
}
