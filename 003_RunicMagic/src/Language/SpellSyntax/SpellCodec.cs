/*
 * Bundles a parser and a serializer built over the same semantic registry and world lexicon, so
 * both use the same tokens and the same grammar order.
 */
using RunicMagic.Language.Model;
using RunicMagic.Magic.Model;
using RunicMagic.Magic.Semantics;

namespace RunicMagic.Language.SpellSyntax;

public sealed class SpellCodec
{
    public SpellCodec(SemanticRegistry semantics, WorldLexicon lexicon)
    {
        Parser = new SpellParser(semantics, lexicon);
        Serializer = new SpellSerializer(semantics, lexicon);
    }

    public SpellParser Parser { get; }
    public SpellSerializer Serializer { get; }

    public SpellParseResult Parse(string text) => Parser.Parse(text);
    public string Serialize(Spell spell) => Serializer.Serialize(spell);
}
