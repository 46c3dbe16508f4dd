/*
 * Runs a server-only bounty board. A ten-second tick drops expired bounties, and once each
 * generation interval has passed it posts a new one at a randomly picked known trader, with the
 * request and reward drawn by weight from a configured tier. Traders become known when they load
 * or spawn, when a player near them asks for their list, or through the Harmony prefixes on trader
 * packet handlers. Clients ask for lists, claims and waypoints over one network channel; a claim
 * checks distance, expiry and inventory, swaps the items and rebroadcasts the list. Bounties and
 * known traders share one data object, stored as JSON under a single world-save key, and saving,
 * ticking and entity hooks wait until that object has been loaded.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace auctionsplus;

public class AuctionsPlusBountiesSystem : ModSystem
{
    /// <summary>
    /// Serves both as the network channel name and as the chat command name.
    /// </summary>
    internal const string ChannelName = "bounties";
    private const string ConfigFileName = "bounties.json";
    /// <summary>
    /// Everything in the data object, including active bounties, known traders and the id counter,
    /// is stored as one JSON blob under this key.
    /// </summary>
    private const string SaveDataKey = "bounties:trader-bounties";

    /// <summary>
    /// The same options are used to deserialize on load and to serialize on save.
    /// </summary>
    private readonly JsonSerializerOptions jsonOptions = new()
    {
        WriteIndented = true
    };
    /// <summary>
    /// One shared generator drives tier, item, quantity and trader picks, so every random choice in
    /// this system draws from the same sequence.
    /// </summary>
    private readonly Random random = new();

    private ICoreServerAPI? sapi;
    private IServerNetworkChannel? channel;
    private BountiesConfig config = new();
    private BountiesSaveData data = new();
    private Harmony? harmony;
    private BountyTh3EssentialsBridge? th3EssentialsBridge;
    /// <summary>
    /// Zero means no listener was registered, and Dispose relies on that to skip unregistering.
    /// </summary>
    private long tickListenerId;
    /// <summary>
    /// Stays false until OnSaveGameLoaded runs. Saving, ticking and entity hooks check it so that
    /// the empty startup data is never written over the stored bounties.
    /// </summary>
    private bool saveLoaded;

    /// <summary>
    /// The Harmony prefixes are static and reach the running system only through this property. It
    /// is null before server start and after Dispose.
    /// </summary>
    internal static AuctionsPlusBountiesSystem? Instance { get; private set; }

    public override bool ShouldLoad(EnumAppSide forSide)
    {
        return forSide == EnumAppSide.Server;
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        Instance = this;
        sapi = api;
        config = LoadOrCreateConfig(api);
        th3EssentialsBridge = BountyTh3EssentialsBridge.Create(api);

        channel = api.Network
            .RegisterChannel(ChannelName)
            .RegisterMessageType<BountiesListRequest>()
            .RegisterMessageType<BountiesListResponse>()
            .RegisterMessageType<BountyClaimRequest>()
            .RegisterMessageType<BountyClaimResponse>()
            .RegisterMessageType<BountyWaypointRequest>()
            .RegisterMessageType<BountyWaypointResponse>()
            .RegisterMessageType<BountyChatNotification>()
            .SetMessageHandler<BountiesListRequest>(OnListRequest)
            .SetMessageHandler<BountyClaimRequest>(OnClaimRequest)
            .SetMessageHandler<BountyWaypointRequest>(OnWaypointRequest);

        api.Event.SaveGameLoaded += OnSaveGameLoaded;
        api.Event.GameWorldSave += OnGameWorldSave;
        api.Event.OnEntityLoaded += OnEntityLoaded;
        api.Event.OnEntitySpawn += OnEntityLoaded;

        api.ChatCommands
            .Create(ChannelName)
            .WithDescription(Lang.Get("bounties:command-description"))
            .RequiresPrivilege(Privilege.chat)
            .IgnoreAdditionalArgs()
            .HandleWith(OnBountiesCommand);

        // The interval is in milliseconds, so Tick runs about every ten seconds of real time.
        // Generation timing itself is measured in in-game calendar hours.
        tickListenerId = api.Event.RegisterGameTickListener(Tick, 10000);

        // The same Harmony id is passed to UnpatchAll in Dispose, so both strings must stay equal
        // or the patches will outlive the system.
        harmony = new Harmony("bounties.trader-discovery.server");
        // AccessTools.Method returns null when no method matches these exact parameter types. That
        // is why each patch below is applied only when its lookup succeeds and a warning is logged
        // otherwise.
        var traderPacketHandler = AccessTools.Method(
            typeof(EntityTradingHumanoid),
            nameof(EntityTradingHumanoid.OnReceivedClientPacket),
            new[] { typeof(IServerPlayer), typeof(int), typeof(byte[]) });
        // The conversable handler takes its EnumHandling argument by reference, so the lookup
        // needs MakeByRefType to match the signature.
        var conversablePacketHandler = AccessTools.Method(
            typeof(EntityBehaviorConversable),
            nameof(EntityBehaviorConversable.OnReceivedClientPacket),
            new[] { typeof(IServerPlayer), typeof(int), typeof(byte[]), typeof(EnumHandling).MakeByRefType() });

        if (traderPacketHandler != null)
        {
            harmony.Patch(
                traderPacketHandler,
                prefix: new HarmonyMethod(typeof(BountyTraderServerPatch), nameof(BountyTraderServerPatch.TraderPacketPrefix))
            );
        }
        else
        {
            api.Logger.Warning("[bounties] Could not patch EntityTradingHumanoid.OnReceivedClientPacket; server-side trader discovery disabled.");
        }

        if (conversablePacketHandler != null)
        {
            harmony.Patch(
                conversablePacketHandler,
                prefix: new HarmonyMethod(typeof(BountyTraderServerPatch), nameof(BountyTraderServerPatch.ConversablePacketPrefix))
            );
        }
        else
        {
            api.Logger.Warning("[bounties] Could not patch EntityBehaviorConversable.OnReceivedClientPacket; conversation-based trader discovery disabled.");
        }
    }

    public override void Dispose()
    {
        // A zero id means StartServerSide never registered the tick listener.
        if (sapi != null && tickListenerId != 0L)
        {
            sapi.Event.UnregisterGameTickListener(tickListenerId);
        }

        if (sapi != null)
        {
            sapi.Event.OnEntityLoaded -= OnEntityLoaded;
            sapi.Event.OnEntitySpawn -= OnEntityLoaded;
        }

        harmony?.UnpatchAll("bounties.trader-discovery.server");

        // Clears the static handle only if it still points at this instance, so the patches stop
        // reaching a disposed system.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Returns the config to use. A failed read returns in-memory defaults without touching the
    /// file, a missing file gets the defaults written, and a readable file is normalized and
    /// written back.
    /// </summary>
    private BountiesConfig LoadOrCreateConfig(ICoreServerAPI api)
    {
        BountiesConfig? loaded = null;

        try
        {
            loaded = api.LoadModConfig<BountiesConfig>(ConfigFileName);
        }
        catch (Exception ex)
        {
            api.Logger.Warning("[bounties] Could not load {0}: {1}", ConfigFileName, ex.Message);
            // The unreadable file is left untouched so the admin can correct it; defaults are used
            // in memory only.
            BountiesConfig fallback = BountiesConfig.CreateDefault();
            fallback.Normalize();
            return fallback;
        }

        // A missing file falls back to the defaults and stores them, so the next start reads a
        // file.
        if (loaded == null)
        {
            loaded = BountiesConfig.CreateDefault();
            api.StoreModConfig(loaded, ConfigFileName);
        }

        // Writing after Normalize makes the file on disk show the values that are actually in
        // effect, for example when a normalization rule has adjusted an entry.
        loaded.Normalize();
        api.StoreModConfig(loaded, ConfigFileName);
        return loaded;
    }

    private void OnSaveGameLoaded()
    {
        if (sapi == null) return;

        // Raw bytes are null when nothing was stored yet, for example on a fresh world. In that
        // case the empty data object from the field initializer stays in place.
        byte[]? raw = sapi.WorldManager.SaveGame.GetData(SaveDataKey);
        if (raw != null)
        {
            try
            {
                // A stored literal null deserializes to null, and the null-coalescing fallback
                // then turns that into fresh data instead of a null field.
                data = JsonSerializer.Deserialize<BountiesSaveData>(raw, jsonOptions) ?? new BountiesSaveData();
            }
            catch (Exception ex)
            {
                sapi.Logger.Warning("[bounties] Could not load saved bounties: {0}", ex.Message);
                data = new BountiesSaveData();
            }
        }

        // Normalization gets the current calendar hours so it can judge stored timestamps against
        // the present.
        data.Normalize(sapi.World.Calendar.TotalHours);
        saveLoaded = true;
        // Traders that loaded before this point were skipped by OnEntityLoaded because saveLoaded
        // was still false, so they are registered here. Nothing is saved on this pass.
        RefreshKnownTradersFromLoadedEntities();

    }

    private void OnGameWorldSave()
    {
        if (!saveLoaded) return;
        SaveData();
    }

    private void OnEntityLoaded(Entity entity)
    {
        if (!saveLoaded) return;
        // Only trading humanoids count as traders. The entity's own name is passed with no
        // discoverer, and a save is written when something changed.
        if (entity is not EntityTradingHumanoid traderEntity) return;

        RegisterKnownTraderEntity(traderEntity, traderEntity.GetName(), null, true);
    }

    private void SaveData()
    {
        if (sapi == null) return;
        byte[] raw = JsonSerializer.SerializeToUtf8Bytes(data, jsonOptions);
        sapi.WorldManager.SaveGame.StoreData(SaveDataKey, raw);
    }

    private void Tick(float dt)
    {
        // The tick does nothing before the save has loaded or while bounties are disabled. Expired
        // bounties are then also left in place until a list or claim prunes them.
        if (sapi == null || !saveLoaded || !config.Enabled)
        {
            return;
        }

        try
        {
            double now = sapi.World.Calendar.TotalHours;
            // Expiry runs on every tick even when generation is switched off below, so old
            // bounties still disappear.
            data.Active.RemoveAll(bounty => bounty.ExpiresTotalHours <= now);

            // A zero or negative interval, or a config with no tiers, turns off automatic posting
            // while the expiry pass above keeps running.
            if (config.GenerationIntervalHours <= 0 || !config.HasBountyTiers())
            {
                return;
            }

            // A schedule of zero or less means none has been set yet. With an interval of 24 and a
            // current time of 100 hours, the first bounty is due at 124, and nothing is posted on
            // this tick.
            if (data.NextGenerationTotalHours <= 0)
            {
                data.NextGenerationTotalHours = now + config.GenerationIntervalHours;
                return;
            }

            if (now < data.NextGenerationTotalHours)
            {
                return;
            }

            GenerateScheduledBounty();
            // The next due time is counted from now rather than from the old schedule. A server
            // that was down for several intervals therefore posts one bounty, not a backlog.
            data.NextGenerationTotalHours = now + config.GenerationIntervalHours;
        }
        catch (Exception ex)
        {
            sapi.Logger.Error("[bounties] Error while ticking bounties: {0}", ex);
        }
    }

    /// <summary>
    /// Returns null when no tier or no resolvable item pool is available. The id counter is
    /// advanced only once a bounty is actually built.
    /// </summary>
    private SystemBounty? CreateBounty(KnownTrader trader, BountyTier? forcedTier = null)
    {
        if (sapi == null || !config.HasBountyTiers()) return null;

        // A tier forced by the generate command skips the weighted pick, but its pools are still
        // filtered below.
        BountyTier? tier = forcedTier ?? PickTier();
        if (tier == null)
        {
            return null;
        }

        // Entries whose block or item code cannot be resolved in the current world are dropped
        // before picking, so a bounty never names an unknown collectible.
        List<StackRange> needs = tier.Needs.Where(IsStackRangeResolvable).ToList();
        List<StackRange> rewards = tier.Rewards.Where(IsStackRangeResolvable).ToList();
        if (needs.Count == 0 || rewards.Count == 0)
        {
            sapi.Logger.Warning("[bounties] No valid required/reward item pools could be resolved.");
            return null;
        }

        StackRange request = PickWeighted(needs);
        // The reward is chosen after the request so that PickReward can avoid offering the same
        // collectible that is asked for.
        StackRange reward = PickReward(rewards, request);
        // Random.Next has an exclusive upper bound, hence the +1. With MinQuantity 2 and
        // MaxQuantity 5 the quantity is one of 2, 3, 4 or 5. Random.Next throws when MinQuantity
        // exceeds MaxQuantity + 1.
        int requestQty = random.Next(request.MinQuantity, request.MaxQuantity + 1);
        int rewardQty = random.Next(reward.MinQuantity, reward.MaxQuantity + 1);

        double now = sapi.World.Calendar.TotalHours;
        // The counter lives in the saved data object, and the incremented value becomes this
        // bounty's id.
        data.NextBountyId++;
        // The trader's name and position are copied into the bounty at creation, so later lists,
        // announcements and waypoints use these stored values.
        return new SystemBounty
        {
            Id = data.NextBountyId,
            Tier = tier.Code,
            TierColor = tier.Color,
            TraderEntityId = trader.EntityId,
            TraderName = trader.Name,
            TraderX = trader.X,
            TraderY = trader.Y,
            TraderZ = trader.Z,
            Request = request.ToStackSpec(requestQty),
            Reward = reward.ToStackSpec(rewardQty),
            CreatedTotalHours = now,
            ExpiresTotalHours = now + tier.MaxRewardHours
        };
    }

    private void GenerateScheduledBounty()
    {
        if (sapi == null) return;

        // Traders are refreshed first so that the pick sees current positions and any traders
        // loaded since the last save.
        RefreshKnownTradersFromLoadedEntities();
        KnownTrader? trader = PickKnownTrader();
        if (trader == null)
        {
            return;
        }

        SystemBounty? bounty = CreateBounty(trader);
        if (bounty == null)
        {
            return;
        }

        data.Active.Add(bounty);
        // The bounty is saved before anyone is told about it, then posted in chat and on Discord
        // if enabled, then pushed in the list for its trader.
        SaveData();
        NotifyBountyPosted(bounty);
        BroadcastList(bounty.TraderEntityId);
    }

    /// <summary>
    /// Shuffles by ordering on a random key and takes the first entry. The filter only keeps
    /// traders whose entity id is positive. Returns null when the list is empty.
    /// </summary>
    private KnownTrader? PickKnownTrader()
    {
        return data.KnownTraders
            .Where(IsTraderKnown)
            .OrderBy(_ => random.Next())
            .FirstOrDefault();
    }

    /// <summary>
    /// The result is true when at least one loaded trader entity was registered or refreshed. A
    /// save is written during this pass only when saveAfterUpdate is set and a record changed.
    /// </summary>
    private bool RefreshKnownTradersFromLoadedEntities(bool saveAfterUpdate = false)
    {
        if (sapi == null) return false;

        bool changed = false;
        foreach (Entity entity in sapi.World.LoadedEntities.Values)
        {
            if (entity is not EntityTradingHumanoid traderEntity) continue;
            if (RegisterKnownTraderEntity(traderEntity, traderEntity.GetName(), null, saveAfterUpdate) != null)
            {
                changed = true;
            }
        }

        return changed;
    }

    private BountyTier? PickTier()
    {
        // A tier is usable only when both its needs and its rewards hold at least one resolvable
        // entry, so CreateBounty's later filtering cannot come up empty for a tier picked here.
        List<BountyTier> usableTiers = config.BountyTiers
            .Where(tier =>
                tier.Needs.Any(IsStackRangeResolvable) &&
                tier.Rewards.Any(IsStackRangeResolvable))
            .ToList();

        return usableTiers.Count == 0 ? null : PickWeighted(usableTiers);
    }

    private StackRange PickReward(List<StackRange> rewards, StackRange request)
    {
        // Prefers rewards that are a different collectible from the request. When every reward
        // matches the request, the full pool is used instead.
        List<StackRange> others = rewards
            .Where(reward => !reward.SameCollectibleAs(request))
            .ToList();

        List<StackRange> pool = others.Count > 0 ? others : rewards;
        return PickWeighted(pool);
    }

    /// <summary>
    /// Each entry counts with weight at least 1. With weights 3, 0 and 2 the total is 6. A roll of
    /// 4 subtracts 3 to leave 1, then 1 to leave 0, then 2 to reach -2, so the third entry is
    /// picked. A roll of 3 stops at the second entry. Throws on an empty list.
    /// </summary>
    private T PickWeighted<T>(List<T> entries) where T : IWeightedEntry
    {
        if (entries.Count == 0)
        {
            throw new InvalidOperationException("Cannot pick from an empty weighted list.");
        }

        int total = entries.Sum(entry => Math.Max(1, entry.Weight));
        int roll = random.Next(total);
        foreach (T entry in entries)
        {
            roll -= Math.Max(1, entry.Weight);
            if (roll < 0)
            {
                return entry;
            }
        }

        return entries[^1];
    }

    private void OnListRequest(IServerPlayer player, BountiesListRequest request)
    {
        // Opening a trader's list also records that trader as discovered when the player stands
        // near it. The list is sent whether or not registration succeeds.
        RegisterKnownTrader(player, request);
        SendListPacket(player, request.TraderEntityId);
    }

    private void OnClaimRequest(IServerPlayer player, BountyClaimRequest request)
    {
        // ClaimBounty decides the outcome and reports it through out parameters. The reward fields
        // are copied into the response only on success, so the client can show what was received.
        string message = ClaimBounty(player, request.BountyId, request.TraderEntityId, out bool success, out SystemBounty? claimedBounty);
        BountyClaimResponse response = new()
        {
            Success = success,
            Message = message
        };

        if (success && claimedBounty != null)
        {
            response.RewardType = claimedBounty.Reward.Type;
            response.RewardCode = claimedBounty.Reward.Code;
            response.RewardQuantity = claimedBounty.Reward.Quantity;
            response.UseItemIcons = config.UseItemIconsInChat;
            response.ItemIconSize = config.ChatItemIconSize;
        }

        channel?.SendPacket(response, player);

        // A successful claim changes the board for everyone, so every online player gets this
        // trader's list again. A failure only refreshes the claimant's own view.
        if (success)
        {
            BroadcastList(request.TraderEntityId);
        }
        else
        {
            SendListPacket(player, request.TraderEntityId);
        }
    }

    private void OnWaypointRequest(IServerPlayer player, BountyWaypointRequest request)
    {
        if (channel == null) return;

        // Waypoints look up the bounty by id alone. Unlike a claim, the request's trader and the
        // player's distance are not checked.
        SystemBounty? bounty = data.Active.FirstOrDefault(entry => entry.Id == request.BountyId);
        if (bounty == null)
        {
            channel.SendPacket(new BountyWaypointResponse
            {
                Success = false,
                Message = Lang.Get("bounties:bounty-not-available")
            }, player);
            return;
        }

        if (!IsTraderKnown(bounty.TraderEntityId))
        {
            channel.SendPacket(new BountyWaypointResponse
            {
                Success = false,
                Message = Lang.Get("bounties:trader-not-discovered")
            }, player);
            return;
        }

        // The chat notification object is built only to carry the trader's stored name and
        // coordinates into AddTraderWaypoint.
        AddTraderWaypoint(player, CreateChatNotification(bounty, 0));
        channel.SendPacket(new BountyWaypointResponse
        {
            Success = true,
            Message = Lang.Get("bounties:trader-waypoint-added", bounty.TraderName)
        }, player);
    }

    private void SendListPacket(IServerPlayer player, long traderEntityId)
    {
        if (sapi == null || channel == null) return;

        double now = sapi.World.Calendar.TotalHours;
        // Expired bounties are pruned before every list, so clients never receive a bounty with no
        // time left.
        data.Active.RemoveAll(bounty => bounty.ExpiresTotalHours <= now);

        channel.SendPacket(new BountiesListResponse
        {
            TraderEntityId = traderEntityId,
            Bounties = IsTraderKnown(traderEntityId)
                ? data.Active
                    .Where(bounty => bounty.TraderEntityId == traderEntityId)
                    .OrderBy(bounty => bounty.ExpiresTotalHours)
                    .Select(bounty => ToDto(bounty, now))
                    .ToArray()
                : Array.Empty<BountyDto>()
        }, player);
    }

    private void BroadcastList(long traderEntityId = 0)
    {
        if (sapi == null) return;

        foreach (IServerPlayer player in sapi.World.AllOnlinePlayers)
        {
            // A positive id refreshes only that trader's list. Zero sends every known trader's
            // list to every player, which the clear command uses.
            if (traderEntityId > 0)
            {
                SendListPacket(player, traderEntityId);
                continue;
            }

            foreach (KnownTrader trader in data.KnownTraders)
            {
                SendListPacket(player, trader.EntityId);
            }
        }
    }

    private string ClaimBounty(IServerPlayer player, long bountyId, long traderEntityId, out bool success, out SystemBounty? claimedBounty)
    {
        success = false;
        claimedBounty = null;
        if (sapi == null)
        {
            return Lang.Get("bounties:system-not-ready");
        }

        // Both the id and the trader must match, so a bounty can only be claimed at the trader
        // that posted it.
        SystemBounty? bounty = data.Active.FirstOrDefault(entry => entry.Id == bountyId && entry.TraderEntityId == traderEntityId);
        if (bounty == null)
        {
            return Lang.Get("bounties:bounty-not-available");
        }

        // Distance is checked before expiry, so a far-away player is told they are too far even
        // when the bounty has run out.
        if (!IsPlayerNearTrader(player, traderEntityId))
        {
            return Lang.Get("bounties:too-far-from-trader");
        }

        // A bounty that expired between ticks is removed here, and the claim fails.
        if (bounty.ExpiresTotalHours <= sapi.World.Calendar.TotalHours)
        {
            data.Active.Remove(bounty);
            return Lang.Get("bounties:bounty-expired");
        }

        // Both stacks must still resolve. If the world no longer has the block or item, the claim
        // fails before any items are taken.
        ItemStack? sample = ResolveStack(bounty.Request);
        ItemStack? rewardTemplate = ResolveStack(bounty.Reward);
        if (sample == null || rewardTemplate == null)
        {
            return Lang.Get("bounties:bounty-invalid-item");
        }

        // The count covers every non-creative inventory. For example, 7 matching items against a
        // request for 10 fails without taking anything.
        if (CountMatchingItems(player, sample) < bounty.Request.Quantity)
        {
            return FormatMessage("bounties:not-enough-items", bounty, sapi.World.Calendar.TotalHours);
        }

        // Items are removed before the reward is handed out. The count above guarantees there are
        // enough to cover the full quantity.
        TakeMatchingItems(player, sample, bounty.Request.Quantity);

        // The template is cloned, so the stack handed to the player is a separate object.
        ItemStack reward = rewardTemplate.Clone();
        // When the inventory has no room, the reward is dropped at the player's position. It is
        // only lost if the player has no entity.
        if (!player.InventoryManager.TryGiveItemstack(reward))
        {
            EntityPlayer? entity = player.Entity;
            if (entity != null)
            {
                sapi.World.SpawnItemEntity(reward, entity.Pos.XYZ);
            }
        }

        // Removal, the audit log and the optional chat announcement all come after the item swap,
        // so a failed claim leaves the bounty listed.
        data.Active.Remove(bounty);
        sapi.World.Logger.Audit("{0} claimed bounty {1}: paid {2} for {3}.",
            player.PlayerName,
            bountyId,
            FormatStack(bounty.Request),
            FormatStack(bounty.Reward));

        if (config.AnnounceBountiesInChat)
        {
            AnnounceClaimedBounty(player, bounty);
        }

        success = true;
        claimedBounty = bounty;
        return FormatMessage("bounties:bounty-claimed", bounty, sapi.World.Calendar.TotalHours);
    }

    private BountyDto ToDto(SystemBounty bounty, double now)
    {
        return new BountyDto
        {
            Id = bounty.Id,
            Tier = bounty.Tier,
            TierColor = bounty.TierColor,
            RequestType = bounty.Request.Type,
            RequestCode = bounty.Request.Code,
            RequestQuantity = bounty.Request.Quantity,
            RewardType = bounty.Reward.Type,
            RewardCode = bounty.Reward.Code,
            RewardQuantity = bounty.Reward.Quantity,
            HoursLeft = Math.Max(0, bounty.ExpiresTotalHours - now),
            RequesterName = bounty.TraderName
        };
    }

    private KnownTrader? RegisterKnownTrader(IServerPlayer player, BountiesListRequest request)
    {
        // Registering from a list request requires a positive trader id and a player within
        // interaction distance, and the id must resolve to a live trading humanoid.
        if (sapi == null || request.TraderEntityId <= 0 || !IsPlayerNearTrader(player, request.TraderEntityId))
        {
            return null;
        }

        if (sapi.World.GetEntityById(request.TraderEntityId) is not EntityTradingHumanoid traderEntity)
        {
            return null;
        }

        return RegisterKnownTraderEntity(
            traderEntity,
            traderEntity.GetName(),
            player.PlayerUID);
    }

    /// <summary>
    /// Entry point for the Harmony prefixes. The distance is measured directly against the given
    /// entity instead of looking it up by id, and any change is saved immediately.
    /// </summary>
    internal KnownTrader? RegisterKnownTraderFromEntity(IServerPlayer player, EntityTradingHumanoid traderEntity)
    {
        if (sapi == null || player.Entity == null || traderEntity.EntityId <= 0L)
        {
            return null;
        }

        double dx = player.Entity.Pos.X - traderEntity.Pos.X;
        double dy = player.Entity.Pos.Y - traderEntity.Pos.Y;
        double dz = player.Entity.Pos.Z - traderEntity.Pos.Z;
        // The distance is compared in squared form to avoid a square root. With a maximum of 5 the
        // limit is 25, so an offset of 3, 0, 4 (25) is accepted and 3, 1, 4 (26) is rejected.
        if ((dx * dx) + (dy * dy) + (dz * dz) > (config.MaxTraderInteractionDistance * config.MaxTraderInteractionDistance))
        {
            return null;
        }

        return RegisterKnownTraderEntity(traderEntity, traderEntity.GetName(), player.PlayerUID, saveAfterUpdate: true);
    }

    /// <summary>
    /// Inserts or updates the known-trader record for this entity id and returns it, or returns
    /// null only when the system is not started or the id is not positive. Name, code, position and
    /// discoverer changes set the changed flag.
    /// </summary>
    private KnownTrader? RegisterKnownTraderEntity(
        EntityTradingHumanoid traderEntity,
        string traderName,
        string? discovererUid,
        bool saveAfterUpdate = false)
    {
        if (sapi == null || traderEntity.EntityId <= 0L)
        {
            return null;
        }

        // A blank supplied name falls back to the entity's own name, and any other name is
        // trimmed.
        string cleanName = string.IsNullOrWhiteSpace(traderName) ? traderEntity.GetName() : traderName.Trim();
        string traderCode = traderEntity.Code?.ToString() ?? "";
        double now = sapi.World.Calendar.TotalHours;

        int existingIndex = data.KnownTraders.FindIndex(entry => entry.EntityId == traderEntity.EntityId);
        // A brand-new record always counts as a change, so it gets saved when saveAfterUpdate is
        // set.
        bool changed = existingIndex < 0;
        KnownTrader trader;
        if (existingIndex < 0)
        {
            trader = new KnownTrader
            {
                EntityId = traderEntity.EntityId,
                Name = cleanName,
                Code = traderCode
            };
        }
        else
        {
            trader = data.KnownTraders[existingIndex];
        }

        if (trader.Name != cleanName)
        {
            trader.Name = cleanName;
            changed = true;
        }

        if (trader.Code != traderCode)
        {
            trader.Code = traderCode;
            changed = true;
        }

        // Movements of 0.01 blocks or less on every axis are ignored, so an idle trader's small
        // position changes do not trigger saves.
        if (Math.Abs(trader.X - traderEntity.Pos.X) > 0.01 ||
            Math.Abs(trader.Y - traderEntity.Pos.Y) > 0.01 ||
            Math.Abs(trader.Z - traderEntity.Pos.Z) > 0.01)
        {
            trader.X = traderEntity.Pos.X;
            trader.Y = traderEntity.Pos.Y;
            trader.Z = traderEntity.Pos.Z;
            changed = true;
        }

        if (existingIndex < 0)
        {
            data.KnownTraders.Add(trader);
        }

        // The discoverer list is counted before and after the add, so a player who has already
        // discovered this trader does not count as a change.
        if (!string.IsNullOrWhiteSpace(discovererUid))
        {
            int before = trader.DiscoveredByPlayerUids.Count;
            trader.AddDiscoverer(discovererUid);
            changed |= trader.DiscoveredByPlayerUids.Count != before;
        }

        // Updating the last-seen time alone never counts as a change, so it is written only when
        // some other field changes or the world saves.
        trader.LastSeenTotalHours = now;
        if (changed && saveAfterUpdate)
        {
            SaveData();
        }

        return trader;
    }

    private bool IsTraderKnown(long traderEntityId)
    {
        return data.KnownTraders.Any(trader => trader.EntityId == traderEntityId);
    }

    /// <summary>
    /// This overload only checks for a positive entity id, unlike the by-id overload above, which
    /// searches the known list.
    /// </summary>
    private bool IsTraderKnown(KnownTrader trader)
    {
        return trader.EntityId > 0;
    }

    private bool IsPlayerNearTrader(IServerPlayer player, long traderEntityId)
    {
        if (sapi == null || player.Entity == null)
        {
            return false;
        }

        Entity? traderEntity = sapi.World.GetEntityById(traderEntityId);
        if (traderEntity == null)
        {
            return false;
        }

        double dx = player.Entity.Pos.X - traderEntity.Pos.X;
        double dy = player.Entity.Pos.Y - traderEntity.Pos.Y;
        double dz = player.Entity.Pos.Z - traderEntity.Pos.Z;
        return (dx * dx) + (dy * dy) + (dz * dz) <= config.MaxTraderInteractionDistance * config.MaxTraderInteractionDistance;
    }

    private bool IsStackRangeResolvable(StackRange stack)
    {
        // Resolves at the entry's minimum quantity with warnings switched off, because this runs
        // for every pool entry on every pick and would otherwise flood the log.
        return ResolveStack(stack.ToStackSpec(stack.MinQuantity), logWarnings: false) != null;
    }

    private void NotifyBountyPosted(SystemBounty bounty)
    {
        if (config.AnnounceBountiesInChat)
        {
            SendChatNotification(CreateChatNotification(bounty, 0));
        }

        if (config.AnnounceBountiesInDiscord)
        {
            th3EssentialsBridge?.TrySendAnnouncement(FormatDiscordAnnouncement(bounty));
        }
    }

    private void AnnounceClaimedBounty(IServerPlayer player, SystemBounty bounty)
    {
        // Kind 1 selects the claimed-announcement template and carries the claiming player's name.
        // Kind 0 is used for postings and waypoints.
        SendChatNotification(CreateChatNotification(bounty, 1, player.PlayerName));
    }

    private void SendChatNotification(BountyChatNotification notification)
    {
        if (sapi == null || channel == null) return;

        foreach (IServerPlayer player in sapi.World.AllOnlinePlayers)
        {
            channel.SendPacket(notification, player);
        }
    }

    private void AddTraderWaypoint(IServerPlayer player, BountyChatNotification notification)
    {
        if (sapi == null || notification.TraderEntityId <= 0)
        {
            return;
        }

        try
        {
            // Any failure in finding the waypoint layer or adding the waypoint is logged as a
            // warning instead of failing the request or command.
            WorldMapManager? mapManager = sapi.ModLoader.GetModSystem<WorldMapManager>(true);
            WaypointMapLayer? waypointLayer = mapManager?.MapLayers.OfType<WaypointMapLayer>().FirstOrDefault();
            if (waypointLayer == null)
            {
                return;
            }

            // A blank trader name falls back to a fixed title.
            string title = string.IsNullOrWhiteSpace(notification.TraderName) ? "Trader" : notification.TraderName.Trim();
            Waypoint waypoint = new()
            {
                Position = new Vec3d(notification.TraderX, notification.TraderY, notification.TraderZ),
                OwningPlayerUid = player.PlayerUID,
                Title = title,
                Text = title,
                Icon = "trader",
                Color = ColorUtil.ToRgba(255, 255, 240, 64),
                Pinned = true,
                ShowInWorld = true
            };

            waypointLayer.AddWaypoint(waypoint, player);
        }
        catch (Exception ex)
        {
            sapi.Logger.Warning("[bounties] Could not add trader waypoint for {0}: {1}", player.PlayerName, ex.Message);
        }
    }

    private BountyChatNotification CreateChatNotification(
        SystemBounty bounty,
        int kind,
        string? playerName = null)
    {
        // When the server API is missing, the creation time is used as now, so HoursLeft reports
        // the bounty's full duration.
        double now = sapi?.World.Calendar.TotalHours ?? bounty.CreatedTotalHours;
        return new BountyChatNotification
        {
            Kind = kind,
            Template = kind == 1 ? config.ClaimedAnnouncementText : config.AnnouncementText,
            Tier = bounty.Tier,
            TierColor = bounty.TierColor,
            TraderEntityId = bounty.TraderEntityId,
            TraderName = bounty.TraderName,
            TraderX = bounty.TraderX,
            TraderY = bounty.TraderY,
            TraderZ = bounty.TraderZ,
            PlayerName = playerName ?? "",
            BountyId = bounty.Id,
            RequestType = bounty.Request.Type,
            RequestCode = bounty.Request.Code,
            RequestQuantity = bounty.Request.Quantity,
            RewardType = bounty.Reward.Type,
            RewardCode = bounty.Reward.Code,
            RewardQuantity = bounty.Reward.Quantity,
            HoursLeft = Math.Max(0, bounty.ExpiresTotalHours - now),
            UseItemIcons = config.UseItemIconsInChat,
            ItemIconSize = config.ChatItemIconSize
        };
    }

    private TextCommandResult OnBountiesCommand(TextCommandCallingArgs callArgs)
    {
        return HandleBountiesCommand(
            callArgs.Caller.Player as IServerPlayer,
            callArgs.RawArgs);
    }

    private TextCommandResult HandleBountiesCommand(IServerPlayer? player, CmdArgs args)
    {
        if (sapi == null)
        {
            return TextCommandResult.Error(Lang.Get("bounties:system-not-ready"));
        }

        // With no word given, the action defaults to list. Each action accepts either of two
        // spellings, compared in lower case.
        string action = args.PopWord("list").ToLowerInvariant();
        switch (action)
        {
            case "list":
            case "lista":
                return TextCommandResult.Success(FormatBountyList());

            case "claim":
            case "reclamar":
                // Claiming is not done by command. Players are pointed to the trader tab instead,
                // and the console gets a player-only error.
                if (player != null)
                {
                    return TextCommandResult.Success(Lang.Get("bounties:use-trader-tab"));
                }

                return TextCommandResult.Error(Lang.Get("bounties:player-only"));

            case "waypoint":
            case "marcador":
                if (player == null)
                {
                    return TextCommandResult.Error(Lang.Get("bounties:player-only"));
                }

                // A missing id defaults to "0" and parses, so it fails on the lookup below rather
                // than on the usage message.
                if (!long.TryParse(args.PopWord("0"), out long waypointBountyId))
                {
                    return TextCommandResult.Error(Lang.Get("bounties:waypoint-usage"));
                }

                SystemBounty? waypointBounty = data.Active.FirstOrDefault(bounty => bounty.Id == waypointBountyId);
                if (waypointBounty == null)
                {
                    return TextCommandResult.Error(Lang.Get("bounties:bounty-not-available"));
                }

                if (!IsTraderKnown(waypointBounty.TraderEntityId))
                {
                    return TextCommandResult.Error(Lang.Get("bounties:trader-not-discovered"));
                }

                AddTraderWaypoint(player, CreateChatNotification(waypointBounty, 0));
                return TextCommandResult.Success(Lang.Get("bounties:trader-waypoint-added", waypointBounty.TraderName));

            case "generate":
            case "generar":
                // Generate, reload and clear are allowed from the console or for players with the
                // controlserver privilege.
                if (!HasServerControl(player))
                {
                    return TextCommandResult.Error(Lang.Get("bounties:no-generate-permission"));
                }

                return GenerateManualBounty(args);

            case "recargar":
            case "reload":
                if (!HasServerControl(player))
                {
                    return TextCommandResult.Error(Lang.Get("bounties:no-reload-permission"));
                }

                config = LoadOrCreateConfig(sapi);
                return TextCommandResult.Success(Lang.Get("bounties:config-reloaded"));

            case "clear":
            case "limpiar":
                if (!HasServerControl(player))
                {
                    return TextCommandResult.Error(Lang.Get("bounties:no-clear-permission"));
                }

                int count = data.Active.Count;
                data.Active.Clear();
                // Pushes the next automatic posting one full interval past now, so a cleared board
                // is not refilled on the very next tick.
                data.NextGenerationTotalHours = sapi.World.Calendar.TotalHours + config.GenerationIntervalHours;
                SaveData();
                // With no trader id given, every player receives an empty list for every known
                // trader.
                BroadcastList();
                return TextCommandResult.Success(Lang.Get("bounties:bounties-cleared", count));

            default:
                return TextCommandResult.Error(Lang.Get("bounties:command-usage"));
        }
    }

    private TextCommandResult GenerateManualBounty(CmdArgs args)
    {
        if (sapi == null)
        {
            return TextCommandResult.Error(Lang.Get("bounties:system-not-ready"));
        }

        if (!config.HasBountyTiers())
        {
            return TextCommandResult.Error(Lang.Get("bounties:no-valid-bounty-tiers"));
        }

        BountyTier? forcedTier = null;
        // The optional tier argument is 1-based. With three tiers, "2" selects BountyTiers[1],
        // while "0", "4" or any non-number returns an error naming 3 as the highest index.
        string rawTier = args.PopWord("");
        if (!string.IsNullOrWhiteSpace(rawTier))
        {
            if (!int.TryParse(rawTier, out int tierIndex) || tierIndex < 1 || tierIndex > config.BountyTiers.Count)
            {
                return TextCommandResult.Error(Lang.Get(
                    "bounties:invalid-tier-index",
                    Math.Max(1, config.BountyTiers.Count)));
            }

            forcedTier = config.BountyTiers[tierIndex - 1];
        }

        // Unlike the scheduled path, this refresh saves any trader changes right away.
        RefreshKnownTradersFromLoadedEntities(saveAfterUpdate: true);
        KnownTrader? trader = PickKnownTrader();
        if (trader == null)
        {
            return TextCommandResult.Error(Lang.Get("bounties:no-known-traders"));
        }

        SystemBounty? bounty = CreateBounty(trader, forcedTier);
        if (bounty == null)
        {
            return TextCommandResult.Error(Lang.Get("bounties:generate-failed"));
        }

        data.Active.Add(bounty);
        SaveData();
        NotifyBountyPosted(bounty);
        BroadcastList(bounty.TraderEntityId);
        return TextCommandResult.Success(FormatMessage("bounties:bounty-generated", bounty, sapi.World.Calendar.TotalHours));
    }

    private string FormatBountyList()
    {
        if (sapi == null) return Lang.Get("bounties:system-not-ready");

        double now = sapi.World.Calendar.TotalHours;
        // Expired bounties are pruned here as well, so the command output matches what clients
        // see.
        data.Active.RemoveAll(bounty => bounty.ExpiresTotalHours <= now);

        if (data.Active.Count == 0)
        {
            return Lang.Get("bounties:no-active-bounties");
        }

        IEnumerable<string> lines = data.Active
            .OrderBy(bounty => bounty.ExpiresTotalHours)
            .Select(bounty => Lang.Get(
                "bounties:bounties-list-line",
                bounty.Id,
                FormatStack(bounty.Request),
                FormatStack(bounty.Reward),
                $"{Math.Max(0, bounty.ExpiresTotalHours - now):0.#}",
                bounty.TraderName,
                bounty.Tier));

        return Lang.Get("bounties:bounties-list-header") + "\n" + string.Join("\n", lines);
    }

    private static bool HasServerControl(IServerPlayer? player)
    {
        // A null player means the command came from the server console, which always has control.
        return player == null || player.HasPrivilege(Privilege.controlserver);
    }

    private int CountMatchingItems(IServerPlayer player, ItemStack sample)
    {
        int total = 0;
        foreach (InventoryBase inventory in player.InventoryManager.InventoriesOrdered)
        {
            // Creative inventories are skipped both when counting and when taking, so their items
            // cannot pay for a bounty.
            if (inventory.ClassName == "creative") continue;
            foreach (ItemSlot slot in inventory)
            {
                if (IsMatchingStack(slot.Itemstack, sample))
                {
                    total += slot.StackSize;
                }
            }
        }

        return total;
    }

    /// <summary>
    /// Walks the same inventories in the same order as CountMatchingItems, taking from each
    /// matching slot until the requested quantity is covered.
    /// </summary>
    private void TakeMatchingItems(IServerPlayer player, ItemStack sample, int quantity)
    {
        int remaining = quantity;
        foreach (InventoryBase inventory in player.InventoryManager.InventoriesOrdered)
        {
            if (inventory.ClassName == "creative") continue;
            foreach (ItemSlot slot in inventory)
            {
                // Returns as soon as the quantity is covered, leaving the remaining slots
                // untouched.
                if (remaining <= 0) return;
                if (!IsMatchingStack(slot.Itemstack, sample)) continue;

                // For a request of 10 with matching slots of 6 and 8, the first slot gives 6 and
                // the second gives 4, leaving it with 4.
                int taken = Math.Min(remaining, slot.StackSize);
                slot.TakeOut(taken);
                slot.MarkDirty();
                // Marks the slot dirty and notifies the player so the client sees the reduced
                // stack.
                player.InventoryManager.NotifySlot(player, slot);
                remaining -= taken;
            }
        }
    }

    private bool IsMatchingStack(ItemStack? stack, ItemStack sample)
    {
        // A match requires the same item-or-block class and the same collectible code. Stack
        // attributes are not compared.
        if (stack?.Collectible == null || sample.Collectible == null) return false;
        return stack.Class == sample.Class &&
               stack.Collectible.Code.Equals(sample.Collectible.Code);
    }

    private ItemStack? ResolveStack(StackSpec spec, bool logWarnings = true)
    {
        if (sapi == null) return null;

        AssetLocation code = new(spec.Code);
        // A type of "block" in any letter case resolves as a block, and every other type is looked
        // up as an item.
        if (spec.Type.Equals("block", StringComparison.OrdinalIgnoreCase))
        {
            Block? block = sapi.World.GetBlock(code);
            if (block == null || block.IsMissing)
            {
                if (logWarnings)
                {
                    sapi.Logger.Warning("[bounties] Missing block: {0}", spec.Code);
                }
                return null;
            }

            // The stack is built with the spec's quantity, so the claim reward carries the full
            // amount.
            return new ItemStack(block, spec.Quantity);
        }

        Item? item = sapi.World.GetItem(code);
        if (item == null || item.IsMissing)
        {
            if (logWarnings)
            {
                sapi.Logger.Warning("[bounties] Missing item: {0}", spec.Code);
            }
            return null;
        }

        return new ItemStack(item, spec.Quantity);
    }

    private string FormatStack(StackSpec spec)
    {
        // Falls back to the raw code when the collectible cannot be resolved, so messages still
        // show something. With quantity 4 the result reads "4x " followed by the name.
        string name = ResolveStack(spec, false)?.GetName() ?? spec.Code;
        return $"{spec.Quantity}x {name}";
    }

    private string FormatMessage(string langCode, SystemBounty bounty, double nowTotalHours)
    {
        double hoursLeft = Math.Max(0, bounty.ExpiresTotalHours - nowTotalHours);
        return Lang.Get(
            langCode,
            bounty.Id,
            FormatStack(bounty.Request),
            FormatStack(bounty.Reward),
            $"{hoursLeft:0.#}",
            bounty.TraderName);
    }

    private string FormatDiscordAnnouncement(SystemBounty bounty)
    {
        double hoursLeft = sapi == null ? 0 : Math.Max(0, bounty.ExpiresTotalHours - sapi.World.Calendar.TotalHours);
        // Placeholders are replaced literally and case-sensitively. {player} is always blanked
        // because this text is only used when a bounty is posted.
        return config.AnnouncementDiscordText
            .Replace("{id}", bounty.Id.ToString(), StringComparison.Ordinal)
            .Replace("{player}", "", StringComparison.Ordinal)
            .Replace("{request}", FormatStack(bounty.Request), StringComparison.Ordinal)
            .Replace("{reward}", FormatStack(bounty.Reward), StringComparison.Ordinal)
            .Replace("{hours}", $"{hoursLeft:0.#}", StringComparison.Ordinal)
            .Replace("{tier}", bounty.Tier, StringComparison.Ordinal)
            .Replace("{tierColor}", bounty.TierColor, StringComparison.Ordinal)
            .Replace("{trader}", bounty.TraderName, StringComparison.Ordinal);
    }
}
