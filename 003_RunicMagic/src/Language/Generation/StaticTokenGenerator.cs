/*
 * Generator that ignores randomness and returns the fixed token from the semantic's binding. It
 * throws when the binding is null or its token is empty or contains whitespace. Because the result
 * never varies, TokenGeneratorRegistry stops using it on retry attempts.
 */
using RunicMagic.Core.Configuration;

namespace RunicMagic.Language.Generation;

internal sealed class StaticTokenGenerator : ITokenGenerator
{
    public StaticTokenGenerator(TokenGeneratorDefinition definition) => Code = definition.Code;

    public string Code { get; }

    public string Generate(string semanticId, GeneratorBindingDefinition? binding, DeterministicRandom random)
    {
        if (string.IsNullOrWhiteSpace(binding?.StaticToken) || binding.StaticToken.Any(char.IsWhiteSpace))
            throw new InvalidOperationException(
                $"Static token binding '{semanticId}' requires a non-empty staticToken without whitespace.");
        return binding!.StaticToken!;
    }
}
