/*
 * Size and count guards for persistent data, plus a bounded map that records why an ID was set
 * aside. Null blobs throw ArgumentNullException, and blobs over the general cap or the player cap
 * throw InvalidOperationException. The Serialized variants return the checked array, so they can
 * wrap a serializer call inline.
 */
namespace RunicMagic.Core;

// Persistent data crosses the client-server and save-file boundaries. Callers have
// different schema shapes, so this boundary only rejects absent or oversized data.
public static class PersistenceHardening
{
    public static void ValidateBlob(byte[]? bytes, string label)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length > RunicHardLimits.MaximumPersistentBlobBytes)
        {
            throw new InvalidOperationException($"{label} exceeds the hard persistence limit ({bytes.Length} bytes).");
        }
    }

    public static byte[] ValidateSerialized(byte[] bytes, string label)
    {
        ValidateBlob(bytes, label);
        return bytes;
    }

    public static void ValidatePlayerBlob(byte[]? bytes, string label)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length > RunicHardLimits.MaximumPlayerPersistentBlobBytes)
        {
            throw new InvalidOperationException($"{label} exceeds the hard player-state limit ({bytes.Length} bytes).");
        }
    }

    public static byte[] ValidatePlayerSerialized(byte[] bytes, string label)
    {
        ValidatePlayerBlob(bytes, label);
        return bytes;
    }

    public static void ValidateRegistryCount(int count, string label)
    {
        // Negative counts are rejected as well as counts above the cap.
        if (count < 0 || count > RunicHardLimits.MaximumRegistryEntries)
        {
            throw new InvalidOperationException($"{label} contains too many records ({count}).");
        }
    }

    public static void Quarantine(Dictionary<string, string>? quarantine, string id, string reason)
    {
        ArgumentNullException.ThrowIfNull(quarantine);
        // A blank id becomes "<missing>". An over-long id is cut to its first 48 characters plus
        // its length, so a 500-character id is stored as those 48 characters followed by
        // "#len=500".
        var boundedId = string.IsNullOrWhiteSpace(id) ? "<missing>" : id.Length <= RunicHardLimits.MaximumIdentifierLength ? id : $"{id[..Math.Min(48, id.Length)]}#len={id.Length}";
        // An entry is removed only when the map is full and the key is new, and the entry removed
        // is the ordinally smallest key rather than the oldest. Quarantining an existing key just
        // overwrites its reason.
        if (quarantine.Count >= RunicHardLimits.MaximumQuarantineEntries && !quarantine.ContainsKey(boundedId))
        {
            var victim = quarantine.Keys.OrderBy(key => key, StringComparer.Ordinal).FirstOrDefault();
            if (victim is not null)
            {
                quarantine.Remove(victim);
            }
        }
        // Reasons longer than 256 characters are cut to their first 256.
        quarantine[boundedId] = reason.Length <= 256 ? reason : reason[..256];
    }
}
