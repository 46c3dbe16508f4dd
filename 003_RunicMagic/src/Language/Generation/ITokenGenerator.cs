/*
 * A generator exposes a Code and produces a string from a semantic id, a binding definition and a
 * deterministic random source.
 */
using RunicMagic.Core.Configuration;

namespace RunicMagic.Language.Generation;

internal interface ITokenGenerator
{
    string Code { get; }

    string Generate(string semanticId, GeneratorBindingDefinition binding, DeterministicRandom random);
}
