/*
 * Extends the coke oven door so that, when closed, it can light the crucible furnace directly
 * beneath it. OnBlockInteractStart and the hover hint both read the door's state variant and the
 * BlockEntityCrucibleFurnace one block down. They act only when that furnace is complete, unlit
 * and not yet fired. Every other click and hint falls through to the coke oven door's own
 * handling.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace CrucibleFurnace
{
    public class BlockCrucibleFurnaceDoor : BlockCokeOvenDoor
    {
        /// <summary>
        /// Stays null when no igniting items are registered, and in that case the door always shows
        /// the base hints.
        /// </summary>
        private WorldInteraction[] igniteInteractions;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);

            // Build the ignite hint similar to what the furnace provides
            var stacks = BlockBehaviorCanIgnite.CanIgniteStacks(api, true);
            if (stacks != null && stacks.Count > 0)
            {
                igniteInteractions = new WorldInteraction[]
                {
                    new WorldInteraction()
                    {
                        ActionLangCode = "blockhelp-firepit-ignite",
                        MouseButton = EnumMouseButton.Right,
                        HotKeyCode = "shift",
                        Itemstacks = stacks.ToArray(),
                        GetMatchingStacks = (wi, bs, es) =>
                        {
                            // Find the furnace below this door
                            var be = GetFurnaceBelow(api.World, bs.Position);
                            // Uses the same furnace condition as OnBlockInteractStart, rechecked
                            // on each hover.
                            if (be != null && be.IsComplete && !be.Lit && !be.FiringComplete)
                                return wi.Itemstacks;
                            return null;
                        }
                    }
                };
            }
        }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // If the door is closed and the player holds an item that can ignite, ignite the furnace
            string state = GetDoorState();
            if (state == "closed")
            {
                var be = GetFurnaceBelow(world, blockSel.Position);
                if (be != null && be.IsComplete && !be.Lit && !be.FiringComplete)
                {
                    var playerSlot = byPlayer.InventoryManager.ActiveHotbarSlot;
                    // Requires a non-empty hand and the shift key, matching the shift hint shown
                    // for ignition.
                    if (!playerSlot.Empty && byPlayer.Entity.Controls.ShiftKey)
                    {
                        // Check if the item can ignite
                        var ci = playerSlot.Itemstack;
                        if (IsIgnitableItem(ci))
                        {
                            // TryIgnite runs only on the server, but both sides return true, so
                            // the base door handling is skipped for this click.
                            if (world.Side == EnumAppSide.Server)
                                be.TryIgnite(byPlayer);
                            return true;
                        }
                    }
                }
            }

            // Open doors, missing or unready furnaces, and clicks without an igniter all reach the
            // base door handling.
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            string state = GetDoorState();
            if (state == "closed" && igniteInteractions != null)
            {
                var be = GetFurnaceBelow(world, selection.Position);
                if (be != null && be.IsComplete && !be.Lit && !be.FiringComplete)
                    return igniteInteractions;
            }
            return base.GetPlacedBlockInteractionHelp(world, selection, forPlayer);
        }

        private string GetDoorState()
        {
            string state = null;
            // The state is null when the block has no variants or no state key, and a null state
            // never matches "closed".
            Variant?.TryGetValue("state", out state);
            return state;
        }

        private BlockEntityCrucibleFurnace GetFurnaceBelow(IWorldAccessor world, BlockPos doorPos)
        {
            // Only the block directly below is checked; a furnace anywhere else is not found.
            return world.BlockAccessor.GetBlockEntity(doorPos.DownCopy(1)) as BlockEntityCrucibleFurnace;
        }

        private bool IsIgnitableItem(ItemStack stack)
        {
            if (stack == null) return false;
            // Check if it has the CanIgnite behavior
            if (stack.Collectible.GetBehavior<BlockBehaviorCanIgnite>() != null) return true;
            // Also check for the generic behavior type
            foreach (var behavior in stack.Collectible.CollectibleBehaviors)
            {
                // As a fallback, any collectible behaviour whose class name contains CanIgnite is
                // accepted.
                if (behavior.GetType().Name.Contains("CanIgnite")) return true;
            }
            return false;
        }
    }
}
