/*
 * A protobuf message naming a spellbook by identity key, along with a target entity ID and a
 * request ID.
 */
using ProtoBuf;

namespace RunicMagic.Network.Messages;

[ProtoContract]
public sealed class SpellbookCastPacket
{
	[ProtoMember(1)]
	public string BookIdentityKey { get; set; } = string.Empty;
	[ProtoMember(2)]
	public long TargetEntityId { get; set; }
	[ProtoMember(3)]
	public string RequestId { get; set; } = string.Empty;
}
