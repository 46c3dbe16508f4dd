/*
 * Protobuf message carrying an animation code and a Start flag.
 */
using ProtoBuf;

namespace VaultAndRoll
{
    [ProtoContract]
    internal struct RollAnimPacket
    {
        [ProtoMember(1)] public string Code;
        [ProtoMember(2)] public bool Start;
    }
}
