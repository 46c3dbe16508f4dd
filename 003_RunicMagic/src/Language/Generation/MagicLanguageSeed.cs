/*
 * Derives repeatable 64-bit seeds and a language ID from a world's seed and savegame identifier.
 * Strings are hashed byte by byte over their UTF-8 encoding, XORed with the input seed and passed
 * through a bit-mixing finalizer, so the same inputs always give the same output. Grammar and
 * per-semantic seeds come from the world-level generation seed.
 */
using System.Text;

namespace RunicMagic.Language.Generation;

internal static class MagicLanguageSeed
{
    public static long FromWorldIdentity(long worldSeed, string savegameIdentifier)
    {
        if (string.IsNullOrWhiteSpace(savegameIdentifier))
            throw new ArgumentException(
                "The savegame identifier is required for world-specific language generation.",
                nameof(savegameIdentifier));
        // The fixed namespace string is XORed in so that this seed differs from the raw world seed
        // even for an identical identifier.
        return unchecked((long)Mix((ulong)worldSeed ^
            Hash("runicmagic:language:v1") ^
            Hash(savegameIdentifier)));
    }

    public static long ForGrammar(long generationSeed) =>
        Combine(generationSeed, "grammar", 0);

    public static long ForSemantic(long generationSeed, string semanticId, int attempt) =>
        Combine(generationSeed, semanticId, attempt);

    public static string CreateLanguageId(long generationSeed)
    {
        return $"runic-{Mix(unchecked((ulong)generationSeed)):x16}";
    }

    private static long Combine(long seed, string value, int attempt)
    {
        // Multiplying attempt by a constant gives each retry attempt for a semantic ID a different
        // seed; attempt 0 adds nothing.
        return unchecked((long)Mix((ulong)seed ^ Hash(value) ^ ((ulong)attempt * 0xD6E8FEB86659FD93UL)));
    }

    private static ulong Hash(string value)
    {
        const ulong offset = 14695981039346656037UL;
        const ulong prime = 1099511628211UL;
        var hash = offset;
        // XOR each byte in, then multiply; ulong arithmetic wraps silently here.
        foreach (var value8 in Encoding.UTF8.GetBytes(value)) { hash ^= value8; hash *= prime; }
        return hash;
    }

    private static ulong Mix(ulong value)
    {
        value ^= value >> 30;
        value *= 0xBF58476D1CE4E5B9UL;
        value ^= value >> 27;
        value *= 0x94D049BB133111EBUL;
        return value ^ (value >> 31);
    }
}
