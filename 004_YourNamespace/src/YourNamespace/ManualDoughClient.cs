/*
 * Plays a squeeze animation on the local player while right mouse is held with a flour item
 * selected. A tick listener polls the hotbar slot and controls every 50 ms. The isAnimating flag
 * remembers whether this class started the animation, so start and stop are issued only when the
 * state changes, not on every tick. Switching to another item also stops the animation.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace YourNamespace
{
    public class ManualDoughClient : ModSystem
    {
        private ICoreClientAPI capi;
        /// <summary>
        /// Records only what this class started. It is not read back from the animation manager.
        /// </summary>
        private bool isAnimating = false;

        public override void StartClientSide(ICoreClientAPI api)
        {
            this.capi = api ?? throw new System.ArgumentNullException(nameof(api));

            // Poll every 50ms on the client side
            api.Event.RegisterGameTickListener(OnClientTick, 50, 0);
        }

        private void OnClientTick(float dt)
        {
            if (capi == null) return;

            // Get the local client player entity
            var player = capi.World?.Player;
            var entity = player?.Entity;

            // Check if currently holding an item whose code contains "flour"
            var activeItem = player?.InventoryManager?.ActiveHotbarSlot;
            // Matches any item whose code path contains "flour" as a substring. Comparing with
            // true turns a null anywhere in the chain into false, so an empty slot counts as not
            // holding flour.
            bool isHoldingFlour = activeItem?.Itemstack?.Collectible?.Code?.Path?.Contains("flour") == true;

            if (isHoldingFlour)
            {
                // Check if the local right mouse button is currently down
                bool isRightMouseDown = entity?.Controls?.RightMouseDown == true;

                if (isRightMouseDown)
                {
                    // Right click is held, start the animation if not already playing
                    if (!isAnimating && entity != null)
                    {
                        StartSqueezeAnimation(entity);
                        // The flag is set only when an entity exists. With a null entity, the
                        // start is retried on a later tick.
                        isAnimating = true;
                    }
                }
                else
                {
                    // Right click is released, stop the animation
                    if (isAnimating && entity != null)
                    {
                        StopSqueezeAnimation(entity);
                        isAnimating = false;
                    }
                }
            }
            else
            {
                // If we switch to a different item, ensure the animation is stopped
                if (isAnimating && entity != null)
                {
                    // As in the release branch, a null entity leaves the flag set, so the stop
                    // waits for a tick where the entity is available.
                    StopSqueezeAnimation(entity);
                    isAnimating = false;
                }
            }
        }

        private void StartSqueezeAnimation(Entity entity)
        {
            // The arm elements get an element weight of 200, far above the overall Weight of 8.
            // The feet are given Average blending but no element weight.
            var anim = new AnimationMetaData()
            {
                Animation = "squeezehoneycomb", // Ensure this matches the JSON asset name
                Code = "squeezehoneycomb",      // Animation State Code
                EaseInSpeed = 7f,
                EaseOutSpeed = 7f,
                Weight = 8f,
                BlendMode = EnumAnimationBlendMode.AddAverage,
                
                ElementWeight = new Dictionary<string, float>()
                {
                    { "UpperArmR", 200f },
                    { "LowerArmR", 200f },
                    { "UpperArmL", 200f },
                    { "LowerArmL", 200f },
                    { "ItemAnchor", 40f }
                },
                
                ElementBlendMode = new Dictionary<string, EnumAnimationBlendMode>()
                {
                    { "UpperArmR", EnumAnimationBlendMode.AddAverage },
                    { "LowerArmR", EnumAnimationBlendMode.AddAverage },
                    { "UpperArmL", EnumAnimationBlendMode.AddAverage },
                    { "LowerArmL", EnumAnimationBlendMode.AddAverage },
                    
                    { "UpperFootR", EnumAnimationBlendMode.Average },
                    { "UpperFootL", EnumAnimationBlendMode.Average },
                    { "LowerFootR", EnumAnimationBlendMode.Average },
                    { "LowerFootL", EnumAnimationBlendMode.Average },
                    { "ItemAnchor", EnumAnimationBlendMode.AddAverage }
                }
            };

            // The metadata is built anew and initialised on every start.
            entity.AnimManager.StartAnimation(anim.Init());
        }

        private void StopSqueezeAnimation(Entity entity)
        {
            // Stops by the same code set in StartSqueezeAnimation, so the two strings must stay
            // identical.
            entity.AnimManager.StopAnimation("squeezehoneycomb");
        }
    }
}
