/*
 * A protobuf message holding a token's text and its discovery tier, with no interpretation.
 */
using ProtoBuf;

namespace RunicMagic.Network.Messages;

[ProtoContract]
public sealed class ResearchJournalObservationPacket
{
	[ProtoMember(1)]
	public string TokenText { get; set; } = string.Empty;
	[ProtoMember(2)]
	public int DiscoveryTier { get; set; }
}
