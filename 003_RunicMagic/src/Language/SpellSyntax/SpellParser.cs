/*
 * Turns whitespace-separated spell text into a Spell. Each token is resolved through the world
 * lexicon to a semantic id, and through the semantic registry to its kind. The text is split on
 * this world's AND token into effect segments. Each segment is matched against the grammar order
 * in the lexicon state, and only the first segment carries the Subject. Descriptor slots take runs
 * of descriptors, each optionally preceded by COPY operators whose multipliers repeat the
 * descriptor. User errors come back as a failed result with a token index; only a lexicon with no
 * AND token throws.
 */
using RunicMagic.Language.Model;
using RunicMagic.Magic.Model;
using RunicMagic.Magic.Semantics;

namespace RunicMagic.Language.SpellSyntax;

public sealed class SpellParser
{
    /// <summary>
    /// These limits have the same values as those in SpellSerializer. Changing one side alone lets
    /// one accept text or spells the other rejects.
    /// </summary>
    private const int MaxTokensPerSpellText = 256;
    private const int MaxEffectsPerSpell = 16;
    private const int MaxDescriptorsPerEffect = 64;
    private const string OperatorAndId = "other:and";

    private readonly SemanticRegistry semantics;
    private readonly WorldLexicon lexicon;

    public SpellParser(SemanticRegistry semantics, WorldLexicon lexicon)
    {
        this.semantics = semantics;
        this.lexicon = lexicon;
    }

