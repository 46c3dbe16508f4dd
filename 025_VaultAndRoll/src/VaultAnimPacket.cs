/*
 * Protobuf message carrying a single Start flag for vaulting.
 */
using ProtoBuf;

namespace VaultAndRoll
{
    [ProtoContract]
    internal struct VaultAnimPacket
    {
        [ProtoMember(1)] public bool Start;
    }
}
