/*
 * A protobuf message that selects a spell by index within the spellbook named by an identity key,
 * with a request ID.
 */
using ProtoBuf;

namespace RunicMagic.Network.Messages;

[ProtoContract]
public sealed class SpellbookSelectionPacket
{
	[ProtoMember(1)]
	public string BookIdentityKey { get; set; } = string.Empty;
	[ProtoMember(2)]
	public int SpellIndex { get; set; }
	[ProtoMember(3)]
	public string RequestId { get; set; } = string.Empty;
}
