/*
 * Keeps a small take-only container for tree hollow blocks that fills itself with random loot and
 * restocks on a calendar timer on the server. Initialize builds the inventory. It schedules a
 * first fill shortly after load and a delayed two-second tick, and the tick refills once the
 * in-game day reaches refillFinalDay while every slot is empty. Emptying the inventory, closing it
 * with no countdown set, or a tick with an unset start day restarts the countdown using the
 * configured RestockDayInterval. After contents change, the server swaps the block between its
 * empty and filled variants, and the refill fields and loot flag are saved with the block entity.
 */
using obvivik;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;


namespace obvivik.src
{

    public class BEhollowchest : BlockEntityOpenableContainer
    {
        /// <summary>
        /// Slot count used when the block gives no quantitySlots attribute; four slots leave room
        /// for the up to three stacks one refill produces.
        /// </summary>
        public int quantitySlots = 4;        // Default inv size 
        public string inventoryClassName = "chest";
        public string dialogTitleLangCode = "hollow Contents";
        /// <summary>
        /// Starts true, but InitInventory resets it to false for any block that has attributes and
        /// no retrieveOnly entry; it drives PutLocked and whether block info is shown.
        /// </summary>
        public bool retrieveOnly = true;
        internal InventoryGeneric inventory;
        private int refillIntervalDays = 4;

        /// <summary>
        /// In-game day (Calendar.TotalDays) when the current restock countdown began; 0 means no
        /// countdown has started yet, which OnGameTick and OnInvClosed test for.
        /// </summary>
        double refillStartDay;
        /// <summary>
        /// Day at or after which an empty inventory is refilled, set as start plus the configured
        /// interval, e.g. start 12.5 with interval 5 gives 15.5.
        /// </summary>
        double refillFinalDay;
        /// <summary>
        /// Set after the first fill and persisted, so the load-time callback does not add loot
        /// again when the block entity is reloaded.
        /// </summary>
        private bool hasGeneratedLoot = false;

        /// <summary>
        /// Each block entity gets its own table and with it its own Random.
        /// </summary>
        private hollowloottable lootTable = new hollowloottable();

        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => inventoryClassName;

        public BEhollowchest()
        {

        }

