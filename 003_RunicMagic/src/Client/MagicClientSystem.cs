/*
 * Runs only on the client and links the player to the server's magic features through chat, a
 * research journal dialog and a small HUD listing active effects. The runiccast command sends the
 * typed text and the id of the looked-at entity, and cast results come back through a static
 * network event as chat messages. A 250 ms tick rebuilds the HUD by merging two sources: watched
 * attributes on the player entity, and server snapshot durations turned into deadlines on this
 * client's clock. Snapshot requests go out in short bursts when a new player entity appears or a
 * cast succeeds, then every 5 seconds while any effect is visible. Dispose undoes the event
 * subscriptions and the tick listener and resets all tracking state.
 */
using System;
using System.Collections.Generic;
using RunicMagic.Casting.Model;
using RunicMagic.Casting.Presentation;
using RunicMagic.Client.Gui;
using RunicMagic.Network;
using RunicMagic.Network.Messages;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using VSLang = Vintagestory.API.Config.Lang;

namespace RunicMagic.Client
{
    /// <summary>
    /// Client-side registrar for cast commands, the research journal and the active-effects HUD.
    /// </summary>
    public sealed class MagicClientSystem : ModSystem
    {
        /// <summary>
        /// Null before StartClientSide and after Dispose; the handlers return early while it is
        /// null.
        /// </summary>
        private ICoreClientAPI? clientApi;
        /// <summary>
        /// The journal dialog that is open now; its OnClosed handler clears this only if it still
        /// points at that same dialog.
        /// </summary>
        private GuiDialogResearchJournal? researchJournalDialog;
        /// <summary>
        /// Created on the first tick that has at least one effect to show, then reused; it is
        /// closed but kept when the list goes empty.
        /// </summary>
        private GuiDialogRunicEffectsHud? activeEffectsHud;
        /// <summary>
        /// -1 means no listener is registered, so Dispose only unregisters when this is zero or
        /// more.
        /// </summary>
        private long activeEffectsHudTickListenerId = -1;
        /// <summary>
        /// Set when building the HUD throws, which stops all HUD work, including snapshot requests,
        /// until Dispose clears it.
        /// </summary>
        private bool activeEffectsHudDisabled;
        /// <summary>
        /// ElapsedMilliseconds when a pause was first seen, or -1 while the game is running.
        /// </summary>
        private long activeEffectPauseStartedAtMilliseconds = -1;
        /// <summary>
        /// Number of snapshot requests in the burst sent when a new player entity is seen.
        /// </summary>
        private const int ActiveEffectInitialSyncAttempts = 8;
        /// <summary>
        /// With 8 attempts the first goes out at once and the rest follow every 500 ms, so the last
        /// is due about 3,500 ms later, rounded up to the 250 ms tick.
        /// </summary>
        private const int ActiveEffectInitialSyncIntervalMilliseconds = 500;
        /// <summary>
        /// Gap between repeat snapshot requests while any effect is still visible.
        /// </summary>
        private const int ActiveEffectPeriodicSyncIntervalMilliseconds = 5000;
        /// <summary>
        /// Cap on a remaining duration from the server: 24 × 3,600 × 1,000 = 86,400,000 ms, one
        /// day.
        /// </summary>
        private const long ActiveEffectMaximumRemainingMilliseconds = 86400000L;
        /// <summary>
        /// The tracked entity and its id; a change in either one resets the snapshot and starts a
        /// new request burst.
        /// </summary>
        private EntityPlayer? activeEffectTrackedPlayerEntity;
        private long activeEffectTrackedEntityId;
        /// <summary>
        /// Requests left in the current burst, and the earliest time the next one may be sent.
        /// </summary>
        private int activeEffectSyncAttemptsRemaining;
        private long activeEffectNextSyncAtMilliseconds;
        /// <summary>
        /// Zero means a periodic request is due on the next tick that sees an effect.
        /// </summary>
        private long activeEffectNextPeriodicSyncAtMilliseconds;
        /// <summary>
        /// Snapshot deadlines as local ElapsedMilliseconds values; 0 means the effect is not
        /// active.
        /// </summary>
        private long snapshotLightExpiresAtMilliseconds;
        private long snapshotHasteExpiresAtMilliseconds;
        private long snapshotLevitateExpiresAtMilliseconds;
        private long snapshotColdSlowExpiresAtMilliseconds;
        private long snapshotStunExpiresAtMilliseconds;
        private long snapshotRootExpiresAtMilliseconds;
        private long snapshotWaterBreathingExpiresAtMilliseconds;
        private long snapshotPoisonExpiresAtMilliseconds;
        private long snapshotShieldExpiresAtMilliseconds;
        /// <summary>
        /// Shield hits from the last snapshot, held in 0 to 128 and zeroed when the shield deadline
        /// has passed.
        /// </summary>
        private int snapshotShieldHits;

