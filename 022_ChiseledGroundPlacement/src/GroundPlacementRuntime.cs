/*
 * Tracks per-thread scoped overrides for placements, allowed attachments and one preserved
 * position, and keeps placement records in step between the chunk store and clients. Each scoped
 * setter saves the thread's previous value and returns a disposable that restores it, so scopes
 * nest and should be disposed in reverse order. Add and Remove write through GroundPlacementStore.
 * On the client they then update ClientPlacementCache. On the server they broadcast a delta, which
 * ApplyClientDelta replays on each client. The rest walks vertical pile stacks, up to 64 blocks,
 * to copy a floor anchor's record upward or to break placements whose support no longer validates.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace ChiseledGroundPlacement;

public static class GroundPlacementRuntime
{
    /// <summary>
    /// Each thread sees its own value, and the value is null outside any scope; pending maps
    /// positions to the records supplied by UsePlacements, for lookup by TryGet.
    /// </summary>
    [ThreadStatic] private static Dictionary<PositionKey, GroundPlacementRecord>? pending;
    [ThreadStatic] private static AllowedAttachments? attachment;
    [ThreadStatic] private static PositionKey? preservedPlacement;
    /// <summary>
    /// Shared by all threads; set by ConfigureServer and cleared by Reset, and while it is null
    /// server broadcasts are silently skipped.
    /// </summary>
    private static IServerNetworkChannel? channel;
    /// <summary>
    /// Positions currently being broken by BreakIfInvalid, shared by all threads and guarded by
    /// locking the set itself.
    /// </summary>
    private static readonly HashSet<PositionKey> Breaking = new();

    /// <summary>
    /// The face is stored as its BlockFacing index, so AttachmentAllowed compares by index.
    /// </summary>
    private sealed record AllowedAttachments(HashSet<PositionKey> Positions, int FaceIndex);

    public static void ConfigureServer(IServerNetworkChannel serverChannel)
    {
        channel = serverChannel;
    }

    public static IDisposable UsePlacement(GroundPlacementRecord record)
    {
        return UsePlacements([record]);
    }

    public static IDisposable UsePlacements(IEnumerable<GroundPlacementRecord> records)
    {
        // Captured so disposal restores the enclosing scope rather than clearing it; the new scope
        // hides the outer records instead of merging with them.
        var previous = pending;
        var values = new Dictionary<PositionKey, GroundPlacementRecord>();
        foreach (var record in records)
        {
            // A later record at the same position overwrites an earlier one.
            values[new PositionKey(record.ObjectPos)] = record;
        }

        pending = values;
        return new CallbackDisposable(() => pending = previous);
    }

    public static bool TryGet(BlockPos pos, out GroundPlacementRecord? record)
    {
        // Returns false when no scope is active on this thread.
        if (pending?.TryGetValue(new PositionKey(pos), out record) == true) return true;
        record = null;
        return false;
    }

    public static IDisposable AllowAttachment(BlockPos pos)
    {
        return AllowAttachment(pos, BlockFacing.UP);
    }

    public static IDisposable AllowAttachment(BlockPos pos, BlockFacing face)
    {
        return AllowAttachments([pos], face);
    }

    public static IDisposable AllowAttachments(IEnumerable<BlockPos> positions, BlockFacing face)
    {
        var previous = attachment;
        var keys = new HashSet<PositionKey>();
        foreach (var position in positions)
        {
            keys.Add(new PositionKey(position));
        }

        attachment = new AllowedAttachments(keys, face.Index);
        return new CallbackDisposable(() => attachment = previous);
    }

    public static bool AttachmentAllowed(BlockPos pos, BlockFacing face)
    {
        var allowed = attachment;
        // Both the face index and the position must match, and with no active scope the result is
        // false.
        return allowed != null && allowed.FaceIndex == face.Index && allowed.Positions.Contains(new PositionKey(pos));
    }

    public static IDisposable PreservePlacement(BlockPos pos)
    {
        var previous = preservedPlacement;
        preservedPlacement = new PositionKey(pos);
        return new CallbackDisposable(() => preservedPlacement = previous);
    }

    public static bool PlacementPreserved(BlockPos pos)
    {
        // With no active scope nothing is preserved, so no position matches.
        return preservedPlacement == new PositionKey(pos);
    }

    public static void Add(IWorldAccessor world, GroundPlacementRecord record)
    {
        Add(world, [record]);
    }

    public static void Add(IWorldAccessor world, IEnumerable<GroundPlacementRecord> records)
    {
        // Each record is written to its chunk's store first, and the Copy() results are what go to
        // the cache or the broadcast.
        var added = new List<GroundPlacementRecord>();
        foreach (var record in records)
        {
            GroundPlacementStore.Upsert(world, record);
            added.Add(record.Copy());
        }

        // Empty input sends no empty packet and touches no cache.
        if (added.Count == 0) return;
        if (world.Side == EnumAppSide.Client)
        {
            ClientPlacementCache.Upsert(added);
        }
        else
        {
            channel?.BroadcastPacket(new GroundPlacementDelta { Records = added });
        }
    }

    public static void Remove(IWorldAccessor world, BlockPos pos)
    {
        // Nothing is sent when the position had no stored record.
        if (!GroundPlacementStore.Remove(world, pos, out var removed)) return;
        if (world.Side == EnumAppSide.Client)
        {
            ClientPlacementCache.Remove([removed]);
        }
        else
        {
            channel?.BroadcastPacket(new GroundPlacementDelta { Removed = true, Records = [removed] });
        }
    }

    /// <summary>
    /// Replays a server delta into both the client cache and the client's own chunk store. Each
    /// affected block and its block entity are then marked dirty so they are refreshed with the new
    /// data.
    /// </summary>
    public static void ApplyClientDelta(ICoreClientAPI api, GroundPlacementDelta delta)
    {
        if (delta.Removed)
        {
            ClientPlacementCache.Remove(delta.Records);
            foreach (var record in delta.Records)
            {
                GroundPlacementStore.Remove(api.World, record.ObjectPos, out _);
            }
        }
        else
        {
            ClientPlacementCache.Upsert(delta.Records);
            foreach (var record in delta.Records)
            {
                GroundPlacementStore.Upsert(api.World, record);
            }
        }

        foreach (var record in delta.Records)
        {
            api.World.BlockAccessor.MarkBlockDirty(record.ObjectPos);
            api.World.BlockAccessor.GetBlockEntity(record.ObjectPos)?.MarkDirty(true);
        }
    }

    /// <summary>
    /// Looks at the placements directly above and below this microblock that count it as support,
    /// and breaks any whose validation now returns Invalid. Client-side calls, and calls with no
    /// position, return at once.
    /// </summary>
    public static void Revalidate(BlockEntityMicroBlock micro)
    {
        if (micro.Api?.Side != EnumAppSide.Server || micro.Pos is null) return;
        foreach (var objectPos in new[] { micro.Pos.UpCopy(), micro.Pos.DownCopy() })
        {
            if (!GroundMultiblockSupport.TryGetPlacement(micro.Api.World.BlockAccessor, objectPos, out var record)) continue;
            if (!GroundMultiblockSupport.IsSupportFor(micro.Api.World.BlockAccessor, record!, micro.Pos)) continue;
            if (GroundPlacementSupport.Validate(micro.Api.World, record!) != GroundPlacementValidation.Invalid) continue;
            BreakAnchoredPlacement(micro.Api.World, record!);
        }
    }

    public static void ReconcileVerticalStack(IWorldAccessor world, GroundPlacementRecord anchor)
    {
        // Only floor anchors pass their record up a stack.
        if (anchor.Direction != GroundPlacementDirection.Floor) return;
        var pos = anchor.SupportPos.UpCopy();
        const int maxStackHeight = 64;
        // Starts above the support and goes up at most 64 levels, stopping at the first block that
        // is not a pile stack member. For a support at y=10 it checks y=11 through y=74 at most.
        // Each member without a record gets the anchor's record retargeted to its position, and
        // existing records are kept as they are.
        for (var i = 0; i < maxStackHeight; i++)
        {
            var block = world.BlockAccessor.GetBlock(pos);
            if (!GroundPlacementSupport.IsPileStackMember(block)) break;
            if (!GroundPlacementStore.TryGet(world.BlockAccessor, pos, out _))
            {
                Add(world, anchor.CopyFor(pos));
                world.Logger.Notification("[ChiseledGroundPlacement/Stack] Inherited offset {0} at {1} for {2} from support {3}",
                    anchor.OffsetY, pos, block.Code, anchor.SupportPos);
            }

            pos = pos.UpCopy();
        }
    }

    /// <summary>
    /// Uses the record at the selected position, otherwise the one below, otherwise the one above,
    /// and the first match wins.
    /// </summary>
    public static void ReconcileVerticalStackAt(IWorldAccessor world, BlockPos selectedPos)
    {
        if (GroundPlacementStore.TryGet(world.BlockAccessor, selectedPos, out var record))
        {
            ReconcileVerticalStack(world, record!);
            return;
        }

        var below = selectedPos.DownCopy();
        if (GroundPlacementStore.TryGet(world.BlockAccessor, below, out record))
        {
            ReconcileVerticalStack(world, record!);
            return;
        }

        var above = selectedPos.UpCopy();
        if (GroundPlacementStore.TryGet(world.BlockAccessor, above, out record))
        {
            ReconcileVerticalStack(world, record!);
        }
    }

    /// <summary>
    /// If objectPos already has a record, the stack is reconciled from it. Otherwise a pile block
    /// searches down to 64 blocks below for a floor record to inherit.
    /// </summary>
    public static void InheritStackPlacement(IWorldAccessor world, BlockPos objectPos)
    {
        if (GroundPlacementStore.TryGet(world.BlockAccessor, objectPos, out var existingRecord))
        {
            ReconcileVerticalStack(world, existingRecord!);
            return;
        }

        if (!GroundPlacementSupport.IsPileStackMember(world.BlockAccessor.GetBlock(objectPos))) return;

        var searchPos = objectPos.DownCopy();
        const int maxStackHeight = 64;
        for (var i = 0; i < maxStackHeight; i++)
        {
            if (GroundPlacementStore.TryGet(world.BlockAccessor, searchPos, out var anchor) &&
                anchor!.Direction == GroundPlacementDirection.Floor)
            {
                var copy = anchor.CopyFor(objectPos);
                Add(world, copy);
                world.Logger.Notification(
                    "[ChiseledGroundPlacement/Stack] Restored inherited offset {0} at {1} for {2} from support {3}",
                    anchor.OffsetY, objectPos, world.BlockAccessor.GetBlock(objectPos).Code, anchor.SupportPos);
                // After the copy, reconciling from the anchor fills any other members of the stack
                // that lack records.
                ReconcileVerticalStack(world, anchor);
                return;
            }

            // A non-member below ends the search, so a gap in the stack stops inheritance.
            if (!GroundPlacementSupport.IsPileStackMember(world.BlockAccessor.GetBlock(searchPos))) return;
            searchPos = searchPos.DownCopy();
        }
    }

    /// <summary>
    /// Breaks the placements that rest on supportPos. A floor placement above, found through the
    /// multiblock lookup, takes its whole stack with it. A ceiling placement directly below breaks
    /// alone, and only if its stored SupportPos equals supportPos.
    /// </summary>
    public static void BreakAnchoredPlacements(IWorldAccessor world, BlockPos supportPos)
    {
        var floorPos = supportPos.UpCopy();
        if (GroundMultiblockSupport.TryGetPlacement(world.BlockAccessor, floorPos, out var floorRecord) &&
            floorRecord!.Direction == GroundPlacementDirection.Floor &&
            GroundMultiblockSupport.IsSupportFor(world.BlockAccessor, floorRecord!, supportPos))
        {
            BreakAnchoredPlacement(world, floorRecord!);
        }

        var ceilingPos = supportPos.DownCopy();
        if (GroundPlacementStore.TryGet(world.BlockAccessor, ceilingPos, out var ceilingRecord) &&
            ceilingRecord!.Direction == GroundPlacementDirection.Ceiling &&
            ceilingRecord.SupportPos.Equals(supportPos))
        {
            BreakPlacedObject(world, ceilingRecord);
        }
    }

    private static void BreakAnchoredPlacement(IWorldAccessor world, GroundPlacementRecord record)
    {
        if (record.Direction == GroundPlacementDirection.Floor)
        {
            BreakFloorStack(world, record.SupportPos);
        }
        else
        {
            BreakPlacedObject(world, record);
        }
    }

    /// <summary>
    /// Collects the contiguous records above supportPos whose SupportPos equals it, stopping at the
    /// first gap or at a record with another support. They are then broken from the highest down.
    /// </summary>
    private static void BreakFloorStack(IWorldAccessor world, BlockPos supportPos)
    {
        var floors = new List<GroundPlacementRecord>();
        var pos = supportPos.UpCopy();
        const int maxStackHeight = 64;
        for (var i = 0; i < maxStackHeight; i++)
        {
            if (!GroundPlacementStore.TryGet(world.BlockAccessor, pos, out var record) || !record!.SupportPos.Equals(supportPos)) break;
            floors.Add(record);
            pos = pos.UpCopy();
        }

        for (var i = floors.Count - 1; i >= 0; i--)
        {
            BreakPlacedObject(world, floors[i]);
        }
    }

    private static void BreakPlacedObject(IWorldAccessor world, GroundPlacementRecord record)
    {
        // When the block type can sit on the recorded support face regardless of the blacklist,
        // the block itself is broken with no player. Otherwise only its record is removed and the
        // block stays in place.
        if (GroundPlacementSupport.IsSupportedOnFaceIgnoringBlacklist(world.BlockAccessor.GetBlock(record.ObjectPos), record.SupportFace))
        {
            world.BlockAccessor.BreakBlock(record.ObjectPos, null!);
        }
        else
        {
            Remove(world, record.ObjectPos);
        }
    }

    /// <summary>
    /// Acts only when validation returns Invalid. A second call for the same position, from another
    /// thread or from code reached during the break, finds the key already in Breaking and returns.
    /// The finally removes the mark even if breaking throws.
    /// </summary>
    public static void BreakIfInvalid(IWorldAccessor world, GroundPlacementRecord record)
    {
        if (GroundPlacementSupport.Validate(world, record) != GroundPlacementValidation.Invalid) return;
        var key = new PositionKey(record.ObjectPos);
        lock (Breaking)
        {
            if (!Breaking.Add(key)) return;
        }

        try
        {
            BreakPlacedObject(world, record);
        }
        finally
        {
            lock (Breaking) Breaking.Remove(key);
        }
    }

    /// <summary>
    /// Clears the shared state and the calling thread's scopes; thread-static values on other
    /// threads are left untouched.
    /// </summary>
    public static void Reset()
    {
        channel = null;
        pending = null;
        attachment = null;
        preservedPlacement = null;
        lock (Breaking) Breaking.Clear();
        ClientPlacementCache.Clear();
    }

    private sealed class CallbackDisposable(Action callback) : IDisposable
    {
        public void Dispose()
        {
            // Swapping the callback for null makes the restore run at most once, even when Dispose
            // is called twice or concurrently.
            Interlocked.Exchange(ref callback, null)?.Invoke();
        }
    }
}
