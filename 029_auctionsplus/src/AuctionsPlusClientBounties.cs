/*
 * Client side of the bounty feature: it registers the "bounties" network channel and link
 * protocol, asks the server for a trader's bounty list, and sends claim and waypoint requests. It
 * turns server replies into chat lines or in-game errors. Start must run before any other member,
 * because every send and format step uses the channel and client API it stores. List state follows
 * one trader entity at a time, and replies for any other trader are dropped. A received list
 * triggers TraderRewardsTabPatch.RefreshOpenDialog. Item names in chat are built as VTML, either
 * as escaped names or as itemstack icon tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace auctionsplus;

internal static class AuctionsPlusClientBounties
{
  private static ICoreClientAPI capi = null!;
  private static IClientNetworkChannel channel = null!;
  /// <summary>
  /// True from sending a list request until the matching response arrives, and it blocks further
  /// requests meanwhile; only a matching response or a change of trader clears it.
  /// </summary>
  private static bool listRequestPending;
  /// <summary>
  /// Trader whose list is tracked; requesting a different trader resets the list and all flags, and
  /// OnListResponse ignores replies for any other id.
  /// </summary>
  private static long currentTraderEntityId;
  /// <summary>
  /// Set when a list arrives, so the next RequestList call for the same trader is skipped once
  /// instead of sending another request.
  /// </summary>
  private static bool suppressNextRequest;
  /// <summary>
  /// Snapshot of the listed bounty at claim time; it is null if the id was not in LatestBounties,
  /// and each later Claim overwrites it.
  /// </summary>
  private static BountyDto? claimingBounty;

  internal static List<BountyDto> LatestBounties { get; private set; } = new();

  internal static bool HasReceivedList { get; private set; }

  internal static void Start(ICoreClientAPI api)
  {
    capi = api;
    channel = api.Network.RegisterChannel("bounties")
      .RegisterMessageType<BountiesListRequest>()
      .RegisterMessageType<BountiesListResponse>()
      .RegisterMessageType<BountyClaimRequest>()
      .RegisterMessageType<BountyClaimResponse>()
      .RegisterMessageType<BountyWaypointRequest>()
      .RegisterMessageType<BountyWaypointResponse>()
      .RegisterMessageType<BountyChatNotification>()
      .SetMessageHandler<BountiesListResponse>(OnListResponse)
      .SetMessageHandler<BountyClaimResponse>(OnClaimResponse)
      .SetMessageHandler<BountyWaypointResponse>(OnWaypointResponse)
      .SetMessageHandler<BountyChatNotification>(OnChatNotification);

    api.LinkProtocols["bounties"] = OnBountiesLink;
  }

  internal static void RequestList(long traderEntityId, string traderName)
  {
    // Does nothing while disconnected or for non-positive entity ids, leaving all state untouched.
    if (channel?.Connected != true || traderEntityId <= 0) return;
    if (currentTraderEntityId != traderEntityId)
    {
      currentTraderEntityId = traderEntityId;
      LatestBounties = new List<BountyDto>();
      HasReceivedList = false;
      listRequestPending = false;
      suppressNextRequest = false;
    }

    // Example: the list for trader 42 arrives and sets the flag; the next RequestList(42, ...)
    // clears it and returns, and the call after that sends a new request.
    if (suppressNextRequest && currentTraderEntityId == traderEntityId)
    {
      suppressNextRequest = false;
      return;
    }

    if (listRequestPending) return;
    listRequestPending = true;
    channel.SendPacket(new BountiesListRequest
    {
      Refresh = true,
      TraderEntityId = traderEntityId,
      TraderName = traderName
    });
  }

  internal static void Claim(long bountyId, long traderEntityId)
  {
    if (channel?.Connected == true)
    {
      // The claim response handler reads request, hours left and requester from this snapshot, so
      // it is taken before the packet is sent.
      claimingBounty = LatestBounties.FirstOrDefault(bounty => bounty.Id == bountyId);
      channel.SendPacket(new BountyClaimRequest { BountyId = bountyId, TraderEntityId = traderEntityId });
    }
  }

  private static void OnListResponse(BountiesListResponse response)
  {
    if (response.TraderEntityId != currentTraderEntityId) return;
    // A null bounty array becomes an empty list, so LatestBounties is never null after a response.
    LatestBounties = response.Bounties?.ToList() ?? new List<BountyDto>();
    HasReceivedList = true;
    listRequestPending = false;
    suppressNextRequest = true;
    TraderRewardsTabPatch.RefreshOpenDialog();
  }

  private static void OnClaimResponse(BountyClaimResponse response)
  {
    if (response.Success)
    {
      if (capi is not null && !string.IsNullOrWhiteSpace(response.RewardCode))
      {
        string rewardText = FormatClientStack(response.RewardType, response.RewardCode, response.RewardQuantity,
          response.UseItemIcons, response.ItemIconSize);
        // The arguments follow the server's order for this key: id, request, reward, hours left and
        // trader, taken from the listed bounty the claim was sent for.
        BountyDto? claimed = claimingBounty;
        // Without a captured bounty, the request text is empty and the message shows id 0, zero
        // hours and an empty trader.
        string requestText = claimed == null ? "" : FormatClientStack(claimed.RequestType, claimed.RequestCode, claimed.RequestQuantity,
          response.UseItemIcons, response.ItemIconSize);
        ShowChatMessage(Lang.Get("bounties:bounty-claimed", claimed?.Id ?? 0, requestText, rewardText,
          $"{Math.Max(0, claimed?.HoursLeft ?? 0):0.#}", claimed?.RequesterName ?? ""));
      }
      else
      {
        ShowChatMessage(response.Message);
      }
    }
    else
    {
      capi?.TriggerIngameError(typeof(AuctionsPlusClientBounties), "claimfailed", response.Message);
    }
  }

  private static void OnWaypointResponse(BountyWaypointResponse response)
  {
    if (response.Success)
    {
      ShowChatMessage(response.Message);
    }
    else
    {
      capi?.TriggerIngameError(typeof(AuctionsPlusClientBounties), "waypointfailed", response.Message);
    }
  }

  private static void OnChatNotification(BountyChatNotification notification)
  {
    if (capi is null) return;
    string request = FormatClientStack(notification.RequestType, notification.RequestCode, notification.RequestQuantity,
      notification.UseItemIcons, notification.ItemIconSize);
    string reward = FormatClientStack(notification.RewardType, notification.RewardCode, notification.RewardQuantity,
      notification.UseItemIcons, notification.ItemIconSize);
    string trader = FormatTraderLink(notification);
    string formatted = FormatTemplate(notification.Template, notification.BountyId, notification.PlayerName,
      request, reward, notification.HoursLeft, notification.Tier, notification.TierColor, trader);
    ShowChatMessage(formatted);
  }

  private static void ShowChatMessage(string message)
  {
    if (capi is null || string.IsNullOrWhiteSpace(message)) return;
    // Queued as a main-thread task instead of being shown directly from the network handler; blank
    // messages are dropped before this point.
    capi.Event.EnqueueMainThreadTask(() => capi.ShowChatMessage(message), "bounties-chat-message");
  }

  private static string FormatClientStack(string type, string code, int quantity, bool useItemIcons, double iconSize)
  {
    // Without a client API no lookup is possible, so it falls back to the quantity and the raw
    // code.
    if (capi is null) return $"{quantity}x {code}";
    ItemStack? stack = ResolveClientStack(capi, type, code, quantity);
    // Icons are used only when they are requested and the code resolves to a known item or block;
    // otherwise the resolved name, or the code, is escaped as text.
    if (!useItemIcons || stack is null) return $"{quantity}x {EscapeVtml(stack?.GetName() ?? code)}";
    // Example: an iconSize of 0 becomes 0.85, 3.0 clamps to 2.0 and 0.1 to 0.25. The value is
    // formatted with the game's default culture rather than the user's.
    double size = Math.Clamp(iconSize <= 0 ? 0.85 : iconSize, 0.25, 2.0);
    return $"{quantity}x <itemstack type=\"{EscapeVtmlAttribute(type)}\" code=\"{EscapeVtmlAttribute(code)}\" rsize=\"{size.ToString(GlobalConstants.DefaultCultureInfo)}\"></itemstack>";
  }

  private static ItemStack? ResolveClientStack(ICoreClientAPI api, string type, string code, int quantity)
  {
    AssetLocation asset = new(code);
    // Only "block", in any case, selects a block lookup; every other type, including an empty one,
    // is looked up as an item, and unknown or missing entries yield null.
    if (type.Equals("block", StringComparison.OrdinalIgnoreCase))
    {
      Block? block = api.World.GetBlock(asset);
      return block is not null && !block.IsMissing ? new ItemStack(block, quantity) : null;
    }

    Item? item = api.World.GetItem(asset);
    return item is not null && !item.IsMissing ? new ItemStack(item, quantity) : null;
  }

  private static string FormatTemplate(string template, long bountyId, string playerName, string request, string reward,
    double hoursLeft, string tier, string tierColor, string trader)
  {
    // Placeholders are replaced literally. Player, tier and color are escaped here, while request,
    // reward and trader arrive as finished VTML. Example: hoursLeft -2 shows 0, and 3.14 shows
    // 3.1.
    return template
      .Replace("{id}", bountyId.ToString())
      .Replace("{player}", EscapeVtml(playerName))
      .Replace("{request}", request)
      .Replace("{reward}", reward)
      .Replace("{hours}", $"{Math.Max(0, hoursLeft):0.#}")
      .Replace("{tier}", EscapeVtml(tier))
      .Replace("{tierColor}", EscapeVtmlAttribute(string.IsNullOrWhiteSpace(tierColor) ? "#ffffff" : tierColor))
      .Replace("{trader}", trader);
  }

  private static string FormatTraderLink(BountyChatNotification notification)
  {
    string traderName = string.IsNullOrWhiteSpace(notification.TraderName)
      ? Lang.Get("bounties:system-requester")
      : notification.TraderName;
    return $"<a href=\"bounties://waypoint/{notification.BountyId}\">{EscapeVtml(traderName)}</a>";
  }

  private static void OnBountiesLink(LinkTextComponent link)
  {
    if (channel?.Connected != true || string.IsNullOrWhiteSpace(link.Href)) return;
    string[] parts = link.Href.Split(new[] { "://", "/" }, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length >= 3 && parts[0] == "bounties" && parts[1] == "waypoint" && long.TryParse(parts[2], out long bountyId))
    {
      channel.SendPacket(new BountyWaypointRequest { BountyId = bountyId });
    }
  }

  /// <summary>
  /// The ampersand is replaced first so the entities added afterwards are not escaped a second
  /// time.
  /// </summary>
  private static string EscapeVtml(string value) =>
    value.Replace("&", "&amp;", StringComparison.Ordinal)
      .Replace("<", "&lt;", StringComparison.Ordinal)
      .Replace(">", "&gt;", StringComparison.Ordinal);

  /// <summary>
  /// Quotes are escaped too because these values are placed inside double-quoted tag attributes.
  /// </summary>
  private static string EscapeVtmlAttribute(string value) =>
    EscapeVtml(value)
      .Replace("\"", "&quot;", StringComparison.Ordinal)
      .Replace("'", "&apos;", StringComparison.Ordinal);
}
