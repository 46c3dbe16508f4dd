/*
 * Converts character knowledge to and from compact camelCase UTF-8 JSON, either as a whole store
 * or as one character wrapped in a single-entry store. Every path checks the character count and
 * the byte-size cap. The per-character path also checks the player cap and that the stored entry
 * belongs to the requested character.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RunicMagic.Core;
using RunicMagic.Discovery.Model;

namespace RunicMagic.Discovery.Persistence;

public static class CharacterKnowledgeStateSerializer
{
    /// <summary>
    /// Enums are written by name, so renaming an enum member makes older saved data unreadable.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() }
    };

    public static byte[] Serialize(CharacterKnowledgeStoreState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The count is checked before serializing, so an oversized store is refused without
        // building the bytes.
        if (state.Characters.Count > RunicHardLimits.MaximumKnowledgeCharacters)
        {
            throw new InvalidOperationException($"Character knowledge registry contains too many characters ({state.Characters.Count}).");
        }

        return RunicMagic.Core.PersistenceHardening.ValidateSerialized(
            JsonSerializer.SerializeToUtf8Bytes(state, Options),
            "Character knowledge registry");
    }

    public static CharacterKnowledgeStoreState Deserialize(byte[] data)
    {
        // Null or oversized input is refused before any JSON parsing.
        RunicMagic.Core.PersistenceHardening.ValidateBlob(data, "Character knowledge registry");
        var result = JsonSerializer.Deserialize<CharacterKnowledgeStoreState>(data, Options)
            ?? throw new InvalidOperationException("RunicMagic character knowledge data was empty.");
        if (result.Characters is null)
        {
            throw new InvalidOperationException("RunicMagic character knowledge map is missing.");
        }

        if (result.Characters.Count > RunicHardLimits.MaximumKnowledgeCharacters)
        {
            throw new InvalidOperationException($"Character knowledge registry contains too many characters ({result.Characters.Count}).");
        }

        // SchemaVersion is not checked here; DeserializeCharacter is the path that rejects other
        // versions.
        return result;
    }

    public static byte[] SerializeCharacter(CharacterMagicKnowledgeState character)
    {
        ArgumentNullException.ThrowIfNull(character);
        if (string.IsNullOrWhiteSpace(character.CharacterId))
        {
            throw new InvalidOperationException("RunicMagic character knowledge has no character ID.");
        }

        // The store is keyed by the character's own ID, which DeserializeCharacter later requires.
        var state = new CharacterKnowledgeStoreState();
        state.Characters.Add(character.CharacterId, character);
        // The bytes must pass both the general cap inside Serialize and the player cap here.
        return RunicMagic.Core.PersistenceHardening.ValidatePlayerSerialized(
            Serialize(state),
            "Runic character-knowledge player state");
    }

    public static CharacterMagicKnowledgeState DeserializeCharacter(byte[] data, string expectedCharacterId)
    {
        if (string.IsNullOrWhiteSpace(expectedCharacterId))
        {
            throw new ArgumentException("Expected character ID is missing.", nameof(expectedCharacterId));
        }

        RunicMagic.Core.PersistenceHardening.ValidatePlayerBlob(data, "Runic character-knowledge player state");
        var state = Deserialize(data);
        // Accepts only the current schema version with exactly one entry whose key and CharacterId
        // both match ordinally. Data saved for "a" but loaded as "b" throws.
        if (state.SchemaVersion != CharacterKnowledgeStoreState.CurrentSchemaVersion ||
            state.Characters is null ||
            state.Characters.Count != 1 ||
            !state.Characters.TryGetValue(expectedCharacterId, out var result) ||
            result is null ||
            !string.Equals(result.CharacterId, expectedCharacterId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("RunicMagic player knowledge does not match the owning character.");
        }

        return result;
    }
}