        /// <inheritdoc />
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        /// <inheritdoc />
        public override double ExecuteOrder() => 0.7;

        /// <inheritdoc />
        public override void StartClientSide(ICoreClientAPI api)
        {
            // The events are static, so they keep this instance alive until Dispose removes the
            // handlers.
            base.StartClientSide(api);
            clientApi = api;
            MagicNetworkSystem.CastResultReceived += OnCastResult;
            MagicNetworkSystem.ResearchJournalSnapshotReceived += OnResearchJournalSnapshot;
            MagicNetworkSystem.ActiveEffectSnapshotReceived += OnActiveEffectSnapshot;

            // The id is kept so Dispose can remove exactly this listener.
            activeEffectsHudTickListenerId = api.Event.RegisterGameTickListener(_ => RefreshActiveEffectsHud(), 250);

            api.ChatCommands.Create("runiccast")
                .WithDescription(VSLang.Get("runicmagic:cast-command-description"))
                .WithArgs(api.ChatCommands.Parsers.All("spell"))
                .HandleWith(args =>
                {
                    // A missing or non-string argument is sent as empty text, and the server
                    // decides what it means.
                    string tokenText = args[0] as string ?? string.Empty;
                    // 0 stands for "no target" when the crosshair is not on an entity.
                    long targetEntityId = api.World.Player.CurrentEntitySelection?.Entity?.EntityId ?? 0;
                    // Each request gets a new GUID formatted as 32 hex digits with no hyphens.
                    CastRequestPacket packet = new CastRequestPacket
                    {
                        RequestId = Guid.NewGuid().ToString("N"),
                        TokenText = tokenText,
                        TargetEntityId = targetEntityId
                    };
                    // Success here only means the packet was handed to the network layer; the real
                    // outcome arrives later in OnCastResult.
                    if (!MagicNetworkSystem.TrySendCastRequest(packet))
                    {
                        return TextCommandResult.Error(VSLang.Get("runicmagic:cast-status-caster-unavailable"));
                    }

                    return TextCommandResult.Success(VSLang.Get("runicmagic:cast-request-submitted"));
                });
        }

        /// <inheritdoc />
        public override void Dispose()
        {
            // Each handler added in StartClientSide is removed here.
            MagicNetworkSystem.CastResultReceived -= OnCastResult;
            MagicNetworkSystem.ResearchJournalSnapshotReceived -= OnResearchJournalSnapshot;
            MagicNetworkSystem.ActiveEffectSnapshotReceived -= OnActiveEffectSnapshot;

            researchJournalDialog?.TryClose();
            researchJournalDialog = null;
            activeEffectsHud?.TryClose();
            activeEffectsHud = null;
            // Cleared so that a later StartClientSide on this instance may try to build the HUD
            // again.
            activeEffectsHudDisabled = false;

            // Unregistering is skipped if start never ran or the listener is already gone.
            if (clientApi != null && activeEffectsHudTickListenerId >= 0)
            {
                clientApi.Event.UnregisterGameTickListener(activeEffectsHudTickListenerId);
            }

            activeEffectsHudTickListenerId = -1;
            // The tracking fields go back to the same values they have before the first tick.
            ResetActiveEffectSnapshot();
            activeEffectTrackedPlayerEntity = null;
            activeEffectTrackedEntityId = 0L;
            activeEffectSyncAttemptsRemaining = 0;
            activeEffectNextSyncAtMilliseconds = 0L;
            activeEffectNextPeriodicSyncAtMilliseconds = 0L;
            activeEffectPauseStartedAtMilliseconds = -1L;
            clientApi = null;
            base.Dispose();
        }

