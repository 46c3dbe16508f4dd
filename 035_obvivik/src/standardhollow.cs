/*
 * Block class for tree hollows that opens the BEhollowchest inventory at the clicked position,
 * spawning the block entity first if none exists. The server opens the inventory for the player
 * while the client builds and registers the dialog, and breaking the block drops the inventory's
 * contents.
 */
using System;
using System.Linq;
using System.Numerics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

//Storage Class for Tree Hollow Blocks
namespace obvivik.src
{
    public class standardhollow : Block
    {
       /// <summary>
       /// Kept from OnLoaded for logging and side checks during interaction.
       /// </summary>
       ICoreAPI api;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            this.api = api;
        }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {

            var blockEntity = world.BlockAccessor.GetBlockEntity(blockSel.Position);

            if (blockEntity == null)
            {
                // The class name must match the one registered by the mod system; the entity is
                // fetched again after spawning.
                world.BlockAccessor.SpawnBlockEntity("obvivik.BEhollowchest", blockSel.Position);
                blockEntity = world.BlockAccessor.GetBlockEntity(blockSel.Position);

                api.Logger.Notification($"ObviVik: Spawned missing BEhollowchest at {blockSel.Position}");
            }

            if (blockEntity is BEhollowchest BEhollowchest)
            {
                api.Logger.Notification("ObviVik: Opening Tree Hollow Inventory");

                if (api.Side == EnumAppSide.Server)
                {
                    (byPlayer as IServerPlayer)?.InventoryManager?.OpenInventory(BEhollowchest.Inventory);
                    // The server opens the inventory through the player's inventory manager and on
                    // the inventory itself.
                    BEhollowchest.Inventory.Open(byPlayer);
                }

                if (api.Side == EnumAppSide.Client)
                {
                    var capi = api as ICoreClientAPI;
                    // The column count equals the slot count, so all slots sit in one row, e.g.
                    // four slots give a single row of four.
                    var dialog = new GuiDialogBlockEntityInventory(
                        "Hollow Chest",
                        BEhollowchest.Inventory,
                        blockSel.Position,
                        BEhollowchest.Inventory.Count,    // column count (number of slots horizontally)
                        capi
                    );

                    // The dialog is registered only when it actually opened.
                    if (dialog.TryOpen())
                    {
                        capi.Gui.RegisterDialog(dialog);
                        api.Logger.Notification("SELTETIATreehollwos: Opened Tree Hollow GUI");
                    } 
                    else
                    {
                        api.Logger.Warning("ObviVik: Failed to open Tree Hollow GUI");
                    }
                }

                return true;
            }
            api.Logger.Warning("ObviVik: Failed to load BEhollowchest at " + blockSel.Position);
            // Reached when no BEhollowchest exists even after spawning; interaction falls back to
            // the base block.
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }
        
        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            if (world.BlockAccessor.GetBlockEntity(pos) is BEhollowchest BEhollowchest)
            {
                // Contents drop at the block position before base removes the block.
                BEhollowchest.DropContents(pos.ToVec3d());
            }
            base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
        }

    }
}
