/*
 * Packet carrying the server's pickup flags to clients, with CtpProtocol naming the channel and
 * version both sides share.
 */
using ProtoBuf;

namespace ClickToPick;

[ProtoContract]
public sealed class SyncCfgPacket
{
    [ProtoMember(1)] public bool RemoveSneakRequirement { get; set; }
    [ProtoMember(2)] public bool RequireEmptyHand { get; set; }
    [ProtoMember(3)] public int ProtocolVersion { get; set; } = 1;   
}

public static class CtpProtocol
{
    public const string Channel = "clicktopick";
    public const int Version = 1;
}