        /// <summary>
        /// Shows a chat message for a cast result and, after a success, requests fresh effect
        /// snapshots.
        /// </summary>
        private void OnCastResult(CastResultPacket packet)
        {
            // A status value outside the enum is dropped without a message, so the cast below
            // never yields an undefined value.
            if (clientApi == null || !Enum.IsDefined(typeof(CastAttemptStatus), packet.Status))
            {
                return;
            }

            CastAttemptStatus status = (CastAttemptStatus)packet.Status;
            // The presentation helper picks the message key and its format arguments from the
            // status and the two timing values.
            string languageKey = CastAttemptStatusPresentation.GetLanguageKey(
                status,
                packet.CooldownMilliseconds,
                packet.RetryAfterMilliseconds);
            object[] arguments = CastAttemptStatusPresentation.GetLanguageArguments(
                status,
                packet.CooldownMilliseconds,
                packet.RetryAfterMilliseconds);
            // The key is placed in the runicmagic language domain before lookup.
            clientApi.ShowChatMessage(VSLang.Get(
                $"runicmagic:{languageKey}",
                arguments));
            // Three requests starting 100 ms later let the HUD show effects the new cast applied.
            // The scheduler keeps a larger burst if one is already pending.
            if (status == CastAttemptStatus.Success)
            {
                ScheduleActiveEffectSync(3, 100);
            }
        }

        /// <summary>
        /// Stores a server snapshot as local deadlines and holds off the next periodic request.
        /// </summary>
        private void OnActiveEffectSnapshot(ActiveEffectSnapshotPacket packet)
        {
            // Snapshots that arrive before the player has an entity are ignored.
            if (clientApi?.World.Player?.Entity is not EntityPlayer)
            {
                return;
            }

            // Turning remaining time into local deadlines avoids comparing server and client
            // clocks. With now 10,000 and 30,000 ms remaining the deadline is 40,000; zero or
            // negative remaining time gives 0, meaning inactive.
            long now = clientApi.World.ElapsedMilliseconds;
            snapshotLightExpiresAtMilliseconds = LocalExpiry(now, packet.LightRemainingMilliseconds);
            snapshotHasteExpiresAtMilliseconds = LocalExpiry(now, packet.HasteRemainingMilliseconds);
            snapshotLevitateExpiresAtMilliseconds = LocalExpiry(now, packet.LevitateRemainingMilliseconds);
            snapshotColdSlowExpiresAtMilliseconds = LocalExpiry(now, packet.ColdSlowRemainingMilliseconds);
            snapshotStunExpiresAtMilliseconds = LocalExpiry(now, packet.StunRemainingMilliseconds);
            snapshotRootExpiresAtMilliseconds = LocalExpiry(now, packet.RootRemainingMilliseconds);
            snapshotWaterBreathingExpiresAtMilliseconds = LocalExpiry(now, packet.WaterBreathingRemainingMilliseconds);
            snapshotPoisonExpiresAtMilliseconds = LocalExpiry(now, packet.PoisonRemainingMilliseconds);
            snapshotShieldExpiresAtMilliseconds = LocalExpiry(now, packet.ShieldRemainingMilliseconds);
            // Hits are kept only while the shield deadline is still ahead, so an expired shield
            // shows no hit count.
            snapshotShieldHits = snapshotShieldExpiresAtMilliseconds <= now
                ? 0
                : Math.Clamp(packet.ShieldHits, 0, 128);
            // Any snapshot, even one requested by a burst, moves the next periodic request 5
            // seconds away.
            activeEffectNextPeriodicSyncAtMilliseconds = checked(now + ActiveEffectPeriodicSyncIntervalMilliseconds);
        }

