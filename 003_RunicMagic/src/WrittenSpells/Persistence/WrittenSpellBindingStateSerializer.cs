/*
 * Converts the written-spell binding registry to indented camelCase UTF-8 JSON and back.
 * Deserialize reads `schemaVersion` (treating a missing one as 1) and routes schemas 4, 3 and 2
 * through one per-entry loader, with 3 and 2 then clearing legacy consume fields, while schema 1
 * is read through its own legacy record shape and has its origin mapped. Each load path first
 * copies any prior quarantine map, checks the registry count as entries are visited, and moves an
 * entry that fails to parse into quarantine with a reason instead of failing the whole blob. Loads
 * always return a newly built state object, so the result carries schema version 4.
 */
using System;
using System.Text.Json;
using RunicMagic.Casting.Model;
using RunicMagic.Core;
using RunicMagic.WrittenSpells.Model;

namespace RunicMagic.WrittenSpells.Persistence;

/// <summary>
/// Serializes owner-local written-spell binding records.
/// </summary>
/// <remarks>
/// Schema 4 stores consume records keyed by binding ID. It upgrades schema 1-3
/// consume records in memory; world persistence must only repersist successful upgrades.
/// </remarks>
/// <preconditions><c>WrittenSpellBindingStateSerializer</c> requires initialized dependencies and valid inputs.</preconditions>
/// <postconditions>
/// Serialize produces deterministic schema 4 JSON bytes.
/// </postconditions>
public static class WrittenSpellBindingStateSerializer
{
    /// <summary>
    /// Deserialize looks up `schemaVersion`, `bindings` and `quarantine` by these camelCase names,
    /// so this naming policy and those lookups must stay in step.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    /// <summary>
    /// Serializes schema-4 binding state.
    /// </summary>
    /// <param name="state">Current binding map and quarantine markers.</param>
    /// <returns>Deterministic UTF-8 JSON bytes.</returns>
    /// <seealso cref="Deserialize"/>
    public static byte[] Serialize(WrittenSpellBindingStoreState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The count is checked before any JSON is produced, and the produced bytes are then passed
        // through the same hardening layer.
        PersistenceHardening.ValidateRegistryCount(state.Bindings.Count, "Written spell binding registry");
        return PersistenceHardening.ValidateSerialized(JsonSerializer.SerializeToUtf8Bytes(state, Options), "Written spell binding registry");
    }

    /// <summary>
    /// Restores schema-4, schema-3, schema-2, or schema-1 state.
    /// </summary>
    /// <param name="bytes">Runic Magic binding data bytes.</param>
    /// <returns>Schema-4 state.</returns>
    /// <seealso cref="Serialize"/>
    public static WrittenSpellBindingStoreState Deserialize(byte[]? bytes)
    {
        PersistenceHardening.ValidateBlob(bytes, "Written spell binding registry");
        using var document = JsonDocument.Parse(bytes);
        var root = document.RootElement;
        // Only an absent property falls back to 1; a present value that is not an integer throws
        // from GetInt32 instead.
        var schemaVersion = root.TryGetProperty("schemaVersion", out var schemaProperty)
            ? schemaProperty.GetInt32()
            : 1;
        // For example, version 4 loads directly, version 2 loads and then clears legacy fields,
        // and version 5 throws, so unknown future versions are rejected.
        return schemaVersion switch
        {
            4 => DeserializeCompatibleBindingMap(root, schemaVersion),
            3 => MigrateVersion3(root),
            2 => MigrateVersion2(root),
            1 => MigrateVersion1(root),
            _ => throw new InvalidOperationException($"Unsupported written spell binding schema version {schemaVersion}.")
        };
    }

    /// <summary>
    /// Shared by schemas 2 to 4, whose entries use the current record shape; the version number
    /// only labels quarantine reasons.
    /// </summary>
    private static WrittenSpellBindingStoreState DeserializeCompatibleBindingMap(JsonElement root, int sourceSchemaVersion)
    {
        var state = new WrittenSpellBindingStoreState();
        // Prior quarantine goes into the same map first, so markers from earlier loads and new
        // failures end up together.
        LoadPriorQuarantine(root, state);
        var bindings = GetBindingsObject(root);
        var count = 0;
        foreach (var entry in bindings.EnumerateObject())
        {
            // The pre-incremented 1-based count is checked for each entry, so an oversized map
            // fails during enumeration rather than after loading everything.
            PersistenceHardening.ValidateRegistryCount(++count, "Written spell binding registry");
            try
            {
                var record = JsonSerializer.Deserialize<WrittenSpellBindingRecord>(entry.Value, Options)
                    ?? throw new JsonException("record is null");
                // Entries are keyed by their JSON property name, not by the record's BindingId; a
                // repeated name overwrites the earlier entry.
                state.Bindings[entry.Name] = record;
            }
            catch (Exception exception) when (exception is JsonException or NotSupportedException or FormatException or OverflowException)
            {
                // Only parse, format, overflow and unsupported-type failures quarantine the single
                // entry; any other exception aborts the whole load.
                PersistenceHardening.Quarantine(state.Quarantine, entry.Name, $"schema-{sourceSchemaVersion}-deserialize:{exception.GetType().Name}");
            }
        }
        return state;
    }

