/*
 * A protobuf message bundling a request ID, an integer status and an integer response kind with
 * lists of journal entries and observations.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace RunicMagic.Network.Messages;

[ProtoContract]
public sealed class ResearchJournalSnapshotPacket
{
	[ProtoMember(1)]
	public string RequestId { get; set; } = string.Empty;
	[ProtoMember(2)]
	public int Status { get; set; }
	[ProtoMember(3)]
	public int ResponseKind { get; set; }
	/// <summary>
	/// The lists start out empty, so a packet with nothing in them still holds non-null
	/// collections.
	/// </summary>
	[ProtoMember(4)]
	public List<ResearchJournalEntryPacket> Entries { get; set; } = new List<ResearchJournalEntryPacket>();
	[ProtoMember(5)]
	public List<ResearchJournalObservationPacket> Observations { get; set; } = new List<ResearchJournalObservationPacket>();
}
