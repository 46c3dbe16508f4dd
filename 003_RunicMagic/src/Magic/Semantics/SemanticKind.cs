/*
 * Classifies a semantic entry as a subject, action, descriptor or operator.
 */
namespace RunicMagic.Magic.Semantics;

public enum SemanticKind
{
    Subject,
    Action,
    Descriptor,
    Operator
}