        public override void Initialize(ICoreAPI api)
        {

            // The inventory may already exist if FromTreeAttributes ran before Initialize;
            // otherwise it is built from this block's attributes.
            if (this.inventory == null) InitInventory(Block);

            //ONLY FOR SERVER SIDE (Real worldgen runs server side)
            if (api.Side == EnumAppSide.Server)
            {
                // Runs 100 ms after load; fills only a hollow that was never filled and holds
                // nothing, then starts the countdown from the current day.
                api.World.RegisterCallback(dt =>
                {
                    if (!hasGeneratedLoot && InventoryIsEmpty())
                    {
                        DoRefill();
                        int RestockDayInterval = obvivikModSystem.Config.RestockDayInterval;
                        hasGeneratedLoot = true;

                        double currentDay = Api.World.Calendar.TotalDays;
                        refillStartDay = currentDay;
                        refillFinalDay = refillStartDay + RestockDayInterval;

                        // Marks the block entity dirty so the new refill fields are saved and
                        // sent.
                        MarkDirty();
                    }
                }, 100);

                //Delayed gametick listener
                api.World.RegisterCallback(dt =>
                {
                    // Ticks every 2000 ms; registering it from a 50 ms callback means it starts
                    // after base.Initialize below has run.
                    RegisterGameTickListener(OnGameTick, 2000, 0);
                }, 50);

            }
            
            base.Initialize(api);

            if (api.Side == EnumAppSide.Client)
            {
                UpdateVisualState();
            }
        }


    

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {

            // The inventory must exist before base.FromTreeAttributes at the end reads stored
            // contents into it.
            if (this.inventory == null)
            {

                // forBlockId, written by ToTreeAttributes, lets the inventory be sized from the
                // saved block's attributes even when Block is not yet set.
                if (tree.HasAttribute("forBlockId"))
                {
                    InitInventory(worldForResolving.GetBlock((ushort)tree.GetInt("forBlockId", 0)));
                }
                else
                {

                    // 0.5.4 fix: Initial creation of the block first calls FromTreeAttributes() with no data
                    if (tree.GetTreeAttribute("inventory").GetInt("qslots", 0) == 8)
                    {
                        // Presume it's a basket
                        this.quantitySlots = 8;
                        this.inventoryClassName = "basket";
                        this.dialogTitleLangCode = "basketcontents";
                    }
                    // Without a block the inventory keeps the field defaults, except that a saved
                    // qslots of exactly 8 has already switched size, class name and title to the
                    // basket values.
                    InitInventory(null);
                }
            }

            // Missing keys read as 0, which OnGameTick treats as no countdown yet and restarts
            // from the current day.
            refillStartDay = tree.GetDouble("refillStartDay", 0);
            refillFinalDay = tree.GetDouble("refillFinalDay", 0);

            hasGeneratedLoot = tree.GetBool("hasGeneratedLoot", false);

            // Called last so the stored contents land in the inventory built above.
            base.FromTreeAttributes(tree, worldForResolving);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {

            base.ToTreeAttributes(tree);

            if (Block != null)
            {
                // Saved so FromTreeAttributes can rebuild the inventory with this block's
                // attributes.
                tree.SetInt("forBlockId", Block.BlockId);
            }

            tree.SetDouble("refillStartDay", refillStartDay);
            tree.SetDouble("refillFinalDay", refillFinalDay);
            tree.SetBool("hasGeneratedLoot", hasGeneratedLoot);
        }



        void InitInventory(Block Block)
        {
            // Block attributes override the field defaults; a null block or one without attributes
            // keeps them unchanged.
            if (Block?.Attributes != null)
            {
                inventoryClassName = Block.Attributes["inventoryClassName"].AsString(inventoryClassName);
                dialogTitleLangCode = Block.Attributes["dialogTitleLangCode"].AsString(dialogTitleLangCode);
                quantitySlots = Block.Attributes["quantitySlots"].AsInt(quantitySlots);
                retrieveOnly = Block.Attributes["retrieveOnly"].AsBool(false);
            }
                
          
            // Every slot of this inventory refuses inserted stacks, whatever retrieveOnly says;
            // the inventory id is passed as null.
            inventory = new InventoryRetrieveOnly(quantitySlots, null, Api);

            // Optional per-block spoil and transition speed multipliers, read as enum-keyed
            // dictionaries.
            if (Block?.Attributes?["spoilSpeedMulByFoodCat"].Exists == true)
            {
                inventory.PerishableFactorByFoodCategory = Block.Attributes["spoilSpeedMulByFoodCat"].AsObject<Dictionary<EnumFoodCategory, float>>();
            }
            if (Block?.Attributes?["transitionSpeedMul"].Exists == true)
            {
                inventory.TransitionableSpeedMulByType = Block.Attributes["transitionSpeedMul"].AsObject<Dictionary<EnumTransitionType, float>>();
            }

            // Wires the lock, countdown and block-variant logic to inventory events.
            inventory.OnInventoryClosed += OnInvClosed;
            inventory.OnInventoryOpened += OnInvOpened;
            inventory.SlotModified += OnSlotModified;
        }



        private void OnSlotModified(int slot)
        {

            // Marks the chunk modified so the changed contents are saved with it.
            Api.World.BlockAccessor.GetChunkAtBlockPos(Pos)?.MarkModified();

            // On the server, an inventory that just became empty restarts the countdown: emptied
            // on day 20.2 with interval 5, the refill is due on day 25.2.
            if (Api.Side == EnumAppSide.Server && InventoryIsEmpty())
            {
                int RestockDayInterval = obvivikModSystem.Config.RestockDayInterval;
                double currentDay = Api.World.Calendar.TotalDays;
                refillStartDay = currentDay;
                refillFinalDay = refillStartDay + RestockDayInterval;

                MarkDirty();
            }

            UpdateVisualState();
        }
        

        protected virtual void OnInvOpened(IPlayer player)
        {
            // Creative players may put items in; everyone else is locked out when retrieveOnly is
            // set.
            inventory.PutLocked = retrieveOnly && player.WorldData.CurrentGameMode != EnumGameMode.Creative;
        }

        protected void OnInvClosed(IPlayer player)
        {
            // Restores the default lock once the player is done, whatever game mode they had.
            inventory.PutLocked = retrieveOnly;

            if (invDialog != null)
            {
                invDialog.Dispose();
                invDialog = null;
            }

            // Starts the countdown on close too, in case it was never set for an empty stash.
            if (Api.Side == EnumAppSide.Server && InventoryIsEmpty() && refillStartDay == 0)
            {
                int RestockDayInterval = obvivikModSystem.Config.RestockDayInterval;
                double currentDay = Api.World.Calendar.TotalDays;
                refillStartDay = currentDay;
                refillFinalDay = refillStartDay + RestockDayInterval;

                MarkDirty();
            }
            UpdateVisualState();
        }

        public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
        {

            if (Api.World is IServerWorldAccessor)
            {
                // Server only: sends the player a packet to open a BlockEntityInventory dialog
                // with the translated title and 4 columns, then opens the inventory for them; the
                // click is always consumed.
                byte[] packet = BlockEntityContainerOpen.ToBytes("BlockEntityInventory", Lang.Get(dialogTitleLangCode), (byte)4, inventory);
                ((ICoreServerAPI)Api).Network.SendBlockEntityPacket((IServerPlayer)byPlayer, Pos, 5000, packet);
                byPlayer.InventoryManager.OpenInventory(inventory);
            }
            return true;

        }


        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            // Base block info appears only for retrieve-only containers.
            if (retrieveOnly)
            {
                base.GetBlockInfo(forPlayer, dsc);
            }
        }

