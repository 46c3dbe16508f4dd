using VaultAndRoll;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace VaultAndRoll
{
    /// <summary>
    /// Client-side only. The constructor registers this instance with Networking, so
    /// Networking.TriggerLocalAndBroadcastRoll can only play a roll animation locally once an
    /// Animations object exists.
    /// </summary>
    internal sealed class Animations
    {
        // Used to reach the local player entity when playing roll animations.
        private readonly ICoreClientAPI capi;

        public Animations(ICoreClientAPI capi)
        {
            this.capi = capi;

            // Hand off to Networking so it can trigger remote animations using this instance.
            Networking.RegisterAnimations(this);
        }

        /// <summary>
        /// Called when the local player successfully starts a vault.
        /// We play the local avatar animation immediately and also notify the server
        /// so other clients can see it.
        /// </summary>
        public void OnVaultEnter(Entity entity)
        {
            entity.StartAnimation("vault");

            // Send a small packet that ONLY animates; no movement is applied on the other clients.
            Networking.SendVaultStart();
        }

        /// <summary>
        /// Plays a roll animation code on the local avatar.
        /// Called via Networking.TriggerLocalAndBroadcastRoll.
        /// </summary>
        public void PlayRoll(string code)
        {
            // World, player or entity can be null before the player has joined. The animation is
            // then skipped without error.
            var player = capi.World?.Player?.Entity;
            if (player == null) return;
            player.StartAnimation(code);
        }
    }
}
