/*
 * Builds a token by joining randomly chosen parts, each taken from a weighted group of token
 * fragments. Generate picks the part count, then repeatedly chooses a group through
 * GetAllowedGroups and SelectWeightedGroup and appends a random token from it. The run of
 * consecutive picks from one group is tracked, so that MaxConsecutiveGroups caps how often a
 * single group repeats. The constructor validates the definition, so every group has positive
 * weight and at least one token without whitespace.
 */
using System.Text;
using RunicMagic.Core.Configuration;

namespace RunicMagic.Language.Generation;

internal sealed class MixedGroupsTokenGenerator : ITokenGenerator
{
    private readonly TokenGeneratorDefinition definition;

    public MixedGroupsTokenGenerator(TokenGeneratorDefinition definition)
    {
        this.definition = definition;
        ValidateDefinition();
    }

    public string Code => definition.Code;

    public string Generate(string semanticId, GeneratorBindingDefinition? binding, DeterministicRandom random)
    {
        // Binding values override the definition's range. The result is checked here on every call
        // because bindings are not validated in the constructor.
        var minimum = binding?.MinParts ?? definition.MinParts;
        var maximum = binding?.MaxParts ?? definition.MaxParts;
        if (minimum < 1 || maximum < minimum)
            throw new InvalidOperationException($"Invalid part range {minimum}..{maximum} for semantic ID '{semanticId}'.");

        // For example, min 2 and max 4 add NextInt(3) to 2.
        var parts = minimum + random.NextInt(maximum - minimum + 1);
        var token = new StringBuilder();
        TokenGroupDefinition? previousGroup = null;
        var consecutiveGroupCount = 0;
        for (var index = 0; index < parts; index++)
        {
            var group = SelectWeightedGroup(GetAllowedGroups(previousGroup, consecutiveGroupCount), random);
            // Groups are compared by reference, so two groups with identical contents still count
            // as different groups.
            if (ReferenceEquals(previousGroup, group)) consecutiveGroupCount += 1;
            else { previousGroup = group; consecutiveGroupCount = 1; }
            token.Append(group.Tokens[random.NextInt(group.Tokens.Count)]);
        }
        return token.ToString();
    }

    /// <summary>
    /// Once a group has been picked MaxConsecutiveGroups times in a row, it is left out of the next
    /// pick. With a limit of 2, picking A then A excludes A next time. A single group is never
    /// excluded, because that would leave nothing to choose from.
    /// </summary>
    private IReadOnlyList<TokenGroupDefinition> GetAllowedGroups(
        TokenGroupDefinition? previousGroup,
        int consecutiveGroupCount) =>
        definition.Groups.Count == 1 || previousGroup is null || consecutiveGroupCount < definition.MaxConsecutiveGroups
            ? definition.Groups
            : definition.Groups.Where(group => !ReferenceEquals(group, previousGroup)).ToList();

    /// <summary>
    /// Walks the groups, subtracting weights until the threshold falls below zero. With weights 1
    /// and 3 and a threshold of 2.5, the first group leaves 1.5 and the second leaves -0.5, so the
    /// second is chosen.
    /// </summary>
    private static TokenGroupDefinition SelectWeightedGroup(
        IReadOnlyList<TokenGroupDefinition> groups,
        DeterministicRandom random)
    {
        var totalWeight = groups.Sum(group => group.Weight);
        var threshold = random.NextDouble() * totalWeight;
        foreach (var group in groups)
        {
            threshold -= group.Weight;
            if (threshold < 0.0) return group;
        }
        // Fallback for floating-point rounding that leaves the threshold at or slightly above zero
        // after the last group.
        return groups[^1];
    }

    private void ValidateDefinition()
    {
        if (definition.MinParts < 1 || definition.MaxParts < definition.MinParts)
            throw new InvalidOperationException($"Generator '{Code}' has invalid minParts/maxParts values.");
        if (definition.MaxConsecutiveGroups < 1)
            throw new InvalidOperationException(
                $"Generator '{Code}' must allow at least one consecutive group.");
        if (definition.Groups.Count == 0)
            throw new InvalidOperationException($"Generator '{Code}' has no token groups.");
        foreach (var group in definition.Groups)
        {
            if (group.Weight <= 0.0 || group.Tokens.Count == 0)
                throw new InvalidOperationException($"Generator '{Code}' contains an empty or non-positive token group.");
            // Tokens are concatenated with no separator, so whitespace in a part would break the
            // whitespace-free token rule that WorldLexicon enforces.
            if (group.Tokens.Any(token => string.IsNullOrEmpty(token) || token.Any(char.IsWhiteSpace)))
                throw new InvalidOperationException($"Generator '{Code}' contains an empty token part or whitespace.");
        }
    }
}
