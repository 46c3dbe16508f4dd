/*
 * Parse outcome plus the semantic IDs still missing. Allowed needs a successful parse and no
 * missing IDs.
 */
using RunicMagic.Language.SpellSyntax;

namespace RunicMagic.Discovery.Services;

public sealed class TokenKnowledgeCheckResult
{
    public TokenKnowledgeCheckResult(SpellParseResult parseResult, IEnumerable<string> missingSemanticIds)
    {
        ParseResult = parseResult;
        // Copied into an array at construction.
        MissingSemanticIds = missingSemanticIds.ToArray();
    }

    public bool Allowed => ParseResult.Success && MissingSemanticIds.Count == 0;

    public SpellParseResult ParseResult { get; }

    public IReadOnlyList<string> MissingSemanticIds { get; }
}
