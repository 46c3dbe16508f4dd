/*
 * Protobuf batch of placement records with a flag marking them as removed.
 */
using ProtoBuf;

namespace ChiseledGroundPlacement;

[ProtoContract]
public sealed class GroundPlacementDelta
{
    [ProtoMember(1)] public bool Removed { get; set; }
    [ProtoMember(2)] public List<GroundPlacementRecord> Records { get; set; } = [];
}
