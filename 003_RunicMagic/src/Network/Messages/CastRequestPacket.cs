/*
 * A protobuf message carrying a request ID, the spell's token text and a target entity ID.
 */
using ProtoBuf;

namespace RunicMagic.Network.Messages;

[ProtoContract]
public sealed class CastRequestPacket
{
	[ProtoMember(1)]
	public string RequestId { get; set; } = string.Empty;
	[ProtoMember(2)]
	public string TokenText { get; set; } = string.Empty;
	[ProtoMember(3)]
	public long TargetEntityId { get; set; }
}
