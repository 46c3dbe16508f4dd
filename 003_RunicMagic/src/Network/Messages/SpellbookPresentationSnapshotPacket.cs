/*
 * A protobuf message wrapping a list of spellbook presentation entries, initialised empty rather
 * than null.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace RunicMagic.Network.Messages;

[ProtoContract]
public sealed class SpellbookPresentationSnapshotPacket
{
	[ProtoMember(1)]
	public List<SpellbookPresentationEntryPacket> Books { get; set; } = new List<SpellbookPresentationEntryPacket>();
}
