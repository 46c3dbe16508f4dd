/*
 * Protobuf-serialized description of one object placed on a recessed chiseled surface. It holds
 * the object cell, the surface plane and anchor, the footprint bounds, the support cell and
 * whether the object stands or hangs. Derived members turn these into block positions, a vertical
 * offset and the support face, and a copy can be moved to another cell while keeping the same
 * support.
 */
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace ChiseledGroundPlacement;

[ProtoContract]
public sealed class GroundPlacementRecord
{
    [ProtoMember(1)] public int FormatVersion { get; set; } = 2;
    [ProtoMember(2)] public string PlacementId { get; set; } = "";
    [ProtoMember(3)] public int ObjectX { get; set; }
    [ProtoMember(4)] public int ObjectY { get; set; }
    [ProtoMember(5)] public int ObjectZ { get; set; }
    [ProtoMember(6)] public int Dimension { get; set; }
    [ProtoMember(7)] public int SurfacePlane { get; set; }
    [ProtoMember(8)] public int AnchorX { get; set; }
    [ProtoMember(9)] public int AnchorZ { get; set; }
    [ProtoMember(10)] public int FootprintMinX { get; set; }
    [ProtoMember(11)] public int FootprintMinZ { get; set; }
    [ProtoMember(12)] public int FootprintMaxX { get; set; }
    [ProtoMember(13)] public int FootprintMaxZ { get; set; }
    [ProtoMember(14)] public int SupportX { get; set; }
    [ProtoMember(15)] public int SupportY { get; set; }
    [ProtoMember(16)] public int SupportZ { get; set; }
    [ProtoMember(17)] public int SupportDimension { get; set; }
    [ProtoMember(18)] public bool HasExplicitSupport { get; set; }
    [ProtoMember(19)] public GroundPlacementDirection Direction { get; set; }

    public BlockPos ObjectPos
    {
        get
        {
            int y = StoredY(ObjectY, Dimension);
            return new BlockPos(ObjectX, y, ObjectZ, Dimension);
        }
    }
    /// <summary>
    /// A record without an explicit support falls back to the cell directly below the object.
    /// </summary>
    public BlockPos SupportPos => HasExplicitSupport ? new(SupportX, StoredY(SupportY, SupportDimension), SupportZ, SupportDimension) : ObjectPos.DownCopy();
    public int DepthVoxels => 16 - SurfacePlane;
    /// <summary>
    /// With SurfacePlane 12, DepthVoxels is 4; a floor object is shifted by -4/16 = -0.25 blocks,
    /// while a ceiling object is shifted by 12/16 = 0.75.
    /// </summary>
    public float OffsetY => Direction == GroundPlacementDirection.Ceiling ? SurfacePlane / 16f : -DepthVoxels / 16f;
    public BlockFacing SupportFace => Direction == GroundPlacementDirection.Ceiling ? BlockFacing.DOWN : BlockFacing.UP;
    public GroundPlacementRecord Copy() => (GroundPlacementRecord)MemberwiseClone();

    /// <summary>
    /// Setting the support also marks the record as format 2, under which every stored Y is read as
    /// is.
    /// </summary>
    public void SetSupport(BlockPos pos)
    {
        SupportX = pos.X;
        SupportY = pos.Y;
        SupportZ = pos.Z;
        SupportDimension = pos.dimension;
        HasExplicitSupport = true;
        FormatVersion = 2;
    }

    /// <summary>
    /// The copy gets a new id and object cell but is pinned to this record's resolved support, so
    /// an implicit support is not re-derived from the new cell.
    /// </summary>
    public GroundPlacementRecord CopyFor(BlockPos objectPos)
    {
        var copy = Copy();
        copy.PlacementId = Guid.NewGuid().ToString("N");
        copy.ObjectX = objectPos.X;
        copy.ObjectY = objectPos.Y;
        copy.ObjectZ = objectPos.Z;
        copy.Dimension = objectPos.dimension;
        copy.SetSupport(SupportPos);
        return copy;
    }

    // Records older than format 2 stored Y with the dimension offset included.
    private int StoredY(int value, int dimension) => FormatVersion >= 2 ? value : value - dimension * 32768;
}
