/*
 * Protobuf message with both config values, matching ApplyClientSnapshot's parameters.
 */
using ProtoBuf;

namespace VaultAndRoll
{
    [ProtoContract]
    internal struct VaultRollConfigSync
    {
        [ProtoMember(1)] public float RollDamageScale;
        [ProtoMember(2)] public int VaultCooldownMs;
    }
}
