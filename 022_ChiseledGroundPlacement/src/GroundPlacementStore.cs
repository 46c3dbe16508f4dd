/*
 * Persists ground placement records per chunk under one mod-data key, and keeps the deserialized
 * data in the chunk's LiveModData as a cache. Reads and writes lock on the chunk object. Writes
 * build a new list and replace the cached data with a new object, then reserialize the whole set.
 * Records are matched by the PositionKey of their ObjectPos. When a chunk is not available, each
 * operation returns false or does nothing.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace ChiseledGroundPlacement;

public static class GroundPlacementStore
{
    /// <summary>
    /// Names both the LiveModData cache entry and the serialized mod data.
    /// </summary>
    public const string DataKey = "chiseledgroundplacement:placements-v1";

    /// <summary>
    /// Scans the chunk's records in order and returns the first one at pos; an unavailable chunk
    /// yields false.
    /// </summary>
    public static bool TryGet(IBlockAccessor accessor, BlockPos pos, out GroundPlacementRecord? record)
    {
        record = null;
        var chunk = accessor.GetChunkAtBlockPos(pos);
        if (chunk == null) return false;
        var data = Read(chunk);
        foreach (var candidate in data.Records)
        {
            if (new PositionKey(candidate.ObjectPos) != new PositionKey(pos)) continue;
            record = candidate;
            return true;
        }

        return false;
    }

    public static List<GroundPlacementRecord> Snapshot(IWorldChunk chunk)
    {
        lock (chunk)
        {
            // Copies are taken under the chunk lock, so callers can iterate the list while other
            // threads write.
            return ReadLocked(chunk).Records.Select(r => r.Copy()).ToList();
        }
    }

    public static void Upsert(IWorldAccessor world, GroundPlacementRecord record)
    {
        var chunk = world.BlockAccessor.GetChunkAtBlockPos(record.ObjectPos);
        if (chunk == null) return;
        lock (chunk)
        {
            var current = new List<GroundPlacementRecord>(ReadLocked(chunk).Records);
            // Any existing record at the same position is dropped first, so Upsert replaces
            // instead of duplicating.
            current.RemoveAll(old => new PositionKey(old.ObjectPos) == new PositionKey(record.ObjectPos));
            current.Add(record.Copy());
            WriteLocked(chunk, new GroundPlacementChunkData { Records = current });
        }

        world.BlockAccessor.MarkBlockDirty(record.ObjectPos);
    }

    public static bool Remove(IWorldAccessor world, BlockPos pos, out GroundPlacementRecord? removed)
    {
        removed = null;
        var chunk = world.BlockAccessor.GetChunkAtBlockPos(pos);
        if (chunk == null) return false;
        lock (chunk)
        {
            var data = ReadLocked(chunk);
            var index = data.Records.FindIndex(r => new PositionKey(r.ObjectPos) == new PositionKey(pos));
            if (index < 0) return false;
            removed = data.Records[index].Copy();
            var next = new List<GroundPlacementRecord>(data.Records);
            next.RemoveAt(index);
            WriteLocked(chunk, new GroundPlacementChunkData { Records = next });
        }

        world.BlockAccessor.MarkBlockDirty(pos);
        return true;
    }

    private static GroundPlacementChunkData Read(IWorldChunk chunk)
    {
        lock (chunk) return ReadLocked(chunk);
    }

    /// <summary>
    /// The caller must hold the chunk lock. A cached object is returned as is. Otherwise stored
    /// bytes are deserialized, and missing, empty or unreadable data becomes an empty set. The
    /// result is cached so later reads skip deserialization.
    /// </summary>
    private static GroundPlacementChunkData ReadLocked(IWorldChunk chunk)
    {
        chunk.LiveModData ??= new Dictionary<string, object>();
        if (chunk.LiveModData.TryGetValue(DataKey, out var cached) && cached is GroundPlacementChunkData cachedData)
        {
            return cachedData;
        }
        GroundPlacementChunkData data;
        try
        {
            var stored = chunk.GetModdata(DataKey);
            data = stored is { Length: > 0 } ? SerializerUtil.Deserialize<GroundPlacementChunkData>(stored) : new GroundPlacementChunkData();
        }
        catch
        {
            data = new GroundPlacementChunkData();
        }

        // Deserialized data may have no list, so it is normalized to an empty one.
        data.Records ??= [];
        chunk.LiveModData[DataKey] = data;
        return data;
    }

    /// <summary>
    /// The caller must hold the chunk lock. This updates the cache and the serialized bytes
    /// together, then marks the chunk modified.
    /// </summary>
    private static void WriteLocked(IWorldChunk chunk, GroundPlacementChunkData data)
    {
        chunk.LiveModData ??= new Dictionary<string, object>();
        chunk.LiveModData[DataKey] = data;
        chunk.SetModdata(DataKey, SerializerUtil.Serialize(data));
        chunk.MarkModified();
    }
}
