/*
 * Defines the reasons a spell parse can fail and the size limits for parsed input.
 */
using RunicMagic.Language.Model;
using RunicMagic.Magic.Model;
using RunicMagic.Magic.Semantics;

namespace RunicMagic.Language.SpellSyntax;

public enum SpellParseErrorCode
{
    None,
    EmptyInput,
    TooManyTokens,
    TooManyEffects,
    EmptyEffect,
    UnknownToken,
    UnexpectedToken,
    MissingSubject,
    MissingAction,
    CopyOutsideDescriptor,
    DanglingCopyOperator,
    CopyLimitExceeded,
    TooManyDescriptors,
    DuplicateDescriptorNotAllowed
}

public static class SpellSyntaxLimits
{
    /// <summary>
    /// With 16 effects at 64 descriptors each, a single spell can reach 1,024 descriptors while
    /// staying within 256 input tokens.
    /// </summary>
    public const int MaxInputTokens = 256;
    public const int MaxEffects = 16;
    public const int MaxDescriptorsPerEffect = 64;
}
