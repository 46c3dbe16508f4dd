/*
 * A protobuf message carrying a request ID together with a token's text and the interpretation
 * text for that token.
 */
using ProtoBuf;

namespace RunicMagic.Network.Messages;

[ProtoContract]
public sealed class ResearchJournalUpdatePacket
{
	[ProtoMember(1)]
	public string RequestId { get; set; } = string.Empty;
	[ProtoMember(2)]
	public string TokenText { get; set; } = string.Empty;
	[ProtoMember(3)]
	public string Interpretation { get; set; } = string.Empty;
}
