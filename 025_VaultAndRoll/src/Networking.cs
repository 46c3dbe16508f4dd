using System;
using VaultAndRoll.Config;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace VaultAndRoll
{
    /// <summary>
    /// A new instance is created per side, but the channels and animation reference are static.
    /// That lets Animations and Roll call the static Send methods without an instance.
    /// </summary>
    internal sealed class Networking
    {
        public const string ChannelAnim = "vault:anim";
        public const string ChannelCfg = "vaultroll:cfgsync";

        private ICoreClientAPI? capi;
        private ICoreServerAPI? sapi;

        private static IClientNetworkChannel? cchAnim;
        private static IServerNetworkChannel? schAnim;
        private static IClientNetworkChannel? cchCfg;
        private static IServerNetworkChannel? schCfg;

        private static Animations? animRef;

        // Activity keys for animation-driven roll tracking.
        internal const string RollPrepActivityKey = "vaultroll:prep";
        internal const string RollConfirmActivityKey = "vaultroll:confirm";

        // How long (ms) each roll activity stays running on the server.
        private const int PrepWindowMs = 500;
        /// <summary>
        /// These are server-side activity lengths. The client's own roll input window
        /// (Roll.WindowMs) is counted separately.
        /// </summary>
        private const int ConfirmWindowMs = 200;

        public void InitClient(ICoreClientAPI api)
        {
            capi = api;

            // Registers the same message types in the same order as the server. The client sets no
            // handler on the anim channel, so it only sends on it.
            cchAnim = api.Network.RegisterChannel(ChannelAnim)
                .RegisterMessageType<VaultAnimPacket>()
                .RegisterMessageType<RollAnimPacket>();

            cchCfg = api.Network.RegisterChannel(ChannelCfg)
                .RegisterMessageType<VaultRollConfigSync>()
                .SetMessageHandler<VaultRollConfigSync>(OnConfigSyncClient);

        }

        public void InitServer(ICoreServerAPI api)
        {
            sapi = api;

            // The config is loaded before the join handler is attached, so every snapshot carries
            // the loaded values.
            VaultRollConfig.LoadOrCreate(api);

            schAnim = api.Network.RegisterChannel(ChannelAnim)
                .RegisterMessageType<VaultAnimPacket>()
                .RegisterMessageType<RollAnimPacket>()
                .SetMessageHandler<VaultAnimPacket>(OnVaultAnimServer)
                .SetMessageHandler<RollAnimPacket>(OnRollAnimServer);

            schCfg = api.Network.RegisterChannel(ChannelCfg)
                .RegisterMessageType<VaultRollConfigSync>();

            // Each joining player receives the server's RollDamageScale and VaultCooldownMs. If
            // the send fails it is logged and the join continues.
            api.Event.PlayerNowPlaying += player =>
            {
                try
                {
                    schCfg?.SendPacket(BuildSnapshot(), player);
                }
                catch (Exception e)
                {
                    api.Logger.Error("[VaultAndRoll] Failed to send config snapshot: " + e);
                }
            };
        }

        private static VaultRollConfigSync BuildSnapshot() => new VaultRollConfigSync
        {
            RollDamageScale = VaultRollConfig.RollDamageScale,
            VaultCooldownMs = VaultRollConfig.VaultCooldownMs
        };

        private static void OnConfigSyncClient(VaultRollConfigSync pkt)
        {
            VaultRollConfig.ApplyClientSnapshot(pkt.RollDamageScale, pkt.VaultCooldownMs);
        }

        // Starts the vault animation on the sending player's entity so observers see it.
        private static void OnVaultAnimServer(IServerPlayer fromPlayer, VaultAnimPacket msg)
        {
            var player = fromPlayer?.Entity;
            if (player == null) return;
            // A packet with Start false plays nothing.
            if (msg.Start) player.StartAnimation("vault");
        }

        private static void OnRollAnimServer(IServerPlayer fromPlayer, RollAnimPacket msg)
        {
            // Mirror the animation to other clients.
            var player = fromPlayer?.Entity;
            if (player == null) return;

            // The client-supplied code is started as-is on the sender's entity.
            if (msg.Start) player.StartAnimation(msg.Code);

            // Mark the roll activities so fall damage can be reduced while they run.
            if (msg.Start && msg.Code == "airroll") player.SetActivityRunning(RollPrepActivityKey, PrepWindowMs);
            if (msg.Start && msg.Code == "roll")    player.SetActivityRunning(RollConfirmActivityKey, ConfirmWindowMs);
        }

        // Send a small "start" packet; the server only plays the animation.
        public static void SendVaultStart()
        {
            cchAnim?.SendPacket(new VaultAnimPacket { Start = true });
        }

        public static void SendVaultStop()
        {
            cchAnim?.SendPacket(new VaultAnimPacket { Start = false });
        }

        // Called by Animations constructor to avoid circular dependency.
        public static void RegisterAnimations(Animations anim) => animRef = anim;

        // Called by Roll: plays the animation locally and sends it to the server for others.
        public static void TriggerLocalAndBroadcastRoll(string code)
        {
            // Play the animation locally.
            animRef?.PlayRoll(code);

            // Send to others.
            cchAnim?.SendPacket(new RollAnimPacket { Code = code, Start = true });
        }
    }
}
