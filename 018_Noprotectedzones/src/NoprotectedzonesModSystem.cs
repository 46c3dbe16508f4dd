/*
 * Wires the mod into both sides of the game. On each side it applies Harmony patches that null the
 * land-claim lookup and rescale trader buy and sell totals; on the client it also registers a
 * network channel whose status packets drive the mood badge. On the server it loads or creates the
 * JSON config, builds a TraderRelations object over it, and hooks block-access tests, entity
 * deaths and a periodic tick. Block access near a trader and trader kills feed anger into
 * TraderRelations. The tick lets relations advance, then for each online player sends a one-time
 * entry banner and pushes a mood packet, while the /npz command reads and resets the same
 * relations state.
 */
using HarmonyLib;
using System;
using System.Reflection;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace Noprotectedzones
{
    public class NoprotectedzonesModSystem : ModSystem
    {
        private const string ModId = "noprotectedzones";

        private Harmony _harmony;
        private ICoreServerAPI _sapi;
        private NoProtectedZonesConfig _config;
        private TraderRelations _relations;
        /// <summary>
        /// Only the single most recent (player, position, access flag) key is remembered, so
        /// de-duplication catches back-to-back repeats only; if events for another key come in
        /// between, each one is counted again.
        /// </summary>
        private string _lastInfractionKey = "";
        /// <summary>
        /// Milliseconds from Environment.TickCount64, compared against the 500 ms de-dupe window in
        /// OnTestBlockAccess.
        /// </summary>
        private long _lastInfractionMs;

        // One-time entry banner bookkeeping + client HUD channel
        private readonly System.Collections.Generic.Dictionary<string, bool> _wasInZone = new System.Collections.Generic.Dictionary<string, bool>();
        /// <summary>
        /// Set only in StartServerSide, so it stays null on a pure client and the tick's SendPacket
        /// call is skipped through the null-conditional.
        /// </summary>
        private IServerNetworkChannel _serverChannel;
        /// <summary>
        /// Set only in StartClientSide; it receives the packets the server channel sends under the
        /// same ModId and message type.
        /// </summary>
        private IClientNetworkChannel _clientChannel;
        private TraderMoodHud _hud;

        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            // Start runs on both sides, so the price postfixes have a logger for their debug
            // output whichever side applied them.
            TraderPricePatch.Logger = api.Logger;
            api.Logger.Notification("No Protected Zones loaded - all land claim protection disabled, traders defend their property.");
        }

        // ---------------------------------------------------------------
        // Client side - draw the on-screen mood badge from server packets
        // ---------------------------------------------------------------
        public override void StartClientSide(ICoreClientAPI capi)
        {
            base.StartClientSide(capi);
            // On a pure client _sapi is never assigned, so the warning and error calls in
            // ApplyPatches are skipped and patch failures on the client go unlogged.
            ApplyPatches();

            // The channel name and registered message type must match the server registration in
            // StartServerSide, or packets are not delivered.
            _clientChannel = capi.Network.RegisterChannel(ModId).RegisterMessageType<TraderStatusPacket>();
            _clientChannel.SetMessageHandler<TraderStatusPacket>(OnTraderStatusPacket);

            _hud = new TraderMoodHud(capi);
            // Register the dialog and keep it alive; visibility/content is driven entirely by server
            // packets (OnTraderStatusPacket -> _hud.UpdateStatus), which open/close the panel as you enter/leave trader range.
            capi.Gui.RegisterDialog(_hud);
        }

        public override void StartServerSide(ICoreServerAPI sapi)
        {
            base.StartServerSide(sapi);
            _sapi = sapi;

            // When loading yields null the defaults are used, and storing straight afterwards
            // writes the file back so every config field appears in it.
            _config = sapi.LoadModConfig<NoProtectedZonesConfig>("noprotectedzones.json")
                      ?? new NoProtectedZonesConfig();
            sapi.StoreModConfig(_config, "noprotectedzones.json");

            // Relations are built after the config because they take it as input; every handler
            // below checks for null on both.
            _relations = new TraderRelations(sapi, _config);

            // Register the status channel so the client HUD badge receives mood updates
            _serverChannel = sapi.Network.RegisterChannel(ModId).RegisterMessageType<TraderStatusPacket>();

            // Patching happens after _sapi is assigned so that a missing target or a failed price
            // patch is reported in the server log.
            ApplyPatches();

            sapi.Event.OnTestBlockAccess += OnTestBlockAccess;
            sapi.Event.OnEntityDeath += OnEntityDeath;
            // The interval is clamped to at least 250 ms: a configured 100 becomes 250, while the
            // default 1500 is used as is.
            sapi.Event.RegisterGameTickListener(OnHostilityTick, Math.Max(250, _config.HostileTickIntervalMs));

            RegisterCommands(sapi);

            sapi.Logger.Notification("No Protected Zones: trader reputation system online.");
        }

        private void ApplyPatches()
        {
            // Skip if patches under this id were already applied (e.g. client and server in the same process).
            if (Harmony.HasAnyPatches(ModId)) return;
            _harmony ??= new Harmony(ModId);

            // Null out land claims by patching GetBlockingLandClaimant.
            MethodBase target = NoProtectedZonesPatch.FindTargetMethod();
            if (target != null)
            {
                _harmony.Patch(
                    target,
                    prefix: new HarmonyMethod(typeof(NoProtectedZonesPatch), nameof(NoProtectedZonesPatch.Prefix))
                );
            }
            else
            {
                _sapi?.Logger.Warning("No Protected Zones: Could not find GetBlockingLandClaimant to patch. Trader proximity still works, but player claims are NOT nulled.");
            }

            // Trader prices scale with player anger.
            try
            {
                _harmony.Patch(
                    AccessTools.Method(typeof(InventoryTrader), "GetTotalCost"),
                    postfix: new HarmonyMethod(typeof(TraderPricePatch), nameof(TraderPricePatch.GetTotalCostPostfix))
                );
                _harmony.Patch(
                    AccessTools.Method(typeof(InventoryTrader), "GetTotalGain"),
                    postfix: new HarmonyMethod(typeof(TraderPricePatch), nameof(TraderPricePatch.GetTotalGainPostfix))
                );
            }
            catch (Exception e)
            {
                _sapi?.Logger.Error("No Protected Zones: Could not patch trader prices. {0}", e);
            }
        }

        private EnumWorldAccessResponse OnTestBlockAccess(
            IPlayer player,
            BlockSelection blockSel,
            EnumBlockAccessFlags accessType,
            ref string claimant,
            EnumWorldAccessResponse response)
        {
            // The handler never changes the access decision; every path returns the incoming
            // response and only records anger as a side effect.
            if (_relations == null || _config == null || player?.Entity == null || blockSel?.Position == null) return response;
            if (!_config.EnableTraderReputation) return response;
            // Only positions within TraderZoneRadius (15 blocks by default) of some trader count
            // as infractions.
            if (_relations.FindNearbyTrader(blockSel.Position.ToVec3d(), _config.TraderZoneRadius) == null) return response;

            // De-dupe: the event can fire more than once for the same (player, pos, flag) per interaction.
            string key = $"{player.PlayerUID}|{blockSel.Position}|{accessType}";
            long now = Environment.TickCount64;
            // Example: the same key at 1000 ms and again at 1300 ms is counted once; a third hit
            // at 1600 ms is 300 ms after the last stored time and is counted once more, since each
            // accepted hit resets the timestamp.
            if (key == _lastInfractionKey && now - _lastInfractionMs < 500) return response;
            _lastInfractionKey = key;
            _lastInfractionMs = now;

            // THEFT: opening storage/tool racks near a trader.
            if (accessType == EnumBlockAccessFlags.Use)
            {
                // Only ground storage and tool racks count as theft; a Use on any other block
                // entity, or on a block with none, adds no anger.
                BlockEntity be = _sapi?.World.BlockAccessor.GetBlockEntity(blockSel.Position);
                bool isStorage = be is BlockEntityGroundStorage || be is BlockEntityToolrack;
                if (isStorage)
                {
                    _relations.AddInfraction(player, _config.TheftAnger, "theft");
                    if (_sapi != null)
                        _sapi.Logger.Debug("[npz] THEFT: {0} used {1} at {2} near trader -> +{3:F1} anger",
                            player.PlayerName, be.GetType().Name, blockSel.Position, _config.TheftAnger);
                }
            }
            // BUILD / BREAK near a trader = anger (hardcore). Set BreakBlockAnger = 0 to disable.
            else if (accessType == EnumBlockAccessFlags.BuildOrBreak)
            {
                // BreakBlockAnger (1.0 by default) is passed through as is, so a value of 0 adds
                // nothing.
                _relations.AddInfraction(player, _config.BreakBlockAnger, "buildbreak");
                if (_sapi != null)
                    _sapi.Logger.Debug("[npz] BUILD/BREAK: {0} {1} at {2} near trader -> +{3:F1} anger",
                        player.PlayerName, accessType, blockSel.Position, _config.BreakBlockAnger);
            }

            // Access flags other than Use and BuildOrBreak fall through to here without any anger
            // being added.
            return response;
        }

        private void OnEntityDeath(Entity entity, DamageSource damageSource)
        {
            // Only deaths of trading humanoids matter; all other entity deaths are ignored before
            // any config check.
            if (entity is not EntityTradingHumanoid) return;
            if (_relations == null || _config == null || !_config.EnableTraderReputation) return;

            // The kill counts only when the cause entity is a player with a UID that resolves to a
            // known player; deaths from other causes leave relations untouched.
            if (damageSource?.GetCauseEntity() is EntityPlayer ep && ep.PlayerUID != null)
            {
                IPlayer player = _sapi?.World.PlayerByUid(ep.PlayerUID);
                if (player != null)
                {
                    _relations.OnTraderKilled(player);
                    if (_sapi != null) _sapi.Logger.Notification("No Protected Zones: {0} killed a trader - the network holds a blood feud.", player.PlayerName);
                }
            }
        }

        // ---------------------------------------------------------------
        // Proximity tick.
        // ---------------------------------------------------------------
        private void OnHostilityTick(float dt)
        {
            // While reputation is disabled nothing below runs, so no banners or badge packets are
            // sent and the client badge keeps whatever state it last received.
            if (_config == null || !_config.EnableTraderReputation) return;
            _relations?.OnHostilityTick(dt);

            // One-time chat banner when a player enters trader territory + per-player mood badge push.
            if (_relations == null || _config == null || _sapi == null) return;

            // Banner and badge are computed per online player; mood and zone membership are
            // re-evaluated on every tick.
            foreach (IPlayer player in _sapi.World.AllOnlinePlayers)
            {
                if (player?.Entity == null) continue;

                TraderMood mood = _relations.GetMood(player);
                // Zone membership uses the same radius as infraction detection, so the badge
                // appears exactly where infractions begin to count.
                bool inZone = _relations.FindNearbyTrader(player.Entity.Pos.XYZ, _config.TraderZoneRadius) != null;

                // one-time banner on ENTERING trader territory
                string uid = player.PlayerUID ?? "";
                // A UID that has never been seen reads as not in a zone, so a player who is
                // already near a trader on their first tick gets the banner.
                _wasInZone.TryGetValue(uid, out bool wasIn);
                if (inZone && !wasIn && _config.ShowEntryMessage) SendEntryBanner(player, mood);
                // The state is stored even when the banner is disabled, so re-enabling it later
                // does not produce a burst of stale banners.
                _wasInZone[uid] = inZone;

                // server -> client: keep the on-screen badge in sync
                if (player is IServerPlayer serverPlayer && _config.ShowHudBadge)
                {
                    // The packet goes out on every tick, including when the player is out of zone,
                    // so the client can close the badge; the mood enum is sent as an int and cast
                    // back on the client.
                    _serverChannel?.SendPacket(new TraderStatusPacket { Mood = (int)mood, InZone = inZone }, serverPlayer);
                }
            }
        }

        // Friendly/annoyed/hostile message shown on entering trader territory
        private void SendEntryBanner(IPlayer player, TraderMood mood)
        {
            // Only server-side players can be messaged, so any other IPlayer gets no banner.
            if (!(player is IServerPlayer serverPlayer)) return;

            string message;
            // Any mood without its own case, neutral included, gets the fair-prices message.
            switch (mood)
            {
                case TraderMood.Hostile:
                    message = "You've entered trader territory. You're HUNTED — traders will attack you on sight!";
                    break;
                case TraderMood.Gouging:
                    message = "You've entered trader territory. You're marked a thief — prices are doubled.";
                    break;
                case TraderMood.Annoyed:
                    message = "You've entered trader territory. A trader scowls — prices are raised for you.";
                    break;
                default:
                    message = "You've entered trader territory. Traders will deal fairly — standard prices.";
                    break;
            }

            serverPlayer.SendMessage(GlobalConstants.GeneralChatGroup, message, EnumChatType.Notification, null);
        }

        // Client: apply the server's status packet to the on-screen badge
        private void OnTraderStatusPacket(TraderStatusPacket packet)
        {
            _hud?.UpdateStatus((TraderMood)packet.Mood, packet.InZone);
        }

        // /npz with "status" and "clear" subcommands
        private void RegisterCommands(ICoreServerAPI sapi)
        {
            // Bare /npz runs the help handler; status and clear are subcommands, and all of them
            // require the chat privilege.
            sapi.ChatCommands.Create("npz")
                .WithDescription("No Protected Zones: trader reputation.")
                .RequiresPrivilege(Privilege.chat)
                .HandleWith(OnNpzHelp)
                .BeginSubCommand("status")
                    .WithDescription("Shows your standing with the trader network.")
                    .HandleWith(OnNpzStatus)
                .EndSubCommand()
                .BeginSubCommand("clear")
                    .WithDescription("Resets your standing with the trader network.")
                    .HandleWith(OnNpzClear)
                .EndSubCommand();
        }

        private TextCommandResult OnNpzStatus(TextCommandCallingArgs args)
        {
            // A caller that is not a player, such as the server console, has no Player and gets
            // this error.
            if (_relations == null || args.Caller?.Player == null) return TextCommandResult.Error("Trader reputation is not ready yet.");
            IPlayer player = args.Caller.Player;
            TraderMood mood = _relations.GetMood(player);
            double anger = _relations.GetCurrentAnger(player);
            // Blood-feud days are reported alongside anger because hostility from a kill is
            // tracked separately from the anger score.
            double daysLeft = _relations.HostileDaysRemaining(player);

            string text = $"Standing with traders: {mood}. Anger: {anger:F1}. Blood-feud days left: {daysLeft:F1}.";
            return TextCommandResult.Success(text, null);
        }

        private TextCommandResult OnNpzClear(TextCommandCallingArgs args)
        {
            if (_relations == null || args.Caller?.Player == null) return TextCommandResult.Error("Trader reputation is not ready yet.");
            // Clear resets only the calling player's standing.
            _relations.Clear(args.Caller.Player);
            return TextCommandResult.Success("Your standing with the traders has been reset.", null);
        }

        private TextCommandResult OnNpzHelp(TextCommandCallingArgs args)
        {
            // Only the help handler checks EnableTraderReputation; status and clear run regardless
            // of that flag.
            if (_config == null || !_config.EnableTraderReputation) return TextCommandResult.Error("Trader reputation is disabled on this server.");
            if (!_config.ShowNpzHelp) return TextCommandResult.Error($"Unknown command. Try /npz status or /npz clear.");

            string text =
                "No Protected Zones — trader reputation.\n" +
                "  /npz status — shows your standing with the trader network.\n" +
                "  /npz clear — resets your standing with the traders.";

            return TextCommandResult.Success(text, null);
        }
    }
}
