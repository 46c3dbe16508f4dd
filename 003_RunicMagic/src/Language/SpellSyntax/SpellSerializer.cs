/*
 * Writes a Spell as token text in the world's grammar order, the reverse of SpellParser. The
 * subject is written once, in the first effect, and each later effect is preceded by the AND
 * token. Runs of equal adjacent descriptors are compressed with COPY tokens when the run length
 * factors fully into 5, 3 and 2. Invalid spells throw InvalidOperationException instead of
 * returning an error. Every id's kind is checked against the semantic registry, and each limit is
 * enforced.
 */
using RunicMagic.Language.Model;
using RunicMagic.Magic.Model;
using RunicMagic.Magic.Semantics;

namespace RunicMagic.Language.SpellSyntax;

public sealed class SpellSerializer
{
    private const int MaxTokensPerSpellText = 256;
    private const int MaxEffectsPerSpell = 16;
    private const int MaxDescriptorsPerEffect = 64;
    private const string OperatorAndId = "other:and";

    private readonly SemanticRegistry semantics;
    private readonly WorldLexicon lexicon;

    public SpellSerializer(SemanticRegistry semantics, WorldLexicon lexicon)
    {
        this.semantics = semantics;
        this.lexicon = lexicon;
    }

    public string Serialize(Spell spell)
    {
        ArgumentNullException.ThrowIfNull(spell);
        // The subject is validated once, before any effect is processed.
        ValidateKind(spell.SubjectId, SemanticKind.Subject);
        if (spell.Effects.Count > MaxEffectsPerSpell)
        {
            throw new InvalidOperationException($"A RunicMagic spell cannot contain more than {MaxEffectsPerSpell} effects.");
        }

        var tokens = new List<string>();
        for (int effectIndex = 0; effectIndex < spell.Effects.Count; effectIndex++)
        {
            SpellEffect effect = spell.Effects[effectIndex];
            // Each effect is validated before its tokens are appended; a failure throws and the
            // partial token list is discarded.
            ValidateEffect(effect);
            if (effectIndex > 0)
            {
                tokens.Add(GetToken(OperatorAndId));
            }

            foreach (MagicGrammarPart part in lexicon.State.SpellStructure)
            {
                if (effectIndex > 0 && part is MagicGrammarPart.SUBJECT)
                {
                    continue;
                }
                switch (part)
                {
                    case MagicGrammarPart.SUBJECT:
                        tokens.Add(GetToken(spell.SubjectId));
                        break;
                    case MagicGrammarPart.ACTION:
                        tokens.Add(GetToken(effect.ActionId));
                        break;
                    case MagicGrammarPart.DESCRIPTOR:
                        AppendDescriptors(tokens, effect.DescriptorIds);
                        break;
                    default:
                        throw new InvalidOperationException("Unknown RunicMagic grammar part.");
                }
            }
        }

        // Checked after building, because the final count depends on COPY compression and the
        // grammar order.
        if (tokens.Count > MaxTokensPerSpellText)
        {
            throw new InvalidOperationException($"Serialized RunicMagic spell exceeds {MaxTokensPerSpellText} tokens.");
        }
        return string.Join(' ', tokens);
    }

    private void ValidateEffect(SpellEffect effect)
    {
        ValidateKind(effect.ActionId, SemanticKind.Action);
        if (effect.DescriptorIds.Count > MaxDescriptorsPerEffect)
        {
            throw new InvalidOperationException($"A RunicMagic effect cannot contain more than {MaxDescriptorsPerEffect} descriptors.");
        }

        // Any repeat of a descriptor that disallows duplicates throws, adjacent or not, matching
        // the parser's rejection of both COPY and later repeats.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string descriptorId in effect.DescriptorIds)
        {
            SemanticEntry entry = ValidateKind(descriptorId, SemanticKind.Descriptor);
            if (!seen.Add(descriptorId) && !entry.AllowsDuplicates)
            {
                throw new InvalidOperationException($"Descriptor '{descriptorId}' does not allow duplicates.");
            }
        }
    }

    /// <summary>
    /// Groups only adjacent equal ids. For example, [A, A, B, A] becomes runs A×2, B×1 and A×1, and
    /// A×2 is written as a COPY 2 token followed by A.
    /// </summary>
    private void AppendDescriptors(List<string> output, IReadOnlyList<string> descriptors)
    {
        int index = 0;
        while (index < descriptors.Count)
        {
            string descriptorId = descriptors[index];
            int count = 1;
            while (index + count < descriptors.Count && string.Equals(descriptors[index + count], descriptorId, StringComparison.Ordinal))
            {
                count++;
            }

            // A run of 6 factors into [3, 2] and is written as COPY 3, COPY 2, D; the parser
            // multiplies these back to 6.
            List<int> copyMultipliers = FactorCopyCount(count);
            if (copyMultipliers.Count > 0)
            {
                foreach (int multiplier in copyMultipliers)
                {
                    output.Add(GetToken(MagicSemanticIds.GetCopySemanticId(multiplier)));
                }
                output.Add(GetToken(descriptorId));
            }
            else
            {
                string token = GetToken(descriptorId);
                for (int repeat = 0; repeat < count; repeat++)
                {
                    output.Add(token);
                }
            }
            index += count;
        }
    }

    /// <summary>
    /// Tried in this order. Each multiplier that is used needs a COPY id with a word in the
    /// lexicon, or GetToken throws.
    /// </summary>
    private static readonly int[] CopyFactors = { 5, 3, 2 };

    private static List<int> FactorCopyCount(int count)
    {
        // A single descriptor never gets a COPY prefix.
        if (count < 2)
        {
            return new List<int>();
        }
        int remaining = count;
        var factors = new List<int>();
        foreach (int factor in CopyFactors)
        {
            while (remaining % factor == 0)
            {
                factors.Add(factor);
                remaining /= factor;
            }
        }
        // A leftover factor falls back to literal repetition. A run of 14 reduces to 7, so D is
        // written 14 times.
        return remaining == 1 ? factors : new List<int>();
    }

    private SemanticEntry ValidateKind(string semanticId, SemanticKind expectedKind)
    {
        SemanticEntry entry = semantics.GetRequired(semanticId);
        if (entry.Kind != expectedKind)
        {
            throw new InvalidOperationException($"Semantic ID '{semanticId}' is {entry.Kind}, but {expectedKind} was required.");
        }
        return entry;
    }

    /// <summary>
    /// Throws when the semantic id has no word in this world's lexicon.
    /// </summary>
    private string GetToken(string semanticId)
    {
        if (!lexicon.TryGetToken(semanticId, out string? token))
        {
            throw new InvalidOperationException($"The world lexicon has no token for semantic ID '{semanticId}'.");
        }
        return token;
    }
}
