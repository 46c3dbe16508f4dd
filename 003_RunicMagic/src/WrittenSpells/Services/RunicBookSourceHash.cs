/*
 * Builds a canonical string from a book's spell texts and hashes it with SHA-256 into 64 lowercase
 * hex digits. The same spell texts always give the same hash, regardless of extra whitespace.
 */
using System.Security.Cryptography;
using System.Text;

namespace RunicMagic.WrittenSpells.Services;

/// <summary>
/// Reload-stable hash of a book's spell texts: whitespace-normalized, length-prefixed, SHA256 lower hex.
/// </summary>
public static class RunicBookSourceHash
{
    public static string CreateFromSpellTexts(IReadOnlyList<string> spellTexts)
    {
        ArgumentNullException.ThrowIfNull(spellTexts);
        StringBuilder canonical = new();
        // Prefixing the list count and each text's length keeps boundaries unambiguous. For
        // example, ["a b","c"] becomes "spells:2;3:a b;1:c;" while ["a","b c"] becomes
        // "spells:2;1:a;3:b c;".
        canonical.Append("spells:").Append(spellTexts.Count).Append(';');
        foreach (string text in spellTexts)
        {
            string normalized = Normalize(text);
            canonical.Append(normalized.Length).Append(':').Append(normalized).Append(';');
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical.ToString()))).ToLowerInvariant();
    }

    public static bool AreEquivalentSpellTexts(string? left, string? right) =>
        string.Equals(Normalize(left), Normalize(right), StringComparison.Ordinal);

    /// <summary>
    /// Only lowercase hex is accepted, which matches the ToLowerInvariant output above.
    /// </summary>
    public static bool IsCanonical(string? hash) =>
        hash is { Length: 64 } && hash.All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Splitting on null with RemoveEmptyEntries splits on any whitespace and drops empty parts. As
    /// a result, "  a\n\tb " becomes "a b" and null becomes "".
    /// </summary>
    private static string Normalize(string? text) =>
        string.Join(' ', (text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
