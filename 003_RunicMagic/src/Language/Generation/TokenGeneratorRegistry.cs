/*
 * Maps generator codes and semantic bindings from the asset catalog, and picks the generator for
 * each word candidate. Construction throws on duplicate generator codes, duplicate binding
 * semantic IDs, unsupported generator types, or unless exactly one generator is marked default.
 * Each candidate gets its own random stream, seeded from the world seed, the semantic ID and the
 * attempt number, so results can be reproduced.
 */
using RunicMagic.Core.Configuration;

namespace RunicMagic.Language.Generation;

internal sealed class TokenGeneratorRegistry
{
    private readonly Dictionary<string, ITokenGenerator> generators;
    private readonly Dictionary<string, GeneratorBindingDefinition> bindings;
    private readonly ITokenGenerator defaultGenerator;

    public TokenGeneratorRegistry(MagicAssetCatalog catalog)
    {
        generators = catalog.Generators.ToDictionary(
            static definition => definition.Code,
            CreateGenerator,
            StringComparer.Ordinal);
        bindings = catalog.Bindings.ToDictionary(static binding => binding.SemanticId, StringComparer.Ordinal);
        var defaultGeneratorDefinition = catalog.Generators.Single(static item => item.IsDefault);
        defaultGenerator = generators[defaultGeneratorDefinition.Code];
    }

    public string GenerateCandidate(string semanticId, long generationSeed, int attempt)
    {
        bindings.TryGetValue(semanticId, out var binding);
        // Unbound semantics use the default generator. A binding that names an unknown generator
        // code throws KeyNotFoundException here.
        var generator = binding is null ? defaultGenerator : generators[binding.Generator];
        // A static token would collide again on every retry, so retries fall back to the default
        // generator and drop the binding so that its part range no longer applies.
        if (attempt > 0 && generator is StaticTokenGenerator)
        {
            generator = defaultGenerator;
            binding = null;
        }

        var random = new DeterministicRandom(MagicLanguageSeed.ForSemantic(generationSeed, semanticId, attempt));
        return generator.Generate(semanticId, binding, random);
    }

    private static ITokenGenerator CreateGenerator(TokenGeneratorDefinition definition) => definition.Type switch
    {
        "mixed_groups" => new MixedGroupsTokenGenerator(definition),
        "static_token" => new StaticTokenGenerator(definition),
        _ => throw new InvalidOperationException($"Unsupported RunicMagic generator type '{definition.Type}'.")
    };
}
