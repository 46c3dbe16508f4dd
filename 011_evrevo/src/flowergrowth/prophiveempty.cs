/*
 * Turns an empty prop hive into a filled one when a player right-clicks it holding one of two
 * populated skeps. The new block keeps the facing suffix of the current block code, and one skep
 * is taken from the active hotbar slot.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace evrevo.src.flowergrowth
{
    public class prophiveempty : Block
    {
        // Interface the Block so we can right click and have a hive pop out

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            ItemSlot ?slot = byPlayer.InventoryManager?.ActiveHotbarSlot;
            ItemStack ?held = slot?.Itemstack;
            var block = held?.Block?.Code?.Path;

            // Only these two exact block code paths trigger the swap. Any other held item, or an
            // empty hand, falls through to the final return.
            if (block == "skep-reed-populated-east" || block == "skep-papyrus-populated-east")
            {
                BlockPos pos = blockSel.Position;

                var curBlock = world.BlockAccessor.GetBlock(pos);
                var parts = curBlock?.Code?.Path?.Split('-');
                // The facing is the last hyphen-separated part of the path, so a path ending in
                // -east gives evrevo:prophivefilled-east. A path with no hyphen falls back to
                // north.
                string dir = parts?.Length > 1 ? parts[^1] : "north";
                string hivefilled = $"evrevo:prophivefilled-{dir}";
                var hiveblock = world.GetBlock(new AssetLocation(hivefilled));

                if (hiveblock != null)
                {
                    // Replace block first
                    world.BlockAccessor.SetBlock(hiveblock.BlockId, pos);

                    slot.TakeOut(1);
                    slot.MarkDirty();

                    // Just mark the block as dirty so it re-syncs to client immediately
                    world.BlockAccessor.MarkBlockDirty(pos, null);

                    return true;
                }
                else
                {
                    world.Logger?.Warning($"SELTETIA-ExpandedGrowth: hiveblock not found");
                }
            }

            return true;
        }
    }
}
