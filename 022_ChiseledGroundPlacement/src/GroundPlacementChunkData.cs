/*
 * Protobuf-serialized list of placement records, tagged with a format version.
 */
using ProtoBuf;

namespace ChiseledGroundPlacement;

[ProtoContract]
public sealed class GroundPlacementChunkData
{
    [ProtoMember(1)] public int FormatVersion { get; set; } = 1;
    [ProtoMember(2)] public List<GroundPlacementRecord> Records { get; set; } = [];
}
