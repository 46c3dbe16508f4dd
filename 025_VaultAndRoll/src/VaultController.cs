using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using VaultAndRoll;
using VaultAndRoll.Config;

namespace VaultAndRoll
{
    /// <summary>
    /// Client-side vault. It lifts the collision box by 0.7, adds an upward impulse, then pushes
    /// forward for 150 ms before restoring the box and starting a cooldown.
    /// </summary>
    internal sealed class VaultController : IDisposable
    {
        private ICoreClientAPI? capi;
        private Animations? animations;
        private Effects? effects;

        private const string BaseY1Key = "vault:baseY1";
        private const string BaseY2Key = "vault:baseY2";
        private const string ActiveKey = "vault:active";
        private const string VaultingKey = "vault:vaulting";

        // Collision box offset in Y
        private const float CollisionOffsetY = 0.7f;

        // Vertical impulse components applied to motion (Y component)
        private const double UpImpulse = 0.065;

        // Forward horizontal impulse magnitude applied to motion X/Z over AutoOffMs
        private const double TotalFwdImpulse = 0.06;

        // Duration of the vault action in milliseconds
        private const int AutoOffMs = 150;

        // Tick interval for per-tick adjustments
        private const int TickIntervalMs = 25;

        // Fallback deactivation cooldown in ms, used when VaultRollConfig.VaultCooldownMs is not positive.
        private const int CooldownMs = 1000;

        /// <summary>
        /// True while the vault restart cooldown is running.
        /// </summary>
        private bool onCooldown = false;
        /// <summary>
        /// A value of 0 means no tick listener is registered.
        /// </summary>
        private long tickListenerId = 0;
        private int remainingMs = 0;

        // Per-tick horizontal step (computed on activation)
        private double stepFwd = 0.0;
        private double fwdX = 0.0;
        private double fwdZ = 0.0;

        /// <summary>
        /// Only the three-argument Start sets Effects. With the other overloads the vault plays no
        /// sound, and with this one no animation either.
        /// </summary>
        public void Start(ICoreClientAPI api)
        {
            capi = api ?? throw new ArgumentNullException(nameof(api));
        }

        public void Start(ICoreClientAPI api, Animations anim)
        {
            capi = api ?? throw new ArgumentNullException(nameof(api));
            animations = anim ?? throw new ArgumentNullException(nameof(anim));
        }

        /// <summary>
        /// Starts the controller with Animations for the vault animation and Effects for the vault sound.
        /// </summary>
        public void Start(ICoreClientAPI api, Animations anim, Effects sfx)
        {
            Start(api, anim);
            effects = sfx ?? throw new ArgumentNullException(nameof(sfx));
        }

        public void Dispose()
        {
            StopTick();
            capi = null;
            animations = null;
            effects = null;
        }

        /// <summary>
        /// Toggle/keypress handler for manual vaulting. Activates the vault if
        /// the player is not currently vaulting — delegating conditions to
        /// EnvironmentalChecks — otherwise deactivates it.
        /// </summary>
        public void Toggle()
        {
            if (capi == null) return;
            var player = capi.World?.Player?.Entity;
            if (player == null) return;

            // check if player is on cooldown
            if (onCooldown) return;

            // check vault state from WatchedAttributes
            bool vaultActive = player.WatchedAttributes.GetBool(ActiveKey, false);

            if (!vaultActive)
            {
                if (!EnvironmentalChecks.CanVault(capi)) return;
                Activate(player);
            }
            else
            {
                Deactivate(player, auto: false);
            }
        }

