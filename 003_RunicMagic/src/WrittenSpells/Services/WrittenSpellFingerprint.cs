using System.Security.Cryptography;
using System.Text;
using RunicMagic.Magic.Model;

namespace RunicMagic.WrittenSpells.Services;

/// <summary>
/// Canonical fingerprint input for a validated immutable spell, excluding source, identity and disposition.
/// </summary>
public static class WrittenSpellFingerprint
{
    /// <summary>
    /// Builds a deterministic SHA256 fingerprint from the validated spell body only.
    /// </summary>
    public static string Create(Spell spell)
    {
        ArgumentNullException.ThrowIfNull(spell);

        // Each value is written as length, colon, value, semicolon, so "ab"+"c" and "a"+"bc" give
        // different input; "fire" becomes "4:fire;".
        StringBuilder canonical = new();
        AppendValue(canonical, spell.SubjectId);
        // Counts come before the lists, so moving a descriptor into the next effect changes the
        // hash.
        canonical.Append("effects:").Append(spell.Effects.Count).Append(';');
        foreach (SpellEffect effect in spell.Effects)
        {
            AppendValue(canonical, effect.ActionId);
            canonical.Append("descriptors:").Append(effect.DescriptorIds.Count).Append(';');
            foreach (string descriptorId in effect.DescriptorIds)
            {
                AppendValue(canonical, descriptorId);
            }
        }

        byte[] bytes = Encoding.UTF8.GetBytes(canonical.ToString());
        // Lowercase hex of a 32-byte digest is exactly 64 characters, the shape IsCanonical
        // accepts.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// Returns true only for the canonical lowercase hexadecimal SHA256 form emitted by <see cref="Create"/>.
    /// </summary>
    public static bool IsCanonical(string? fingerprint)
    {
        // Uppercase hex is rejected, so the same digest in another case never counts as canonical.
        return fingerprint is { Length: 64 } && fingerprint.All(static character => character is
            >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    private static void AppendValue(StringBuilder builder, string value)
    {
        builder.Append(value.Length).Append(':').Append(value).Append(';');
    }
}