        /// <summary>
        /// Opens or refreshes the research journal from a server reply, or reports a failure in
        /// chat.
        /// </summary>
        private void OnResearchJournalSnapshot(ResearchJournalSnapshotPacket packet)
        {
            // Replies with an unknown status or response kind are ignored.
            if (clientApi == null
                || !Enum.IsDefined(typeof(Research.Model.ResearchJournalNetworkStatus), packet.Status)
                || !Enum.IsDefined(typeof(Research.Model.ResearchJournalResponseKind), packet.ResponseKind))
            {
                return;
            }

            Research.Model.ResearchJournalNetworkStatus status = (Research.Model.ResearchJournalNetworkStatus)packet.Status;
            if (status == Research.Model.ResearchJournalNetworkStatus.Success)
            {
                Research.Model.ResearchJournalResponseKind responseKind = (Research.Model.ResearchJournalResponseKind)packet.ResponseKind;
                // A full snapshot replaces any open dialog with a new one built from its data.
                if (responseKind == Research.Model.ResearchJournalResponseKind.Snapshot)
                {
                    researchJournalDialog?.TryClose();
                    // Null lists become empty ones. SaveResearchEntry is given as the callback
                    // that sends edits.
                    GuiDialogResearchJournal dialog = new GuiDialogResearchJournal(
                        clientApi,
                        packet.Entries ?? new List<ResearchJournalEntryPacket>(),
                        packet.Observations ?? new List<ResearchJournalObservationPacket>(),
                        SaveResearchEntry);
                    researchJournalDialog = dialog;
                    dialog.OnClosed += () =>
                    {
                        if (ReferenceEquals(researchJournalDialog, dialog))
                        {
                            researchJournalDialog = null;
                        }
                    };
                    dialog.TryOpen();
                    return;
                }

                // Saved, Deleted and other success kinds refresh the open dialog, if there is one,
                // and report in chat.
                researchJournalDialog?.UpdateSnapshot(
                    packet.Entries ?? new List<ResearchJournalEntryPacket>(),
                    packet.Observations ?? new List<ResearchJournalObservationPacket>());
                // Any success kind other than Saved or Deleted is reported as unchanged.
                string languageKey = responseKind switch
                {
                    Research.Model.ResearchJournalResponseKind.Saved => "research-journal-status-saved",
                    Research.Model.ResearchJournalResponseKind.Deleted => "research-journal-status-deleted",
                    _ => "research-journal-status-unchanged"
                };
                clientApi.ShowChatMessage(VSLang.Get($"runicmagic:{languageKey}"));
                return;
            }

            // Statuses without their own message fall through to the generic invalid message.
            string failureLanguageKey = status switch
            {
                Research.Model.ResearchJournalNetworkStatus.JournalRequired => "research-journal-status-required",
                Research.Model.ResearchJournalNetworkStatus.RateLimited => "research-journal-status-rate-limited",
                Research.Model.ResearchJournalNetworkStatus.TokenNotEncountered => "research-journal-status-not-encountered",
                Research.Model.ResearchJournalNetworkStatus.InterpretationTooLong => "research-journal-status-too-long",
                Research.Model.ResearchJournalNetworkStatus.ServiceUnavailable => "research-journal-status-unavailable",
                _ => "research-journal-status-invalid"
            };
            clientApi.ShowChatMessage(VSLang.Get($"runicmagic:{failureLanguageKey}"));
            // Without a journal the open dialog is closed, because further edits cannot succeed.
            if (status == Research.Model.ResearchJournalNetworkStatus.JournalRequired)
            {
                researchJournalDialog?.TryClose();
                researchJournalDialog = null;
            }
        }

