using RunicMagic.Language.Model;

namespace RunicMagic.Language.Model;

/// <summary>
/// Mandatory spell-building order: primary subject, directive action, then
/// modifiers.
/// </summary>
public enum MagicGrammarPart
{
    /// <summary>
    /// Members are declared in the required spell order, so reordering them changes their ordinals.
    /// </summary>
    SUBJECT,
    ACTION,
    DESCRIPTOR
}
