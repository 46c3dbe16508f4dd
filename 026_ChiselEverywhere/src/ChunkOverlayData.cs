using ProtoBuf;

namespace ChiselEverywhere
{
    /// <summary>
    /// All overlays of one chunk as an opaque binary blob.
    /// </summary>
    [ProtoContract]
    public class ChunkOverlayData
    {
        /// <summary>
        /// Chunk coordinates, not block coordinates.
        /// </summary>
        [ProtoMember(1)] public int chunkX;
        [ProtoMember(2)] public int chunkY;
        [ProtoMember(3)] public int chunkZ;
        /// <summary>
        /// Serialized overlays; the format is not defined by this contract.
        /// </summary>
        [ProtoMember(4)] public byte[] Data;
    }
}