        /// <summary>
        /// Runs every 250 ms: follows the player entity, handles pauses, sends due snapshot
        /// requests, then builds the effect list and shows or hides the HUD.
        /// </summary>
        private void RefreshActiveEffectsHud()
        {
            if (clientApi == null || activeEffectsHudDisabled)
            {
                return;
            }

            EntityPlayer? player = clientApi.World.Player?.Entity;
            if (player == null)
            {
                // The reset runs once, on the first tick after the entity goes away, and not on
                // every tick without one.
                if (activeEffectTrackedPlayerEntity != null)
                {
                    activeEffectTrackedPlayerEntity = null;
                    activeEffectTrackedEntityId = 0L;
                    activeEffectSyncAttemptsRemaining = 0;
                    activeEffectNextSyncAtMilliseconds = 0L;
                    activeEffectNextPeriodicSyncAtMilliseconds = 0L;
                    activeEffectPauseStartedAtMilliseconds = -1L;
                    ResetActiveEffectSnapshot();
                    if (activeEffectsHud?.IsOpened() == true)
                    {
                        activeEffectsHud.TryClose();
                    }
                }
                return;
            }

            long now = clientApi.World.ElapsedMilliseconds;
            // A different entity object, or the same object with a new id, drops the old snapshot
            // and starts an 8-request burst.
            if (!ReferenceEquals(activeEffectTrackedPlayerEntity, player) || activeEffectTrackedEntityId != player.EntityId)
            {
                activeEffectTrackedPlayerEntity = player;
                activeEffectTrackedEntityId = player.EntityId;
                activeEffectSyncAttemptsRemaining = 0;
                activeEffectNextSyncAtMilliseconds = 0L;
                activeEffectNextPeriodicSyncAtMilliseconds = 0L;
                activeEffectPauseStartedAtMilliseconds = -1L;
                ResetActiveEffectSnapshot();
                ScheduleActiveEffectSync(ActiveEffectInitialSyncAttempts);
            }

            // While paused, only the first paused tick records the start time; nothing is sent and
            // the HUD is left as it was.
            if (clientApi.IsGamePaused)
            {
                if (activeEffectPauseStartedAtMilliseconds < 0L)
                {
                    activeEffectPauseStartedAtMilliseconds = now;
                }

                return;
            }

            // On resume, snapshot deadlines move forward by the elapsed time seen across the
            // pause. A deadline of 40,000 with a pause from 20,000 to 25,000 becomes 45,000. Max
            // keeps a backwards clock from shortening them.
            if (activeEffectPauseStartedAtMilliseconds >= 0L)
            {
                long pauseDuration = Math.Max(0L, now - activeEffectPauseStartedAtMilliseconds);
                RebaseActiveEffectSnapshot(pauseDuration);
                activeEffectPauseStartedAtMilliseconds = -1L;
            }

            // Requests are sent before the list is built, but any reply comes in through
            // OnActiveEffectSnapshot on a later tick.
            PumpActiveEffectSync(player, now);

            List<string> effects = new List<string>();

            // Light counts as active when a live runic light near the player targets them, or when
            // the snapshot deadline is still ahead.
            if (HasActiveLightCarrier(player) || snapshotLightExpiresAtMilliseconds > now)
            {
                effects.Add(VSLang.Get("runicmagic:active-effect-light-active"));
            }

            // Each timed effect is shown when either its watched attribute or its snapshot
            // deadline says it is active.
            AddTimedEffect(
                effects,
                player,
                "runicmagic:hasteExpiresAtMs",
                snapshotHasteExpiresAtMilliseconds,
                now,
                "active-effect-haste");
            AddTimedEffect(
                effects,
                player,
                "runicmagic:levitateExpiresAtMs",
                snapshotLevitateExpiresAtMilliseconds,
                now,
                "active-effect-levitate");
            AddTimedEffect(
                effects,
                player,
                "runicmagic:coldSlowExpiresAtMs",
                snapshotColdSlowExpiresAtMilliseconds,
                now,
                "active-effect-cold");
            AddTimedEffect(
                effects,
                player,
                "runicmagic:stunExpiresAtMs",
                snapshotStunExpiresAtMilliseconds,
                now,
                "active-effect-stun");
            AddTimedEffect(
                effects,
                player,
                "runicmagic:rootExpiresAtMs",
                snapshotRootExpiresAtMilliseconds,
                now,
                "active-effect-root");
            AddTimedEffect(
                effects,
                player,
                "runicmagic:waterBreathingExpiresAtMs",
                snapshotWaterBreathingExpiresAtMilliseconds,
                now,
                "active-effect-water-breathing");
            AddTimedEffect(
                effects,
                player,
                "runicmagic:poisonExpiresAtMs",
                snapshotPoisonExpiresAtMilliseconds,
                now,
                "active-effect-poison");

            // The watched shield counts only when its flag is set and its expiry attribute is
            // positive.
            bool watchedShieldActive = player.WatchedAttributes.GetBool(
                                           "runicmagic:shieldActive",
                                           false) &&
                                       player.WatchedAttributes.GetDouble(
                                           "runicmagic:shieldExpiresAtMs",
                                           0.0) > 0.0;
            bool snapshotShieldActive = snapshotShieldExpiresAtMilliseconds > now;
            if (watchedShieldActive || snapshotShieldActive)
            {
                int watchedHits = player.WatchedAttributes.GetInt("runicmagic:shieldHits", 0);
                // Watched hits win only when the watched shield is active with a positive count.
                // For example, watched hits 0 with snapshot hits 3 shows 3.
                int displayedHits = watchedShieldActive && watchedHits > 0
                    ? watchedHits
                    : snapshotShieldHits;
                effects.Add(VSLang.Get("runicmagic:active-effect-shield-active", Math.Max(0, displayedHits)));
            }

            // An empty list hides the HUD but keeps the instance for later ticks.
            if (effects.Count == 0)
            {
                if (activeEffectsHud?.IsOpened() == true)
                {
                    activeEffectsHud.TryClose();
                }
                return;
            }

            // If building the HUD fails, it is disabled instead of retried on every tick; Dispose
            // clears the flag.
            if (activeEffectsHud == null)
            {
                try
                {
                    activeEffectsHud = new GuiDialogRunicEffectsHud(clientApi);
                }
                catch (Exception exception)
                {
                    activeEffectsHudDisabled = true;
                    clientApi.Logger.Error(
                        "[runicmagic] Failed to create the active-effects HUD; disabling it for this client session. {0}",
                        exception);
                    return;
                }
            }

            // The text is set before opening so the HUD never appears with an old list.
            activeEffectsHud.SetEffects(effects);
            if (!activeEffectsHud.IsOpened())
            {
                activeEffectsHud.TryOpen(false);
            }
        }

