/*
 * Converts world-language state to and from compact camel-case JSON bytes. The bytes pass through
 * PersistenceHardening checks on both save and load. A payload that deserializes to null throws
 * instead of returning an empty state.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RunicMagic.Core;
using RunicMagic.Language.Model;

namespace RunicMagic.Language.Persistence;

public static class MagicLanguageStateSerializer
{
    /// <summary>
    /// Enums are stored as their member names, so renaming a MagicGrammarPart member makes older
    /// saved data fail to deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };

    public static byte[] Serialize(MagicLanguageState state) =>
        PersistenceHardening.ValidateSerialized(JsonSerializer.SerializeToUtf8Bytes(state, Options), "RunicMagic world language");

    public static MagicLanguageState Deserialize(byte[] data)
    {
        PersistenceHardening.ValidateBlob(data, "RunicMagic world language");
        return JsonSerializer.Deserialize<MagicLanguageState>(data, Options)
            ?? throw new InvalidOperationException("RunicMagic world language data was empty.");
    }
}
