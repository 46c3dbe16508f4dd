/*
 * Immutable outcome of parsing spell text. Success carries a Spell; failure carries an error code,
 * the index of the offending token and a message. Success is derived from the spell being
 * non-null, and successful results use the None code with index -1.
 */
using RunicMagic.Magic.Model;

namespace RunicMagic.Language.SpellSyntax;

public sealed class SpellParseResult
{
    private SpellParseResult(Spell? spell, SpellParseErrorCode errorCode, int tokenIndex, string? detail)
    {
        Spell = spell;
        ErrorCode = errorCode;
        TokenIndex = tokenIndex;
        Detail = detail;
    }

    public bool Success => Spell is not null;
    public Spell? Spell { get; }
    public SpellParseErrorCode ErrorCode { get; }
    public int TokenIndex { get; }
    public string? Detail { get; }

    public static SpellParseResult Succeeded(Spell spell) => new(spell, SpellParseErrorCode.None, -1, null);
    public static SpellParseResult Failed(SpellParseErrorCode errorCode, int tokenIndex, string detail) => new(null, errorCode, tokenIndex, detail);
}
