/*
 * Turns one character's cooldown state into compact camel-case UTF-8 JSON and back, passing the
 * bytes through PersistenceHardening player checks on both sides. Reading rejects a null result,
 * any schema version other than the current one, and missing cooldown maps, so a caller gets
 * either a usable object or an InvalidOperationException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RunicMagic.Core;

namespace RunicMagic.Casting.Persistence;

/// <summary>
/// Saved player state is schema-versioned JSON. Persisted times are absolute Unix
/// milliseconds.
/// </summary>
public static class CastCooldownStateSerializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    public static byte[] Serialize(CastCooldownCharacterState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The finished bytes go through the player-blob check before they are returned.
        return PersistenceHardening.ValidatePlayerSerialized(
            JsonSerializer.SerializeToUtf8Bytes(state, Options),
            "Runic cast-cooldown player state");
    }

    public static CastCooldownCharacterState Deserialize(byte[] data)
    {
        PersistenceHardening.ValidatePlayerBlob(data, "Runic cast-cooldown player state");
        CastCooldownCharacterState state = JsonSerializer.Deserialize<CastCooldownCharacterState>(data, Options)
            ?? throw new InvalidOperationException("Runic cast-cooldown data is empty.");
        if (state.SchemaVersion != CastCooldownCharacterState.CurrentSchemaVersion)
            throw new InvalidOperationException(
                $"Unsupported Runic cast-cooldown schema version {state.SchemaVersion}.");
        // JSON holding an explicit null for either map replaces the empty default from the
        // property initializer, so this is checked separately after the version.
        if (state.SpellCooldownEndsUnixMilliseconds is null ||
            state.FamilyVariantCooldownEndsUnixMilliseconds is null)
            throw new InvalidOperationException("Runic cast-cooldown collections are missing.");
        return state;
    }
}
