/*
 * A protobuf message tagged with a request ID. It reports how many milliseconds remain on each
 * timed effect, plus the number of shield hits left.
 */
using ProtoBuf;

namespace RunicMagic.Network.Messages;

[ProtoContract]
public sealed class ActiveEffectSnapshotPacket
{
	/// <summary>
	/// The ProtoMember numbers are each field's wire identity; renumbering or reusing one changes
	/// how existing peers decode the packet.
	/// </summary>
	[ProtoMember(1)]
	public string RequestId { get; set; } = string.Empty;
	[ProtoMember(2)]
	public long LightRemainingMilliseconds { get; set; }
	[ProtoMember(3)]
	public long HasteRemainingMilliseconds { get; set; }
	[ProtoMember(4)]
	public long LevitateRemainingMilliseconds { get; set; }
	[ProtoMember(5)]
	public long ColdSlowRemainingMilliseconds { get; set; }
	[ProtoMember(6)]
	public long StunRemainingMilliseconds { get; set; }
	[ProtoMember(7)]
	public long PoisonRemainingMilliseconds { get; set; }
	[ProtoMember(8)]
	public long ShieldRemainingMilliseconds { get; set; }
	[ProtoMember(9)]
	public int ShieldHits { get; set; }
	[ProtoMember(10)]
	public long RootRemainingMilliseconds { get; set; }
	[ProtoMember(11)]
	public long WaterBreathingRemainingMilliseconds { get; set; }
}