        /// <summary>
        /// True when a live runic light within 3 blocks horizontally and vertically has this player
        /// as its target; false when there is no client API.
        /// </summary>
        private bool HasActiveLightCarrier(EntityPlayer player)
        {
            return clientApi != null && clientApi.World.GetEntitiesAround(player.Pos.XYZ, 3f, 3f, entity =>
                entity is Casting.Entities.EntityRunicLight light &&
                light.Alive &&
                light.TargetEntityId == player.EntityId).Length != 0;
        }

        /// <summary>
        /// Adds the effect's "-active" message when the watched attribute is any positive number or
        /// the snapshot deadline is after now.
        /// </summary>
        private static void AddTimedEffect(
            List<string> effects,
            EntityPlayer player,
            string attribute,
            long snapshotExpiresAtMilliseconds,
            long now,
            string languageKey)
        {
            bool localActive = player.WatchedAttributes.GetDouble(attribute, 0.0) > 0.0;
            bool snapshotActive = snapshotExpiresAtMilliseconds > now;
            if (!localActive && !snapshotActive)
            {
                return;
            }

            effects.Add(VSLang.Get($"runicmagic:{languageKey}-active"));
        }

        /// <summary>
        /// A pending burst request comes first and ends the call, so a periodic request never goes
        /// out on the same tick. Periodic requests run only while some effect is visible from
        /// either source.
        /// </summary>
        private void PumpActiveEffectSync(EntityPlayer player, long now)
        {
            if (activeEffectSyncAttemptsRemaining > 0 && now >= activeEffectNextSyncAtMilliseconds)
            {
                SendActiveEffectSnapshotRequest();
                activeEffectSyncAttemptsRemaining--;
                activeEffectNextSyncAtMilliseconds = checked(now + ActiveEffectInitialSyncIntervalMilliseconds);
                return;
            }

            if (HasAnySnapshotEffect(now) || HasAnyWatchedEffect(player))
            {
                if (now >= activeEffectNextPeriodicSyncAtMilliseconds)
                {
                    SendActiveEffectSnapshotRequest();
                    activeEffectNextPeriodicSyncAtMilliseconds = checked(
                        now + ActiveEffectPeriodicSyncIntervalMilliseconds);
                }
            }
        }

