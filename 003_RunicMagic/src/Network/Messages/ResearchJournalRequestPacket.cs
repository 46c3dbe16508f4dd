/*
 * A protobuf message whose only field is a request ID string.
 */
using ProtoBuf;

namespace RunicMagic.Network.Messages;

[ProtoContract]
public sealed class ResearchJournalRequestPacket
{
	[ProtoMember(1)]
	public string RequestId { get; set; } = string.Empty;
}
