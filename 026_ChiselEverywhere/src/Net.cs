using ProtoBuf;

namespace ChiselEverywhere
{
    /// <summary>Overlay edit request for one cell; Clear removes the overlay.</summary>
    [ProtoContract]
    public class EditOverlayPacket
    {
        [ProtoMember(1)] public int X;
        [ProtoMember(2)] public int Y;
        [ProtoMember(3)] public int Z;
        /// <summary>
        /// When Clear is false, no overlay content travels in this packet.
        /// </summary>
        [ProtoMember(4)] public bool Clear;
    }

    /// <summary>
    /// One cell's overlay.
    /// </summary>
    [ProtoContract]
    public class PasteOverlayPacket
    {
        [ProtoMember(1)] public int X;
        [ProtoMember(2)] public int Y;
        [ProtoMember(3)] public int Z;
        /// <summary>The pasted copy: fully replaces the cell's overlay, or clears it when empty.</summary>
        [ProtoMember(4)] public uint[] Cuboids;
        [ProtoMember(5)] public string[] MaterialCodes;
    }

    /// <summary>
    /// One stroke of the chisel on one overlay cell, in cube coordinates: (Vx,Vy,Vz)
    /// is the near corner in 0..16 voxel units, Size the cube edge in voxels, Add
    /// whether voxels are added or removed.
    /// </summary>
    [ProtoContract]
    public class EditVoxelPacket
    {
        [ProtoMember(1)] public int X;
        [ProtoMember(2)] public int Y;
        [ProtoMember(3)] public int Z;
        /// <summary>
        /// Near corner in 0..16 voxel units; the highlight clamps the far edge to 16, so Vx + Size
        /// may exceed it.
        /// </summary>
        [ProtoMember(4)] public int Vx;
        [ProtoMember(5)] public int Vy;
        [ProtoMember(6)] public int Vz;
        [ProtoMember(7)] public int Size;
        [ProtoMember(8)] public bool Add;
    }
}
