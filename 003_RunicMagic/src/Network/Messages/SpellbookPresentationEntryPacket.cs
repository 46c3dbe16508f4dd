/*
 * A protobuf message describing one spellbook by its identity key, with a list of spell summaries,
 * a list of integer colours and a selected spell index.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace RunicMagic.Network.Messages;

[ProtoContract]
public sealed class SpellbookPresentationEntryPacket
{
	[ProtoMember(1)]
	public string BookIdentityKey { get; set; } = string.Empty;
	[ProtoMember(2)]
	public List<string> SpellSummaries { get; set; } = new List<string>();
	[ProtoMember(3)]
	public List<int> SpellColors { get; set; } = new List<int>();
	[ProtoMember(4)]
	public int SelectedSpellIndex { get; set; }
}
