/*
 * Creates or restores a world's magic language: a shuffled spell grammar and a unique token for
 * each enabled semantic ID in the catalog. Create derives the seed, language ID and grammar, then
 * hands off to RestoreAndComplete, which also serves saved state. Restoring validates the state,
 * renames legacy semantic IDs, builds a WorldLexicon, drops words whose semantics are no longer
 * enabled, and generates any missing ones. The completed mappings are then written back into the
 * state object.
 */
using RunicMagic.Core.Configuration;
using RunicMagic.Language.Model;

namespace RunicMagic.Language.Generation;

internal sealed class WorldLanguageGenerator
{
    private const int MaxCollisionAttempts = 1024;
    /// <summary>
    /// Pairs that rename saved semantic IDs to their current IDs before the lexicon is built.
    /// </summary>
    private static readonly (string LegacySemanticId, string CurrentSemanticId)[] SemanticAliases =
    {
        ("descriptor:duration.long", "descriptor:projectile_range.long"),
        ("action:smelt_item", "action:heat_item")
    };
    private readonly MagicAssetCatalog catalog;
    private readonly TokenGeneratorRegistry generatorRegistry;

    public WorldLanguageGenerator(MagicAssetCatalog catalog, TokenGeneratorRegistry generatorRegistry)
    {
        this.catalog = catalog;
        this.generatorRegistry = generatorRegistry;
    }

    public WorldLexicon Create(long worldSeed, string savegameIdentifier)
    {
        var generationSeed = MagicLanguageSeed.FromWorldIdentity(worldSeed, savegameIdentifier);
        var state = new MagicLanguageState
        {
            SchemaVersion = 1,
            GenerationSeed = generationSeed,
            LanguageId = MagicLanguageSeed.CreateLanguageId(generationSeed),
            SpellStructure = CreateGrammar(generationSeed)
        };
        // New and restored worlds share one completion path; a new state simply starts with an
        // empty word map.
        return RestoreAndComplete(state);
    }

    public WorldLexicon RestoreAndComplete(MagicLanguageState state)
    {
        // Validation runs before migration, so a bad saved state fails before anything is changed.
        ValidateState(state);
        MigrateSemanticAliases(state);
        var lexicon = new WorldLexicon(state);
        var activeSemanticIds = GetActiveSemanticIds().ToHashSet(StringComparer.Ordinal);
        // Removal happens before generation, so tokens of disabled semantics are freed and can be
        // picked for new words.
        lexicon.RetainSemantics(activeSemanticIds);
        // Ordinal order keeps generation deterministic, because whether a candidate collides
        // depends on the tokens already added.
        foreach (var semanticId in activeSemanticIds.OrderBy(id => id, StringComparer.Ordinal))
        {
            if (!lexicon.ContainsSemantic(semanticId))
                AddGeneratedWord(lexicon, semanticId, state.GenerationSeed);
        }
        // Writing back keeps the state in step with the retains and additions made above.
        lexicon.CopyMappingsToState();
        return lexicon;
    }

    private static void MigrateSemanticAliases(MagicLanguageState state)
    {
        foreach (var (legacySemanticId, currentSemanticId) in SemanticAliases)
            MigrateSemanticAlias(state, legacySemanticId, currentSemanticId);
    }

    private static void MigrateSemanticAlias(MagicLanguageState state, string legacySemanticId, string currentSemanticId)
    {
        if (!state.Words.TryGetValue(legacySemanticId, out var legacyToken))
            return;

        // An existing word for the current ID wins. The legacy entry is removed either way, so at
        // most one of the two keeps a token.
        if (!state.Words.ContainsKey(currentSemanticId))
            state.Words[currentSemanticId] = legacyToken;
        state.Words.Remove(legacySemanticId);
    }

    private void AddGeneratedWord(WorldLexicon lexicon, string semanticId, long generationSeed)
    {
        // Each attempt gets its own seed, so a colliding candidate is followed by a different one.
        // After MaxCollisionAttempts failures the method throws.
        for (var attempt = 0; attempt < MaxCollisionAttempts; attempt++)
        {
            var token = generatorRegistry.GenerateCandidate(semanticId, generationSeed, attempt);
            if (!lexicon.ContainsToken(token))
            {
                lexicon.Add(semanticId, token);
                return;
            }
        }
        throw new InvalidOperationException(
            $"Could not generate a unique token for '{semanticId}' after {MaxCollisionAttempts} attempts.");
    }

    /// <summary>
    /// An ID enabled in any of the four catalogs counts as active, even if the same ID is disabled
    /// in another.
    /// </summary>
    private IEnumerable<string> GetActiveSemanticIds()
    {
        return catalog.Subjects
            .Concat(catalog.Actions)
            .Concat(catalog.Descriptors)
            .Concat(catalog.Operators)
            .Where(component => component.Enabled)
            .Select(component => component.Id)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal);
    }

    /// <summary>
    /// Fisher–Yates shuffle of every MagicGrammarPart value, seeded from the grammar seed, so the
    /// same world always gets the same order.
    /// </summary>
    private static List<MagicGrammarPart> CreateGrammar(long generationSeed)
    {
        var parts = Enum.GetValues<MagicGrammarPart>().ToList();
        var random = new DeterministicRandom(MagicLanguageSeed.ForGrammar(generationSeed));
        for (var index = parts.Count - 1; index > 0; index--)
        {
            var swap = random.NextInt(index + 1);
            (parts[index], parts[swap]) = (parts[swap], parts[index]);
        }
        return parts;
    }

    private static void ValidateState(MagicLanguageState state)
    {
        if (state.SchemaVersion != 1)
            throw new InvalidOperationException(
                $"Unsupported RunicMagic world language schema version {state.SchemaVersion}.");
        if (string.IsNullOrWhiteSpace(state.LanguageId) || state.LanguageId.Length > 128)
            throw new InvalidOperationException("RunicMagic world language has an invalid languageId.");
        // The structure must hold exactly three entries, with no duplicates, covering every
        // MagicGrammarPart value.
        if (state.SpellStructure is null ||
            state.SpellStructure.Count != 3 ||
            state.SpellStructure.Distinct().Count() != 3 ||
            !Enum.GetValues<MagicGrammarPart>().All(state.SpellStructure.Contains))
            throw new InvalidOperationException("RunicMagic world language grammar is invalid.");
        if (state.Words is null) throw new InvalidOperationException("RunicMagic world language has no word map.");
        // These limits match those in WorldLexicon.Add, so a state that passes here does not fail
        // on size when loaded.
        if (state.Words.Count > 4096)
            throw new InvalidOperationException(
                $"RunicMagic world language contains too many words ({state.Words.Count}).");
        if (state.Words.Any(pair => string.IsNullOrWhiteSpace(pair.Key) || pair.Key.Length > 128 ||
            string.IsNullOrWhiteSpace(pair.Value) || pair.Value.Length > 128 || pair.Value.Any(char.IsWhiteSpace)))
            throw new InvalidOperationException("RunicMagic world language contains an invalid semantic ID or token.");
    }
}
