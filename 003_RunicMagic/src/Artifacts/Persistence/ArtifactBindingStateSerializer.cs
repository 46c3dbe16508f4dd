/*
 * Turns the artifact binding store into indented camelCase UTF-8 JSON and reads it back. Before
 * returning, the loader checks the blob, the schema version and the number of bindings through
 * PersistenceHardening. It keeps earlier quarantine entries and reads each binding on its own. A
 * binding that fails to deserialize is added to the quarantine instead of failing the whole load,
 * but a missing bindings map is fatal.
 */
using System;
using System.Text.Json;
using RunicMagic.Artifacts.Model;
using RunicMagic.Core;

namespace RunicMagic.Artifacts.Persistence
{
    public static class ArtifactBindingStateSerializer
    {
        /// <summary>
        /// CamelCase naming is why the lookups below use "schemaVersion", "bindings" and
        /// "quarantine".
        /// </summary>
        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        };

        public static byte[] Serialize(ArtifactBindingStoreState state)
        {
            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }

            // The count is checked before any JSON is produced, and the serialized bytes go
            // through ValidateSerialized, whose result is returned.
            PersistenceHardening.ValidateRegistryCount(state.Bindings.Count, "Artifact binding registry");
            return PersistenceHardening.ValidateSerialized(
                JsonSerializer.SerializeToUtf8Bytes(state, Options),
                "Artifact binding registry");
        }

        public static ArtifactBindingStoreState Deserialize(byte[] bytes)
        {
            PersistenceHardening.ValidateBlob(bytes, "Artifact binding registry");
            using JsonDocument document = JsonDocument.Parse(bytes);
            JsonElement root = document.RootElement;
            // A missing version is read as the current one. A non-numeric value makes GetInt32
            // throw instead of falling back to a default.
            int schemaVersion = root.TryGetProperty("schemaVersion", out JsonElement schemaElement)
                ? schemaElement.GetInt32()
                : ArtifactBindingStoreState.CurrentSchemaVersion;
            if (schemaVersion < 1 || schemaVersion > ArtifactBindingStoreState.CurrentSchemaVersion)
            {
                throw new InvalidOperationException($"Unsupported artifact binding schema version {schemaVersion}.");
            }

            var state = new ArtifactBindingStoreState();
            // Carries earlier quarantine entries forward. A string value keeps its text ("previous
            // quarantine" if null), and any other value is recorded by kind, for example
            // "previous-quarantine:Number".
            if (root.TryGetProperty("quarantine", out JsonElement previousQuarantine) &&
                previousQuarantine.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty property in previousQuarantine.EnumerateObject())
                {
                    PersistenceHardening.Quarantine(
                        state.Quarantine,
                        property.Name,
                        property.Value.ValueKind == JsonValueKind.String
                            ? property.Value.GetString() ?? "previous quarantine"
                            : "previous-quarantine:" + property.Value.ValueKind);
                }
            }

            if (!root.TryGetProperty("bindings", out JsonElement bindings) ||
                bindings.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException("Artifact binding map is missing.");
            }

            int count = 0;
            foreach (JsonProperty property in bindings.EnumerateObject())
            {
                // Incremented before each entry is parsed, so the limit also counts entries that
                // end up quarantined.
                PersistenceHardening.ValidateRegistryCount(++count, "Artifact binding registry");
                try
                {
                    // A JSON null value gives a null record, which is turned into a JsonException
                    // so it takes the same quarantine path.
                    ArtifactBindingRecord record = JsonSerializer.Deserialize<ArtifactBindingRecord>(property.Value, Options);
                    if (record == null)
                    {
                        throw new JsonException("record is null");
                    }

                    // Assigned through the indexer, so a repeated key overwrites the earlier
                    // record instead of throwing.
                    state.Bindings[property.Name] = record;
                }
                catch (Exception exception) when (
                    exception is JsonException or NotSupportedException or FormatException or OverflowException)
                {
                    // Only the four exception types listed above are quarantined, with a reason
                    // such as "deserialize:JsonException". Any other exception ends the load.
                    PersistenceHardening.Quarantine(state.Quarantine, property.Name, "deserialize:" + exception.GetType().Name);
                }
            }

            return state;
        }
    }
}
