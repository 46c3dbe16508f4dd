/*
 * A protobuf message pairing a token's text with an interpretation string and an integer discovery
 * tier.
 */
using ProtoBuf;

namespace RunicMagic.Network.Messages;

[ProtoContract]
public sealed class ResearchJournalEntryPacket
{
	[ProtoMember(1)]
	public string TokenText { get; set; } = string.Empty;
	[ProtoMember(2)]
	public string Interpretation { get; set; } = string.Empty;
	[ProtoMember(3)]
	public int DiscoveryTier { get; set; }
}
