/*
 * Flattens a CastAttemptResult into a protobuf message, storing its status and optional parse
 * error code as plain integers alongside the cost and timing values.
 */
using ProtoBuf;
using RunicMagic.Casting.Model;

namespace RunicMagic.Network.Messages;

[ProtoContract]
public sealed class CastResultPacket
{
    [ProtoMember(1)]
    public string RequestId { get; set; } = string.Empty;

    [ProtoMember(2)]
    public int Status { get; set; }

    [ProtoMember(3)]
    public double SpellCost { get; set; }

    [ProtoMember(4)]
    public int CooldownMilliseconds { get; set; }

    [ProtoMember(5)]
    public int RetryAfterMilliseconds { get; set; }

    /// <summary>
    /// -1 marks the absence of a parse error, both as the default and as what From writes when
    /// ParseErrorCode is null.
    /// </summary>
    [ProtoMember(6)]
    public int ParseErrorCode { get; set; } = -1;

    public static CastResultPacket From(CastAttemptResult result)
    {
        // A null result throws ArgumentNullException instead of producing a packet full of
        // defaults.
        ArgumentNullException.ThrowIfNull(result);

        return new CastResultPacket
        {
            RequestId = result.RequestId,
            Status = (int)result.Status,
            SpellCost = result.SpellCost,
            CooldownMilliseconds = result.CooldownMilliseconds,
            RetryAfterMilliseconds = result.RetryAfterMilliseconds,
            ParseErrorCode = result.ParseErrorCode.HasValue ? (int)result.ParseErrorCode.Value : -1
        };
    }
}
