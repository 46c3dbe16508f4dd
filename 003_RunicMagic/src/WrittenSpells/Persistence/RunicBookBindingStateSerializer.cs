/*
 * Converts the spellbook binding store state to and from indented camelCase JSON bytes. Serialize
 * runs the registry count and output checks around the serializer call. Deserialize runs the blob
 * check, then parses the bytes. It accepts only schema version 1 and carries forward earlier
 * quarantine entries. It then deserializes each binding on its own, so a bad record is quarantined
 * under its key instead of failing the whole load. A missing or non-object binding map is fatal.
 */
using System.Text.Json;
using RunicMagic.WrittenSpells.BookModel;
using static RunicMagic.Core.PersistenceHardening;

namespace RunicMagic.WrittenSpells.Persistence;

/// <summary>
/// Stable, versioned JSON blob independent from Protobuf data-contract shape. Unknown extension members
/// are intentionally ignored while the v1 known fields retain their exact meaning.
/// </summary>
public static class RunicBookBindingStateSerializer
{
    /// <summary>
    /// Deserialize looks up root members by their exact camelCase spellings. The naming policy here
    /// must stay in step with those literal names, or saved blobs will stop loading.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    public static byte[] Serialize(RunicBookBindingStoreState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The count is checked before any bytes are produced, so an oversized registry never
        // reaches the serializer.
        ValidateRegistryCount(state.Bindings.Count, "Runic spellbook binding registry");
        return ValidateSerialized(JsonSerializer.SerializeToUtf8Bytes(state, Options), "Runic spellbook binding registry");
    }

    public static RunicBookBindingStoreState Deserialize(byte[] bytes)
    {
        // The raw blob is checked before JsonDocument.Parse sees it.
        ValidateBlob(bytes, "Runic spellbook binding registry");
        using JsonDocument document = JsonDocument.Parse(bytes);
        JsonElement root = document.RootElement;
        // A blob without schemaVersion is read as version 1. A present but non-integer value
        // throws from GetInt32 here, outside the per-record handling.
        int schemaVersion = root.TryGetProperty("schemaVersion", out JsonElement schemaElement)
            ? schemaElement.GetInt32()
            : 1;
        // Any other version, for example 2, stops the load rather than being read with version 1
        // meanings.
        if (schemaVersion != 1)
        {
            throw new InvalidOperationException($"Unsupported Runic spellbook binding schema version {schemaVersion}.");
        }

        RunicBookBindingStoreState state = new() { SchemaVersion = schemaVersion };

        // Authoritative loading copies retained quarantine tombstones so a previous unsafe replay
        // cannot reset after a repeated verification failure.
        if (root.TryGetProperty("quarantine", out JsonElement previousQuarantine) &&
            previousQuarantine.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in previousQuarantine.EnumerateObject())
            {
                // String values keep their text as the reason. Other values are recorded by kind,
                // so a numeric entry becomes "previous-quarantine:Number".
                string reason = property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString() ?? "previous quarantine"
                    : "previous-quarantine:" + property.Value.ValueKind;
                Quarantine(state.Quarantine, property.Name, reason);
            }
        }

        // Unlike a single bad record, a missing or non-object map cannot be quarantined per key,
        // so the whole load fails.
        if (!root.TryGetProperty("bindings", out JsonElement bindings) ||
            bindings.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("Runic spellbook binding map is missing.");
        }

        int count = 0;
        foreach (JsonProperty property in bindings.EnumerateObject())
        {
            // The count goes up before each record is tried, so records that end up quarantined
            // also count toward the limit.
            ValidateRegistryCount(++count, "Runic spellbook binding registry");
            try
            {
                RunicBookBindingRecord? record = JsonSerializer.Deserialize<RunicBookBindingRecord>(property.Value, Options);
                if (record is null)
                {
                    // A JSON null record is turned into a JsonException so it takes the same
                    // quarantine path as malformed data.
                    throw new JsonException("record is null");
                }

                // Indexer assignment means a repeated key in the object keeps the last record that
                // parsed.
                state.Bindings[property.Name] = record;
            }
            catch (Exception exception) when (
                exception is JsonException or NotSupportedException or FormatException or OverflowException)
            {
                // The reason names the exception type, for example "deserialize:JsonException".
                // Exception types outside the filter are not caught and abort the load.
                Quarantine(state.Quarantine, property.Name, "deserialize:" + exception.GetType().Name);
            }
        }

        return state;
    }
}
