/*
 * A protobuf message whose only field is a request ID string, which defaults to empty.
 */
using ProtoBuf;

namespace RunicMagic.Network.Messages;

[ProtoContract]
public sealed class ActiveEffectSnapshotRequestPacket
{
	[ProtoMember(1)]
	public string RequestId { get; set; } = string.Empty;
}
