/*
 * Places troughs from a held item. On a right-click against a block face, it picks the
 * neighbouring cell and a trough code from the clicked face, puts an empty trough there and uses
 * up one item. Side faces give a wall trough whose side variant names the direction of the block
 * it hangs on, and the top face gives a ground trough. Placement needs a solid clicked face, build
 * access to the target cell when a player holds the item, and an air cell.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using System;
using Vintagestory.API.Client;

namespace galvolor.src.troughs;
internal class basetrough : Item
{
    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);

        // Ensure the player is targeting a block
        if (blockSel == null || blockSel.Face == null)
        {
            byEntity.Api.Logger.Notification("Sporewright-ExpandedGrowth: Block selection or face is null!");
            return;
        }

        Block targetBlock = byEntity.World.BlockAccessor.GetBlock(blockSel.Position);
        // SideSolid is indexed by face, so only the clicked face is tested: clicking the east face
        // of a block needs that block's east side to be solid.
        if (!targetBlock.SideSolid[blockSel.Face.Index])
        {
            byEntity.Api.Logger.Notification($"Sporewright-ExpandedGrowth: Cannot attach to {targetBlock.Code}, the {blockSel.Face.Code} side is not solid.");
            return;
        }

        BlockPos attachPos = blockSel.Position; // Position to attach the trough
        // Every case below that does not return overwrites this value.
        string tround = "galvolor:wtrough-west-empty"; // Default wall trough

        // The trough goes in the cell beyond the clicked face and is named after the opposite
        // side. Clicking the east face puts a wtrough-west-empty one block east, hanging on the
        // block to its west. The bottom face falls to the default and is refused.
        switch (blockSel.Face.Code)
        {
            case "east":
                attachPos = blockSel.Position.EastCopy();
                tround = "galvolor:wtrough-west-empty";
                break;

            case "west":
                attachPos = blockSel.Position.WestCopy();
                tround = "galvolor:wtrough-east-empty";
                break;

            case "south":
                attachPos = blockSel.Position.SouthCopy();
                tround = "galvolor:wtrough-north-empty";
                break;

            case "north":
                attachPos = blockSel.Position.NorthCopy();
                tround = "galvolor:wtrough-south-empty";
                break;

            case "up":
                attachPos = blockSel.Position.UpCopy();
                string playerNearestHDirection = BlockFacing.HorizontalFromAngle(byEntity.Pos.Yaw).Code; // Works with 4 position facing.
                tround = "galvolor:gtrough-empty"; // Ground trough
                break;

            default:
                byEntity.Api.Logger.Notification("Sporewright-ExpandedGrowth: Only side faces are valid for placement.");
                return;

        }

        // The claim check applies only to players; other entities skip it.
        IPlayer byPlayer = (byEntity as EntityPlayer)?.Player;
        if (byPlayer != null && !byEntity.World.Claims.TryAccess(byPlayer, attachPos, EnumBlockAccessFlags.BuildOrBreak))
        {
            handling = EnumHandHandling.PreventDefault;
            return;
        }

        // Block ID 0 is air, so a trough is placed only into an empty cell; anything else is
        // logged and left alone.
        if (byEntity.World.BlockAccessor.GetBlock(attachPos).BlockId == 0)
        {
            Block newTroughBlock = byEntity.World.BlockAccessor.GetBlock(new AssetLocation(tround));
            if (newTroughBlock != null)
            {
                // Place the new block
                byEntity.World.BlockAccessor.SetBlock(newTroughBlock.BlockId, attachPos);
                // Play sound effect
                IPlayer player1 = (byEntity as EntityPlayer)?.Player;
                if (player1 != null)
                {
                    AssetLocation soundLocation = new AssetLocation("sounds/block/plank");
                    byEntity.World.PlaySoundFor(soundLocation, player1, false, 1f, 1f);
                }

                // One item is consumed only when the trough block was found and actually set.
                slot.TakeOut(1); 
                slot.MarkDirty(); 

            }
        }
        else
        {
            byEntity.Api.Logger.Notification($"Sporewright-ExpandedGrowth: Cannot place {tround}. Position is occupied.");
        }
        // Reached after a placement, a missing trough block or an occupied cell, so the default
        // held-item action does not also run.
        handling = EnumHandHandling.PreventDefault;
    }
}