        /// <summary>
        /// Never lowers the pending count, but always moves the next send time. With 5 pending,
        /// scheduling 3 with 100 ms delay keeps 5 and sets the next send to now + 100. A negative
        /// delay counts as 0.
        /// </summary>
        private void ScheduleActiveEffectSync(int attempts, int initialDelayMilliseconds = 0)
        {
            if (clientApi == null || attempts <= 0)
            {
                return;
            }

            long now = clientApi.World.ElapsedMilliseconds;
            activeEffectSyncAttemptsRemaining = Math.Max(activeEffectSyncAttemptsRemaining, attempts);
            activeEffectNextSyncAtMilliseconds = checked(now + Math.Max(0, initialDelayMilliseconds));
        }

        /// <summary>
        /// Caps the remaining time at one day and returns long.MaxValue instead of overflowing when
        /// now is very large.
        /// </summary>
        private static long LocalExpiry(long now, long remainingMilliseconds)
        {
            if (remainingMilliseconds <= 0)
            {
                return 0L;
            }

            long clampedRemaining = Math.Min(remainingMilliseconds, ActiveEffectMaximumRemainingMilliseconds);
            return now <= long.MaxValue - clampedRemaining
                ? now + clampedRemaining
                : long.MaxValue;
        }

        /// <summary>
        /// A failed send is not reported; the burst or periodic schedule simply sends again later.
        /// </summary>
        private void SendActiveEffectSnapshotRequest()
        {
            MagicNetworkSystem.TrySendActiveEffectSnapshotRequest(new ActiveEffectSnapshotRequestPacket
            {
                RequestId = Guid.NewGuid().ToString("N")
            });
        }

