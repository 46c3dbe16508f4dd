/*
 * Keeps a process-wide, thread-safe map from block position to placement record for the client,
 * filled from chunk snapshots or record batches and queried by position.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace ChiseledGroundPlacement;

public static class ClientPlacementCache
{
    private static readonly ConcurrentDictionary<PositionKey, GroundPlacementRecord> Records = new();

    public static bool TryGet(BlockPos pos, out GroundPlacementRecord record) =>
        Records.TryGetValue(new PositionKey(pos), out record);

    public static void Upsert(IEnumerable<GroundPlacementRecord> records)
    {
        foreach (GroundPlacementRecord record in records)
            Records[new PositionKey(record.ObjectPos)] = record.Copy();
    }

    public static void Remove(IEnumerable<GroundPlacementRecord> records)
    {
        foreach (GroundPlacementRecord record in records)
            Records.TryRemove(new PositionKey(record.ObjectPos), out _);
    }

    public static void PrimeChunk(IWorldChunk chunk) => Upsert(GroundPlacementStore.Snapshot(chunk));

    public static void Clear() => Records.Clear();
}
