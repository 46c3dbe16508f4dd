/*
 * Declares the protobuf-net messages exchanged for bounties: requests for the list, a claim and a
 * waypoint, their matching responses, a chat notification, and BountyDto for one list entry. Each
 * message flattens stacks into separate type, code and quantity fields, so no nested stack type
 * goes over the wire. ProtoMember numbers, not property names, identify fields when serialized, so
 * they must stay unique within a class and unchanged for both sides to read each other's data.
 */
using HarmonyLib;
using ProtoBuf;

namespace auctionsplus;

[ProtoContract]
public class BountiesListRequest
{
    [ProtoMember(1)] public bool Refresh { get; set; }
    [ProtoMember(2)] public long TraderEntityId { get; set; }
    /// <summary>
    /// Defaults to empty instead of null.
    /// </summary>
    [ProtoMember(3)] public string TraderName { get; set; } = "";
}

[ProtoContract]
public class BountyClaimRequest
{
    [ProtoMember(1)] public long BountyId { get; set; }
    /// <summary>
    /// The trader entity is sent along with the bounty id.
    /// </summary>
    [ProtoMember(2)] public long TraderEntityId { get; set; }
}

[ProtoContract]
public class BountyWaypointRequest
{
    [ProtoMember(1)] public long BountyId { get; set; }
}

[ProtoContract]
public class BountiesListResponse
{
    /// <summary>
    /// Set to an empty array so a freshly built response never holds null.
    /// </summary>
    [ProtoMember(1)] public BountyDto[] Bounties { get; set; } = System.Array.Empty<BountyDto>();
    [ProtoMember(2)] public long TraderEntityId { get; set; }
}

[ProtoContract]
public class BountyClaimResponse
{
    [ProtoMember(1)] public bool Success { get; set; }
    [ProtoMember(2)] public string Message { get; set; } = "";
    [ProtoMember(3)] public string RewardType { get; set; } = "item";
    [ProtoMember(4)] public string RewardCode { get; set; } = "";
    [ProtoMember(5)] public int RewardQuantity { get; set; }
    /// <summary>
    /// These two fields carry icon display settings with the claim result; 0.85 equals the config's
    /// default icon size.
    /// </summary>
    [ProtoMember(6)] public bool UseItemIcons { get; set; }
    [ProtoMember(7)] public double ItemIconSize { get; set; } = 0.85;
}

[ProtoContract]
public class BountyWaypointResponse
{
    [ProtoMember(1)] public bool Success { get; set; }
    [ProtoMember(2)] public string Message { get; set; } = "";
}

[ProtoContract]
public class BountyChatNotification
{
    [ProtoMember(1)] public int Kind { get; set; }
    /// <summary>
    /// Carries the template text itself, next to the separate values such as PlayerName, BountyId
    /// and the request and reward fields.
    /// </summary>
    [ProtoMember(2)] public string Template { get; set; } = "";
    [ProtoMember(3)] public string PlayerName { get; set; } = "";
    [ProtoMember(4)] public long BountyId { get; set; }
    [ProtoMember(5)] public string RequestType { get; set; } = "item";
    [ProtoMember(6)] public string RequestCode { get; set; } = "";
    [ProtoMember(7)] public int RequestQuantity { get; set; }
    [ProtoMember(8)] public string RewardType { get; set; } = "item";
    [ProtoMember(9)] public string RewardCode { get; set; } = "";
    [ProtoMember(10)] public int RewardQuantity { get; set; }
    [ProtoMember(11)] public double HoursLeft { get; set; }
    [ProtoMember(12)] public bool UseItemIcons { get; set; }
    [ProtoMember(13)] public double ItemIconSize { get; set; } = 0.85;
    [ProtoMember(14)] public string Tier { get; set; } = "";
    [ProtoMember(15)] public string TierColor { get; set; } = "#ffffff";
    [ProtoMember(16)] public long TraderEntityId { get; set; }
    [ProtoMember(17)] public string TraderName { get; set; } = "";
    /// <summary>
    /// The trader's position is sent as three separate doubles.
    /// </summary>
    [ProtoMember(18)] public double TraderX { get; set; }
    [ProtoMember(19)] public double TraderY { get; set; }
    [ProtoMember(20)] public double TraderZ { get; set; }
}

[ProtoContract]
public class BountyDto
{
    [ProtoMember(1)] public long Id { get; set; }
    [ProtoMember(2)] public string RequestType { get; set; } = "item";
    [ProtoMember(3)] public string RequestCode { get; set; } = "";
    [ProtoMember(4)] public int RequestQuantity { get; set; }
    [ProtoMember(5)] public string RewardType { get; set; } = "item";
    [ProtoMember(6)] public string RewardCode { get; set; } = "";
    [ProtoMember(7)] public int RewardQuantity { get; set; }
    /// <summary>
    /// Time remaining, in hours, as a double.
    /// </summary>
    [ProtoMember(8)] public double HoursLeft { get; set; }
    /// <summary>
    /// Defaults to "System", unlike the other name fields, which default to empty or "Trader".
    /// </summary>
    [ProtoMember(9)] public string RequesterName { get; set; } = "System";
    [ProtoMember(10)] public string Tier { get; set; } = "Common";
    [ProtoMember(11)] public string TierColor { get; set; } = "#ffffff";
}
