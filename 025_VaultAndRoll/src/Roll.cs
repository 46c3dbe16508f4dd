using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace VaultAndRoll
{
    /// <summary>
    /// Client-side air roll. Arming plays "airroll" and opens an input window. If the hooked
    /// player's OnImpact fires while the window is open, it plays "roll", a thud and a camera
    /// shake.
    /// </summary>
    internal sealed class Roll : IDisposable
    {
        // Tunables.
        private const int WindowMs = 500;
        /// <summary>
        /// The window counts down 500 ms in 25 ms steps, which is 20 ticks.
        /// </summary>
        private const int TickIntervalMs = 25;

        private ICoreClientAPI? capi;
        private EntityPlayer? hookedPlayer;

        private long tickId;
        private int remainingMs;
        private bool windowActive;
        private bool rollConsumedThisImpact;
        private bool armedThisImpact;

        // Stores capi and does nothing else.
        public void Start(ICoreClientAPI api)
        {
            capi = api ?? throw new ArgumentNullException(nameof(api));
        }

        public void Dispose()
        {
            StopWindow();
            capi = null;
        }

        /// <summary>
        /// Arms the input window for a valid air roll. Only the vault keypress calls this.
        /// </summary>
        public void Arm(EntityPlayer epl)
        {
            if (capi == null) return;

            // If we have already armed this impact, do not arm again (loop guard).
            if (armedThisImpact) return;

            // If a previous window is somehow still active, stop it cleanly so we don't accumulate.
            StopWindow();

            hookedPlayer = epl;
            // StopWindow always unsubscribes first, so at most one OnImpact subscription exists at
            // a time.
            hookedPlayer.OnImpact += OnImpact;

            remainingMs = WindowMs;
            windowActive = true;
            rollConsumedThisImpact = false;
            armedThisImpact = true;

            // Trigger the roll animation immediately (local + broadcast).
            Networking.TriggerLocalAndBroadcastRoll("airroll");

            // The tick listener only closes the window. It leaves the OnImpact hook in place so
            // the landing can still clear armedThisImpact and allow the next fall to arm.
            tickId = capi.Event.RegisterGameTickListener(_ =>
            {
                // Subtracts the nominal interval rather than the actual elapsed time, so the
                // window's length depends on how many ticks run.
                remainingMs -= TickIntervalMs;
                if (remainingMs > 0) return;

                windowActive = false;
                if (tickId != 0 && capi != null)
                {
                    capi.Event.UnregisterGameTickListener(tickId);
                    tickId = 0;
                }
            }, TickIntervalMs, 0);
        }

        private void OnImpact(double _impactVel)
        {
            if (capi == null) return;

            // Loop guard: only respond to an impact that was actually armed.
            if (!armedThisImpact)
            {
                // Unexpected impact — tear down any residual listener so we never re-enter.
                if (hookedPlayer != null)
                {
                    hookedPlayer.OnImpact -= OnImpact;
                    hookedPlayer = null;
                }
                return;
            }

            // Mark this impact as handled up-front so a re-entrant OnImpact can't run.
            armedThisImpact = false;

            // The armed flag has already been cleared above, so even a late landing lets the next
            // fall arm again.
            if (!windowActive)
            {
                // Window already lapsed — unhook without doing anything.
                if (hookedPlayer != null)
                {
                    hookedPlayer.OnImpact -= OnImpact;
                    hookedPlayer = null;
                }
                return;
            }

            // Duplicate guard: if the roll was already consumed, close quietly rather than re-firing.
            if (rollConsumedThisImpact)
            {
                StopWindow();
                return;
            }

            rollConsumedThisImpact = true;

            // Local-only landing feedback.
            capi.World.AddCameraShake(0.4f);

            // Local roll sound effect: thud.ogg at the player's position.
            if (hookedPlayer != null) Effects.PlayRollSfx(capi, hookedPlayer);

            // Roll animation on impact (local + broadcast).
            Networking.TriggerLocalAndBroadcastRoll("roll");

            StopWindow();
        }

        private void StopWindow()
        {
            windowActive = false;
            if (tickId != 0 && capi != null)
            {
                capi.Event.UnregisterGameTickListener(tickId);
                tickId = 0;
            }
            if (hookedPlayer != null)
            {
                hookedPlayer.OnImpact -= OnImpact;
                hookedPlayer = null;
            }
        }
    }
}