        private void Activate(Entity player)
        {
            // store base collision box Y values so they can be restored on deactivate
            var attributes = player.Attributes;
            // The base values are saved only if absent, so a second activation before restore
            // cannot record an already-raised box as the base.
            if (!attributes.HasAttribute(BaseY1Key)) attributes.SetFloat(BaseY1Key, player.CollisionBox.Y1);
            if (!attributes.HasAttribute(BaseY2Key)) attributes.SetFloat(BaseY2Key, player.CollisionBox.Y2);

            // apply collision box offset up
            player.CollisionBox.Y1 += CollisionOffsetY;
            player.CollisionBox.Y2 += CollisionOffsetY;

            // apply vertical motion impulse
            player.SidedPos.Motion.Y += UpImpulse;
            player.Pos.Motion.Y += UpImpulse;

            // compute horizontal forward step per tick
            var pos = player.SidedPos;
            // The direction to a point one block ahead is flattened to X/Z and normalised. If its
            // horizontal length is near zero, no forward push is applied.
            var aheadPos = pos.AheadCopy(1.0);

            fwdX = aheadPos.X - pos.X;
            fwdZ = aheadPos.Z - pos.Z;
            double len = Math.Sqrt(fwdX * fwdX + fwdZ * fwdZ);

            if (len > 1e-6)
            {
                fwdX /= len;
                fwdZ /= len;
            }
            else
            {
                fwdX = 0.0;
                fwdZ = 0.0;
            }

            // 150 / 25 gives 6 ticks, so stepFwd is 0.06 / 6 = 0.01 per tick. Max(1, …) keeps the
            // divisor at least 1 if AutoOffMs drops below the tick interval.
            int totalTicks = Math.Max(1, AutoOffMs / TickIntervalMs);
            stepFwd = TotalFwdImpulse / totalTicks;

            // initialize timer countdown
            remainingMs = AutoOffMs;

            // mark entity as vaulting so animation sync systems react
            player.WatchedAttributes.SetBool(ActiveKey, true);
            player.WatchedAttributes.MarkPathDirty(ActiveKey);

            player.WatchedAttributes.SetBool(VaultingKey, true);
            player.WatchedAttributes.MarkPathDirty(VaultingKey);

            // trigger animation and network anim sync
            animations?.OnVaultEnter(player);

            // Play the vault sound effect (client-side)
            effects?.PlayVaultSfx(player);

            // register per-tick listener
            StopTick();
            // Activate is reached only from Toggle after capi was checked for null.
            tickListenerId = capi!.Event.RegisterGameTickListener(OnTick, TickIntervalMs, 0);
        }

        private void OnTick(float dt)
        {
            if (capi == null)
            {
                StopTick();
                return;
            }

            var player = capi.World?.Player?.Entity;
            if (player == null)
            {
                StopTick();
                return;
            }

            bool vaultActive = player.WatchedAttributes.GetBool(ActiveKey, false);
            // This only stops the listener. Restoring the collision box and starting the cooldown
            // happen only in Deactivate.
            if (!vaultActive)
            {
                StopTick();
                return;
            }

            // apply incremental forward horizontal motion each tick
            if (stepFwd > 0.0 && (Math.Abs(fwdX) > 1e-6 || Math.Abs(fwdZ) > 1e-6))
            {
                player.SidedPos.Motion.X += fwdX * stepFwd;
                player.SidedPos.Motion.Z += fwdZ * stepFwd;
                player.Pos.Motion.X += fwdX * stepFwd;
                player.Pos.Motion.Z += fwdZ * stepFwd;
            }

            // decrement timer; auto-off when it expires
            remainingMs -= TickIntervalMs;
            // The sixth tick brings 150 down to 0, so the forward push runs six times for a total
            // of 0.06.
            if (remainingMs <= 0)
            {
                Deactivate(player, auto: true);
            }
        }

        private void Deactivate(Entity player, bool auto)
        {
            StopTick();

            // restore base collision box Y values
            var attributes = player.Attributes;
            // Without a stored base, the offset is subtracted from the current box, on the
            // assumption that it is still raised.
            float baseY1 = attributes.HasAttribute(BaseY1Key) ? attributes.GetFloat(BaseY1Key, player.CollisionBox.Y1 - CollisionOffsetY) : player.CollisionBox.Y1 - CollisionOffsetY;
            float baseY2 = attributes.HasAttribute(BaseY2Key) ? attributes.GetFloat(BaseY2Key, player.CollisionBox.Y2 - CollisionOffsetY) : player.CollisionBox.Y2 - CollisionOffsetY;

            player.CollisionBox.Y1 = baseY1;
            player.CollisionBox.Y2 = baseY2;

            // The stored bases are removed so the next Activate records fresh values.
            attributes.RemoveAttribute(BaseY1Key);
            attributes.RemoveAttribute(BaseY2Key);

            player.WatchedAttributes.RemoveAttribute(ActiveKey);
            player.WatchedAttributes.MarkPathDirty(ActiveKey);

            player.WatchedAttributes.RemoveAttribute(VaultingKey);
            player.WatchedAttributes.MarkPathDirty(VaultingKey);

            // Start vault cooldown — reads VaultRollConfig.VaultCooldownMs
            // (falls back to CooldownMs when that value is not positive)
            onCooldown = true;
            // The cooldown starts on every deactivation, automatic or manual. A configured value
            // of 0 or less falls back to 1000 ms.
            int cooldownMs = VaultRollConfig.VaultCooldownMs > 0 ? VaultRollConfig.VaultCooldownMs : CooldownMs;
            if (capi != null)
            {
                capi.Event.RegisterCallback(_ =>
                {
                    onCooldown = false;
                },
                cooldownMs);
            }
        }

        private void StopTick()
        {
            if (tickListenerId != 0 && capi != null)
            {
                capi.Event.UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }
        }
    }
}