        private void OnGameTick(float dt)
        {

            double currentDay = Api.World.Calendar.TotalDays;
            // A zero start day only starts the countdown, so the first check after load never
            // refills on the same tick.
            if (refillStartDay == 0)
            {
                int RestockDayInterval = obvivikModSystem.Config.RestockDayInterval;
                refillStartDay = currentDay;
                refillFinalDay = refillStartDay + RestockDayInterval;
                MarkDirty();
                return;
            }

            // Refills only when due and empty; a partly looted hollow waits until it is emptied,
            // and emptying it restarts the countdown in OnSlotModified.
            if (Api.Side == EnumAppSide.Server &&
                currentDay >= refillFinalDay && InventoryIsEmpty())
            {
                DoRefill();
                int RestockDayInterval = obvivikModSystem.Config.RestockDayInterval;
                refillStartDay = currentDay;
                refillFinalDay = refillStartDay + RestockDayInterval;
                MarkDirty();
            }
        }

        /// <summary>
        /// Adds each stack from one loot roll to the first empty slot, then updates the block
        /// variant.
        /// </summary>
        private void DoRefill()
        {
            if (inventory == null) return;

            var loot = lootTable.GetLoot(Api);
            foreach (var stack in loot)
            {
                // With no free slot left, a stack is discarded.
                InsertStackIntoInventory(stack);
            }
            Api.World.Logger.Notification($"ObviVik: Chest at {Pos} refilled.");
            UpdateVisualState();
        }


        private void InsertStackIntoInventory(ItemStack stack)
        {
            for (int i = 0; i < inventory.Count; i++)
            {
                if (inventory[i].Empty)
                {
                    // Each slot gets its own copy of the rolled stack.
                    inventory[i].Itemstack = stack.Clone();
                    inventory[i].MarkDirty();
                    break;
                }
            }
        }

        /// <summary>
        /// True when no slot holds anything; a zero-slot inventory also counts as empty.
        /// </summary>
        private bool InventoryIsEmpty()
        {
            for (int i = 0; i < inventory.Count; i++)
            {
                if (!inventory[i].Empty) return false;
            }
            return true;
        }

        private void UpdateVisualState()
        {
            // Returns early before Api is set or the inventory exists, and on any side but the
            // server.
            if (Api == null || inventory == null) return;

            if (Api.Side != EnumAppSide.Server)
            {
                return;
            }

            // Split last part of block code after last
            string direction = Block.Code.Path.Split('-').Last();

            // For example, path standardhollowchestfilled-east gives direction east, and an empty
            // inventory maps it to standardhollowchest-east.
            string basechestCode = InventoryIsEmpty()
                ? "standardhollowchest-" + direction
                : "standardhollowchestfilled-" + direction;

            // Try to find the corresponding block
            Block expectedBlock = Api.World.GetBlock(new AssetLocation("obvivik", basechestCode));
            // Exchanging only on a different id avoids rewriting the block on every slot change;
            // ExchangeBlock keeps the block entity, so contents and timers survive the swap.
            if (expectedBlock != null && expectedBlock.BlockId != Block.BlockId)
            {
                Api.World.BlockAccessor.ExchangeBlock(expectedBlock.BlockId, Pos);
                Api.World.BlockAccessor.MarkBlockDirty(Pos);
            }
        }

        /// <summary>
        /// Inventory whose every slot is a SlotRetrieveOnly.
        /// </summary>
        public class InventoryRetrieveOnly : InventoryGeneric
        {
            public InventoryRetrieveOnly(int quantitySlots, string invId, ICoreAPI api) : base(quantitySlots, invId, api)
            {

            }

            protected override ItemSlot NewSlot(int slotId)
            {
                return new SlotRetrieveOnly(this);
            }
        }

        public class SlotRetrieveOnly : ItemSlot
        {
            public SlotRetrieveOnly(InventoryBase inventory) : base(inventory)
            {
            }

            /// <summary>
            /// Refusing every source slot stops items being moved in through slot transfers;
            /// setting Itemstack directly, as refills do, still works.
            /// </summary>
            public override bool CanHold(ItemSlot sourceSlot)
            {
                return false;
            }

            public override bool CanTake()
            {
                return true;
            }
        }



    }
}