    private static WrittenSpellBindingStoreState MigrateVersion3(JsonElement root)
    {
        // Schema 3 records already have the current shape; only their pending-consume markers need
        // clearing.
        var state = DeserializeCompatibleBindingMap(root, 3);
        foreach (var record in state.Bindings.Values)
        {
            // Pending pre-consume bindings are safe to retry after an upgrade.
            record.PendingConsumptionOperationId = null;
            record.PendingConsumptionAtTotalHours = null;
        }
        return state;
    }

    private static WrittenSpellBindingStoreState MigrateVersion2(JsonElement root)
    {
        var state = DeserializeCompatibleBindingMap(root, 2);
        // Legacy record-local consume fields are treated as cooldown-free unstarted pending bindings.
        foreach (var record in state.Bindings.Values)
        {
            // A schema-2 record with ConsumedAtTotalHours 120.5 loads with null, so it carries no
            // consumed time or pending operation.
            record.ConsumedAtTotalHours = null;
            record.PendingConsumptionOperationId = null;
            record.PendingConsumptionAtTotalHours = null;
        }
        return state;
    }

    /// <summary>
    /// Schema 1 entries store an integer OriginKind instead of SourceKind, so they cannot use the
    /// shared loader.
    /// </summary>
    private static WrittenSpellBindingStoreState MigrateVersion1(JsonElement root)
    {
        var state = new WrittenSpellBindingStoreState();
        LoadPriorQuarantine(root, state);
        var bindings = GetBindingsObject(root);
        var count = 0;
        foreach (var entry in bindings.EnumerateObject())
        {
            PersistenceHardening.ValidateRegistryCount(++count, "Written spell binding registry");
            try
            {
                var legacy = JsonSerializer.Deserialize<LegacyBindingRecordV1>(entry.Value, Options)
                    ?? throw new JsonException("record is null");
                // An unmapped origin is quarantined with its number in the reason, for example
                // origin 3 gives "schema-1-unsupported-origin:3".
                if (!TryMapLegacyOrigin(legacy.OriginKind, out var sourceKind))
                {
                    PersistenceHardening.Quarantine(state.Quarantine, entry.Name, $"schema-1-unsupported-origin:{legacy.OriginKind}");
                    continue;
                }
                // Legacy records have no consume fields, so the rebuilt record leaves them null.
                state.Bindings[entry.Name] = new WrittenSpellBindingRecord
                {
                    BindingId = legacy.BindingId,
                    SourceKind = sourceKind,
                    CreatorCharacterId = legacy.CreatorCharacterId,
                    InscriptionText = legacy.InscriptionText,
                    CanonicalFingerprint = legacy.CanonicalFingerprint,
                    CreatedAtTotalHours = legacy.CreatedAtTotalHours
                };
            }
            catch (Exception exception) when (exception is JsonException or NotSupportedException or FormatException or OverflowException)
            {
                PersistenceHardening.Quarantine(state.Quarantine, entry.Name, "schema-1-deserialize:" + exception.GetType().Name);
            }
        }
        return state;
    }

    private static JsonElement GetBindingsObject(JsonElement root)
    {
        // A missing or non-object binding map fails the whole blob, unlike a single bad entry.
        if (!root.TryGetProperty("bindings", out var bindings) || bindings.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("Written spell binding map is missing.");
        return bindings;
    }

    private static void LoadPriorQuarantine(JsonElement root, WrittenSpellBindingStoreState state)
    {
        // The quarantine map is optional; if it is absent or not an object, nothing is copied.
        if (!root.TryGetProperty("quarantine", out var quarantine) || quarantine.ValueKind != JsonValueKind.Object)
            return;

        foreach (var entry in quarantine.EnumerateObject())
            PersistenceHardening.Quarantine(state.Quarantine, entry.Name, ReadPriorQuarantineReason(entry.Value));
    }

    private static string ReadPriorQuarantineReason(JsonElement value)
    {
        // A non-string reason becomes a kind label, for example a numeric value gives
        // "previous-quarantine:Number".
        return value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? "previous quarantine"
            : $"previous-quarantine:{value.ValueKind}";
    }

    /// <summary>
    /// Only origins 1 and 2 map; for any other value, Verbal is just the required out value and the
    /// false return tells the caller to quarantine.
    /// </summary>
    private static bool TryMapLegacyOrigin(int originKind, out CastSourceProfileKind sourceKind)
    {
        switch (originKind)
        {
            case 1:
                sourceKind = CastSourceProfileKind.PlayerWrittenBookPage;
                return true;
            case 2:
                sourceKind = CastSourceProfileKind.PlayerWrittenParchment;
                return true;
            default:
                sourceKind = CastSourceProfileKind.Verbal;
                return false;
        }
    }

    /// <summary>
    /// This is the schema-1 entry shape, used only during migration and never written back.
    /// </summary>
    private sealed class LegacyBindingRecordV1
    {
        public string BindingId { get; set; } = string.Empty;
        public int OriginKind { get; set; }
        public string CreatorCharacterId { get; set; } = string.Empty;
        public string InscriptionText { get; set; } = string.Empty;
        public string CanonicalFingerprint { get; set; } = string.Empty;
        public double CreatedAtTotalHours { get; set; }
    }
}