    public SpellParseResult Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return SpellParseResult.Failed(SpellParseErrorCode.EmptyInput, -1, "No spell text was provided.");
        }

        // A null separator array splits on any whitespace, and dropping empty entries keeps runs
        // of spaces or newlines from producing empty tokens.
        string[] tokens = text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length > MaxTokensPerSpellText)
        {
            // The reported index is the first token past the limit, index 256.
            return SpellParseResult.Failed(SpellParseErrorCode.TooManyTokens, MaxTokensPerSpellText,
                $"Spell input exceeds {MaxTokensPerSpellText} tokens.");
        }

        // The AND word differs per world, so it is looked up from the lexicon on each parse.
        if (!lexicon.TryGetToken(OperatorAndId, out string? andToken))
        {
            throw new InvalidOperationException("The world lexicon has no AND operator token.");
        }

        SpellParseResult? segmentationFailure = SplitSegments(tokens, andToken, out List<TokenSegment> segments);
        if (segmentationFailure is not null)
        {
            return segmentationFailure;
        }
        if (segments.Count > MaxEffectsPerSpell)
        {
            // Reports the start of the seventeenth segment, the first one over the limit.
            return SpellParseResult.Failed(SpellParseErrorCode.TooManyEffects, segments[MaxEffectsPerSpell].Start,
                $"A spell cannot contain more than {MaxEffectsPerSpell} effects.");
        }

        string? subjectId = null;
        var effects = new List<SpellEffect>();
        // Only segment 0 parses a Subject; every later effect shares that subject.
        for (int index = 0; index < segments.Count; index++)
        {
            (string? segmentSubject, SpellEffect? effect, SpellParseResult? failure) =
                ParseSegment(tokens, segments[index], includeSubject: index == 0);
            if (failure is not null)
            {
                return failure;
            }

            if (index == 0)
            {
                subjectId = segmentSubject;
            }
            // ParseSegment returns either a failure or an effect, so the effect is non-null once
            // failure is null.
            effects.Add(effect!);
        }

        if (subjectId is null)
        {
            return SpellParseResult.Failed(SpellParseErrorCode.MissingSubject, 0, "The first spell effect has no Subject.");
        }

        return SpellParseResult.Succeeded(new Spell(subjectId, effects));
    }

    /// <summary>
    /// Cuts the tokens into half-open [Start, End) ranges between AND tokens. For example, [x, AND,
    /// y, z] gives (0,1) and (2,4). [AND, x] fails at 0, [x, AND, AND, y] fails at 2, and [x, AND]
    /// fails at index 1. The token list is never empty here because blank text was rejected
    /// earlier.
    /// </summary>
    private SpellParseResult? SplitSegments(IReadOnlyList<string> tokens, string andToken, out List<TokenSegment> segments)
    {
        segments = new List<TokenSegment>();
        int start = 0;
        for (int index = 0; index < tokens.Count; index++)
        {
            if (!string.Equals(tokens[index], andToken, StringComparison.Ordinal))
            {
                continue;
            }
            if (index == start)
            {
                return SpellParseResult.Failed(SpellParseErrorCode.EmptyEffect, index, "AND cannot begin a spell or follow another AND.");
            }

            segments.Add(new TokenSegment(start, index));
            start = index + 1;
        }

        if (start == tokens.Count)
        {
            return SpellParseResult.Failed(SpellParseErrorCode.EmptyEffect, tokens.Count - 1, "AND cannot end a spell.");
        }
        segments.Add(new TokenSegment(start, tokens.Count));
        return null;
    }

    /// <summary>
    /// Consumes one segment left to right following the grammar order. For a grammar [SUBJECT,
    /// DESCRIPTOR, ACTION], a later segment is parsed with [DESCRIPTOR, ACTION] only.
    /// </summary>
    private (string? SubjectId, SpellEffect? Effect, SpellParseResult? Failure) ParseSegment(
        IReadOnlyList<string> tokens,
        TokenSegment segment,
        bool includeSubject)
    {
        List<MagicGrammarPart> structure = lexicon.State.SpellStructure
            .Where(part => includeSubject || part is not MagicGrammarPart.SUBJECT)
            .ToList();

        int cursor = segment.Start;
        string? subjectId = null;
        string? actionId = null;
        var descriptors = new List<string>();

        for (int partIndex = 0; partIndex < structure.Count; partIndex++)
        {
            MagicGrammarPart part = structure[partIndex];
            // The kind of the following part tells a descriptor slot where to stop. When the
            // descriptor slot is last, this is null, and the slot runs to the end of the segment.
            SemanticKind? nextKind = partIndex + 1 < structure.Count ? ToSemanticKind(structure[partIndex + 1]) : null;
            if (part is MagicGrammarPart.DESCRIPTOR)
            {
                SpellParseResult? failure = ParseDescriptorSlot(tokens, segment.End, nextKind, ref cursor, descriptors);
                if (failure is not null)
                {
                    return (null, null, failure);
                }
                continue;
            }

            SemanticKind expectedKind = ToSemanticKind(part);
            // Only Subject and Action parts reach this point, so any part other than Subject is
            // reported as a missing Action.
            if (cursor >= segment.End)
            {
                SpellParseErrorCode code = expectedKind switch
                {
                    SemanticKind.Subject => SpellParseErrorCode.MissingSubject,
                    _ => SpellParseErrorCode.MissingAction,
                };
                return (null, null, SpellParseResult.Failed(code, cursor, $"Expected {expectedKind}, but the effect ended."));
            }

            string token = tokens[cursor];
            if (!TryResolve(token, out string semanticId, out SemanticEntry entry))
            {
                return (null, null, SpellParseResult.Failed(SpellParseErrorCode.UnknownToken, cursor, $"Unknown magic token '{token}'."));
            }
            // A COPY operator in a Subject or Action slot gets its own error code, checked before
            // the general kind mismatch.
            if (entry.Kind == SemanticKind.Operator && MagicSemanticIds.TryGetCopyMultiplier(semanticId, out _))
            {
                return (null, null, SpellParseResult.Failed(SpellParseErrorCode.CopyOutsideDescriptor, cursor, "COPY operators can only appear in a Descriptor slot."));
            }
            if (entry.Kind != expectedKind)
            {
                return (null, null, SpellParseResult.Failed(SpellParseErrorCode.UnexpectedToken, cursor,
                    $"Expected {expectedKind}, but '{token}' resolves to {entry.Kind}."));
            }

            if (expectedKind is SemanticKind.Subject)
            {
                subjectId = semanticId;
            }
            else
            {
                actionId = semanticId;
            }
            cursor++;
        }

        // Tokens left over after every grammar part is consumed, such as a second Action, are
        // rejected here.
        if (cursor != segment.End)
        {
            return (null, null, SpellParseResult.Failed(SpellParseErrorCode.UnexpectedToken, cursor,
                $"Unexpected token '{tokens[cursor]}' after the effect was complete."));
        }
        // Covers a grammar with no SUBJECT part, where the loop never assigns a subject for the
        // first effect.
        if (includeSubject && subjectId is null)
        {
            return (null, null, SpellParseResult.Failed(SpellParseErrorCode.MissingSubject, segment.Start, "The first effect requires a Subject."));
        }
        // Likewise covers a grammar with no ACTION part.
        if (actionId is null)
        {
            return (null, null, SpellParseResult.Failed(SpellParseErrorCode.MissingAction, segment.Start, "Every effect requires an Action."));
        }

        return (subjectId, new SpellEffect(actionId, descriptors), null);
    }

    /// <summary>
    /// Advances the shared cursor through zero or more descriptors. Each round collects consecutive
    /// COPY operators, multiplies their multipliers, then reads one descriptor that is added that
    /// many times. If COPY tokens resolve to multipliers 2 and 3 before descriptor D, D is added 6
    /// times. The slot ends without error at the segment end, or at an uncopied token of the next
    /// part's kind, leaving the cursor on that token.
    /// </summary>
    private SpellParseResult? ParseDescriptorSlot(
        IReadOnlyList<string> tokens,
        int segmentEnd,
        SemanticKind? nextKind,
        ref int cursor,
        List<string> descriptors)
    {
        while (cursor < segmentEnd)
        {
            int operatorStart = cursor;
            int multiplier = 1;
            bool usedCopy = false;

            while (cursor < segmentEnd
                   && TryResolve(tokens[cursor], out string copySemanticId, out SemanticEntry copyEntry)
                   && copyEntry.Kind == SemanticKind.Operator
                   && MagicSemanticIds.TryGetCopyMultiplier(copySemanticId, out int copyMultiplier))
            {
                usedCopy = true;
                // Checks before multiplying, so the product never passes the descriptor limit.
                // With multiplier 21 and copy 3, 64/3 is 21 and the check passes, giving 63. With
                // multiplier 22, the check fails, because the product would be 66.
                if (multiplier > MaxDescriptorsPerEffect / copyMultiplier)
                {
                    return SpellParseResult.Failed(SpellParseErrorCode.CopyLimitExceeded, cursor,
                        "COPY multiplier exceeds the descriptor limit.");
                }
                multiplier *= copyMultiplier;
                cursor++;
            }

            // An empty or finished descriptor slot is fine, but a COPY with nothing after it is
            // not.
            if (cursor >= segmentEnd)
            {
                return usedCopy
                    ? SpellParseResult.Failed(SpellParseErrorCode.DanglingCopyOperator, operatorStart, "A COPY operator must be followed by a Descriptor.")
                    : null;
            }

            if (!TryResolve(tokens[cursor], out string descriptorId, out SemanticEntry entry))
            {
                return SpellParseResult.Failed(SpellParseErrorCode.UnknownToken, cursor, $"Unknown magic token '{tokens[cursor]}'.");
            }
            // An uncopied token of the next part's kind ends the slot. When a COPY is pending, the
            // same token is an error instead.
            if (!usedCopy && nextKind is { } expectedNextKind && entry.Kind == expectedNextKind)
            {
                return null;
            }
            if (entry.Kind != SemanticKind.Descriptor)
            {
                return SpellParseResult.Failed(usedCopy ? SpellParseErrorCode.DanglingCopyOperator : SpellParseErrorCode.UnexpectedToken,
                    cursor,
                    usedCopy
                        ? "A COPY operator must be followed by a Descriptor."
                        : $"Expected Descriptor, but '{tokens[cursor]}' resolves to {entry.Kind}.");
            }

            SpellParseResult? addFailure = AddDescriptors(descriptors, descriptorId, entry, multiplier, cursor);
            if (addFailure is not null)
            {
                return addFailure;
            }
            cursor++;
        }

        return null;
    }

    private static SpellParseResult? AddDescriptors(List<string> descriptors, string descriptorId, SemanticEntry entry, int multiplier, int tokenIndex)
    {
        // The whole repeated batch must fit. For example, 60 existing descriptors plus a
        // multiplier of 8 fails.
        if (descriptors.Count + multiplier > MaxDescriptorsPerEffect)
        {
            return SpellParseResult.Failed(SpellParseErrorCode.TooManyDescriptors, tokenIndex,
                $"An effect cannot contain more than {MaxDescriptorsPerEffect} descriptors.");
        }
        // A descriptor that disallows duplicates may appear once. It fails when multiplied by a
        // COPY or when it appears again later in the same effect.
        if (!entry.AllowsDuplicates && (multiplier > 1 || descriptors.Contains(descriptorId, StringComparer.Ordinal)))
        {
            return SpellParseResult.Failed(SpellParseErrorCode.DuplicateDescriptorNotAllowed, tokenIndex,
                $"Descriptor '{descriptorId}' does not allow duplicates.");
        }

        for (int index = 0; index < multiplier; index++)
        {
            descriptors.Add(descriptorId);
        }
        return null;
    }

    /// <summary>
    /// Two-stage lookup. A token known to the lexicon but whose semantic id is absent from the
    /// registry also fails, and is reported as an unknown token.
    /// </summary>
    private bool TryResolve(string token, out string semanticId, out SemanticEntry entry)
    {
        if (!lexicon.TryGetSemantic(token, out semanticId!))
        {
            entry = null!;
            return false;
        }
        return semantics.TryGet(semanticId, out entry!);
    }

    /// <summary>
    /// Throws for any grammar part other than the three mapped here.
    /// </summary>
    private static SemanticKind ToSemanticKind(MagicGrammarPart part) => part switch
    {
        MagicGrammarPart.SUBJECT => SemanticKind.Subject,
        MagicGrammarPart.ACTION => SemanticKind.Action,
        MagicGrammarPart.DESCRIPTOR => SemanticKind.Descriptor,
        _ => throw new InvalidOperationException("Unknown RunicMagic grammar part."),
    };

    private readonly record struct TokenSegment(int Start, int End);
}