        /// <summary>
        /// True when any snapshot deadline, shield included, is after now.
        /// </summary>
        private bool HasAnySnapshotEffect(long now)
        {
            return snapshotLightExpiresAtMilliseconds > now ||
                   snapshotHasteExpiresAtMilliseconds > now ||
                   snapshotLevitateExpiresAtMilliseconds > now ||
                   snapshotColdSlowExpiresAtMilliseconds > now ||
                   snapshotStunExpiresAtMilliseconds > now ||
                   snapshotRootExpiresAtMilliseconds > now ||
                   snapshotWaterBreathingExpiresAtMilliseconds > now ||
                   snapshotPoisonExpiresAtMilliseconds > now ||
                   snapshotShieldExpiresAtMilliseconds > now;
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the last two checks form one shield test. The
        /// light attribute counts here even though the HUD shows light from nearby entities and the
        /// snapshot.
        /// </summary>
        private static bool HasAnyWatchedEffect(EntityPlayer player)
        {
            return player.WatchedAttributes.GetDouble(
                       "runicmagic:lightExpiresAtMs",
                       0.0) > 0.0 ||
                   player.WatchedAttributes.GetDouble(
                       "runicmagic:hasteExpiresAtMs",
                       0.0) > 0.0 ||
                   player.WatchedAttributes.GetDouble("runicmagic:levitateExpiresAtMs", 0.0) > 0.0 ||
                   player.WatchedAttributes.GetDouble("runicmagic:coldSlowExpiresAtMs", 0.0) > 0.0 ||
                   player.WatchedAttributes.GetDouble(
                       "runicmagic:stunExpiresAtMs",
                       0.0) > 0.0 ||
                   player.WatchedAttributes.GetDouble("runicmagic:rootExpiresAtMs", 0.0) > 0.0 ||
                   player.WatchedAttributes.GetDouble(
                       "runicmagic:waterBreathingExpiresAtMs",
                       0.0) > 0.0 ||
                   player.WatchedAttributes.GetDouble("runicmagic:poisonExpiresAtMs", 0.0) > 0.0 ||
                   player.WatchedAttributes.GetBool("runicmagic:shieldActive", false) &&
                   player.WatchedAttributes.GetDouble(
                       "runicmagic:shieldExpiresAtMs",
                       0.0) > 0.0;
        }

        /// <summary>
        /// A zero or negative shift changes nothing.
        /// </summary>
        private void RebaseActiveEffectSnapshot(long deltaMilliseconds)
        {
            if (deltaMilliseconds <= 0)
            {
                return;
            }

            snapshotLightExpiresAtMilliseconds = RebaseDeadline(snapshotLightExpiresAtMilliseconds, deltaMilliseconds);
            snapshotHasteExpiresAtMilliseconds = RebaseDeadline(snapshotHasteExpiresAtMilliseconds, deltaMilliseconds);
            snapshotLevitateExpiresAtMilliseconds = RebaseDeadline(snapshotLevitateExpiresAtMilliseconds, deltaMilliseconds);
            snapshotColdSlowExpiresAtMilliseconds = RebaseDeadline(snapshotColdSlowExpiresAtMilliseconds, deltaMilliseconds);
            snapshotStunExpiresAtMilliseconds = RebaseDeadline(snapshotStunExpiresAtMilliseconds, deltaMilliseconds);
            snapshotRootExpiresAtMilliseconds = RebaseDeadline(snapshotRootExpiresAtMilliseconds, deltaMilliseconds);
            snapshotWaterBreathingExpiresAtMilliseconds = RebaseDeadline(snapshotWaterBreathingExpiresAtMilliseconds, deltaMilliseconds);
            snapshotPoisonExpiresAtMilliseconds = RebaseDeadline(snapshotPoisonExpiresAtMilliseconds, deltaMilliseconds);
            snapshotShieldExpiresAtMilliseconds = RebaseDeadline(snapshotShieldExpiresAtMilliseconds, deltaMilliseconds);
        }

        /// <summary>
        /// 0 stays 0 so inactive effects are not made active; checked arithmetic throws
        /// OverflowException instead of wrapping.
        /// </summary>
        private static long RebaseDeadline(long deadline, long deltaMilliseconds)
        {
            return deadline <= 0L ? 0L : checked(deadline + deltaMilliseconds);
        }

        /// <summary>
        /// 0 is the inactive value that every "&gt; now" test treats as expired.
        /// </summary>
        private void ResetActiveEffectSnapshot()
        {
            snapshotLightExpiresAtMilliseconds = 0L;
            snapshotHasteExpiresAtMilliseconds = 0L;
            snapshotLevitateExpiresAtMilliseconds = 0L;
            snapshotColdSlowExpiresAtMilliseconds = 0L;
            snapshotStunExpiresAtMilliseconds = 0L;
            snapshotRootExpiresAtMilliseconds = 0L;
            snapshotWaterBreathingExpiresAtMilliseconds = 0L;
            snapshotPoisonExpiresAtMilliseconds = 0L;
            snapshotShieldExpiresAtMilliseconds = 0L;
            snapshotShieldHits = 0;
        }

        /// <summary>
        /// The dialog calls this to save an entry; the server's reply comes back through
        /// OnResearchJournalSnapshot as Saved, Deleted or a failure status.
        /// </summary>
        private void SaveResearchEntry(string tokenText, string interpretation)
        {
            ResearchJournalUpdatePacket packet = new ResearchJournalUpdatePacket
            {
                RequestId = Guid.NewGuid().ToString("N"),
                TokenText = tokenText,
                Interpretation = interpretation
            };
            // Only a failed hand-off to the network is reported here.
            if (!MagicNetworkSystem.TrySendResearchJournalUpdate(packet))
            {
                clientApi?.ShowChatMessage(VSLang.Get("runicmagic:research-journal-status-unavailable"));
            }
        }
    }
}
