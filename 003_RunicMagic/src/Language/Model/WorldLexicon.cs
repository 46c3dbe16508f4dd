/*
 * Bidirectional map between semantic IDs and tokens, built from and written back to a
 * MagicLanguageState. Add keeps both directions unique and consistent, and RetainSemantics drops
 * unused entries from both. Mutations stay inside the lexicon until CopyMappingsToState replaces
 * State.Words with a fresh copy.
 */
using System.Collections.Generic;
using System.Linq;

namespace RunicMagic.Language.Model;

public sealed class WorldLexicon
{
    private readonly Dictionary<string, string> semanticToToken;
    private readonly Dictionary<string, string> tokenToSemantic;

    public WorldLexicon(MagicLanguageState state)
    {
        State = state;
        semanticToToken = new Dictionary<string, string>(StringComparer.Ordinal);
        tokenToSemantic = new Dictionary<string, string>(StringComparer.Ordinal);
        // A saved state with an invalid entry, a duplicate token or more than 4096 words throws
        // here.
        foreach (var (semanticId, token) in state.Words) Add(semanticId, token);
    }

    public MagicLanguageState State { get; }
    public IReadOnlyDictionary<string, string> SemanticToToken => semanticToToken;
    public IReadOnlyDictionary<string, string> TokenToSemantic => tokenToSemantic;

    public bool ContainsSemantic(string semanticId) => semanticToToken.ContainsKey(semanticId);
    public bool ContainsToken(string token) => tokenToSemantic.ContainsKey(token);
    public bool TryGetToken(string semanticId, out string token) => semanticToToken.TryGetValue(semanticId, out token!);
    public bool TryGetSemantic(string token, out string semanticId) => tokenToSemantic.TryGetValue(token, out semanticId!);

    /// <summary>
    /// Rejects IDs or tokens that are empty or longer than 128 characters, tokens containing
    /// whitespace, and additions beyond 4096 entries. The limit is checked before adding, so 4096
    /// is the maximum reachable count.
    /// </summary>
    internal void Add(string semanticId, string token)
    {
        if (string.IsNullOrWhiteSpace(semanticId) || semanticId.Length > 128)
            throw new InvalidOperationException("World lexicon contains an invalid semantic ID.");
        if (string.IsNullOrWhiteSpace(token) || token.Length > 128 || token.Any(char.IsWhiteSpace))
            throw new InvalidOperationException($"World lexicon token for '{semanticId}' is empty or contains whitespace.");
        if (semanticToToken.Count >= 4096)
            throw new InvalidOperationException("World lexicon reached its hard word limit.");
        if (!semanticToToken.TryAdd(semanticId, token))
            throw new InvalidOperationException($"World lexicon contains duplicate semantic ID '{semanticId}'.");
        if (!tokenToSemantic.TryAdd(token, semanticId))
        {
            // Removes the entry just added, so the two maps never disagree after a duplicate-token
            // failure.
            semanticToToken.Remove(semanticId);
            throw new InvalidOperationException($"World lexicon contains duplicate token '{token}'.");
        }
    }

    /// <summary>
    /// Returns the number of entries removed. The keys are copied to an array first because the
    /// dictionary is modified inside the loop.
    /// </summary>
    internal int RetainSemantics(IReadOnlySet<string> activeSemanticIds)
    {
        var inactive = semanticToToken.Keys.Where(id => !activeSemanticIds.Contains(id)).ToArray();
        foreach (var semanticId in inactive)
        {
            var token = semanticToToken[semanticId];
            semanticToToken.Remove(semanticId);
            tokenToSemantic.Remove(token);
        }
        return inactive.Length;
    }

    /// <summary>
    /// Replaces State.Words with a new dictionary, so later lexicon changes do not reach the state
    /// until this is called again.
    /// </summary>
    internal void CopyMappingsToState() => State.Words = semanticToToken.ToDictionary(
        static pair => pair.Key,
        static pair => pair.Value,
        StringComparer.Ordinal);
}
