/*
 * Advances a burlap sack block to its next stage when the player uses it with the matching item,
 * and returns the stored soil when the sack is broken. The stages go from empty to dirt (any of
 * four soil blocks), then compost-fertilized, then bonemeal-fertilized, then a tree-specific
 * sapling sack chosen by the held seed. Each step swaps in a block with the same facing suffix and
 * takes one item from the hand. The first step writes the soil code to the block entity, and each
 * later step copies the entity's soil, final soil and growth days before the swap and writes them
 * into the new entity through a delayed callback.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using System.Collections.Generic;
using System.Linq;
using dorvetro.src.treegrowth.sackedsaplings;

namespace dorvetro.src.treegrowth.burlapsack
{
    class burlapsack : Block
    {

        /// <summary>
        /// Each stage test needs both a block code prefix and a held item, so at most one branch
        /// runs. A branch returns true once the block is swapped. Any other case, or a target block
        /// code that does not resolve, falls through to the base behaviour.
        /// </summary>
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            //Burlapsackbase
            Dictionary<string, string> saplingMap = new Dictionary<string, string>
            {
                { "treeseed-oak", "oaksack" },
                { "treeseed-walnut", "walnutsack" },
                { "treeseed-ebony", "ebonysack" },
                { "treeseed-crimsonkingmaple", "crimsonkingmaplesack" },
                { "treeseed-maple", "maplesack" },
                { "treeseed-purpleheart", "purpleheartsack" },
                { "treeseed-kapok", "kapoksack" },
                { "treeseed-larch", "larchsack" },
                { "treeseed-pine", "pinesack" },
                { "treeseed-redwood", "redwoodsack" },
                { "treeseed-acacia", "acaciasack" },
                { "treeseed-baldcypress", "baldcypresssack" },

                
            };
            var block = world.BlockAccessor.GetBlock(blockSel.Position);
            var held = byPlayer.InventoryManager.ActiveHotbarSlot;
            var heldItem = held?.Itemstack;
            // Seeds are held as items, so this is an item code path such as "treeseed-oak",
            // matched against the saplingMap keys in the last stage; it stays null when the hand
            // is empty or holds a block.
            string heldBlockType = heldItem?.Item?.Code?.Path;


            // Soil to Dirt (When Mixed)
            if (block != null && block.Code.ToString().StartsWith("dorvetro:burlapsackempty-") &&
                (
                    heldItem?.Block?.Code?.Path == "soil-medium-none" ||
                    heldItem?.Block?.Code?.Path == "soil-low-none" ||
                    heldItem?.Block?.Code?.Path == "soil-compost-none" ||
                    heldItem?.Block?.Code?.Path == "soil-high-none"
                ))
            {

                var pos = blockSel.Position;

                var existingBlock = world.BlockAccessor.GetBlock(pos);

                // The facing is the last dash-separated part of the path, so
                // "burlapsackempty-north" gives "north" and the new block keeps the old
                // orientation; "north" is used only when the path is null.
                var variant = existingBlock?.Code?.Path?.Split('-')?.Last() ?? "north";
                // Swap block to dirt with matching variant

                string Sfertilizer = $"dorvetro:burlapsackdirt-{variant}";

                var newBlock = world.GetBlock(new AssetLocation(Sfertilizer));

                // When no block is registered under that code, the sack is left as is and the held
                // soil is not used.
                if (newBlock == null) return base.OnBlockInteractStart(world, byPlayer, blockSel);

                // Full code path of the soil block, such as "soil-medium-none", kept so that
                // breaking the sack can give back the same soil.
                string soilType = heldItem?.Block?.Code?.Path;

                world.BlockAccessor.SetBlock(newBlock.BlockId, blockSel.Position);
                // The condition above only matches a held stack, so held is not null here; one
                // item is removed and MarkDirty syncs the slot.
                held.TakeOut(1);
                held.MarkDirty();

                // Notify the client-side renderer that the soil texture changed
                world.BlockAccessor.MarkBlockDirty(pos, null);

                // Set the soil on BlockEntity
                var be = world.BlockAccessor.GetBlockEntity(pos) as baseburlapsackBE;
                if (be != null)
                {
                    
                    // The soil is set right away on the new block's entity, whereas the later
                    // stages restore their data through a delayed callback.
                    be.SetSoil(soilType);
                    api.World.Logger.Notification("SELTETIA-ExpandedGrwoth: Soil type set!");

                }

                return true;
            }

            // Compost to Fertilizer (When Mixed)
            if (block != null && block.Code.ToString().StartsWith("dorvetro:burlapsackdirt-") &&
                (
                    heldItem?.Item?.Code?.Path == "compost"
                ))
            {

                var pos = blockSel.Position;

                var existingBlock = world.BlockAccessor.GetBlock(pos);

                // Same suffix rule as the soil stage, so "burlapsackdirt-east" keeps "east".
                var variant = existingBlock?.Code?.Path?.Split('-')?.Last() ?? "north";
                // Swap block to fertilized dirt with matching variant

                string Sdirt = $"dorvetro:burlapsackdirtfert-{variant}";

                var newDirtBlock = world.GetBlock(new AssetLocation(Sdirt));



               

                // Delay
                int delayTicks = 30;

                // Capture data
                string savedSoil = null;
                string savedSoilFinal = null;
                int savedDays = -1;

                // Read before SetBlock, which replaces the block and its entity. When no sack
                // entity is found, the soils stay null and savedDays stays -1, and those values
                // are written back as they are.
                var preBE = world.BlockAccessor.GetBlockEntity(pos) as baseburlapsackBE;
                if (preBE != null)
                {
                    savedSoil = preBE.soilType;
                    savedSoilFinal = preBE.soilTypeFinal;
                    savedDays = preBE.growthDays;
                }

                // Checked after the capture but before any change, so a missing block code leaves
                // both the sack and the held compost untouched.
                if (newDirtBlock == null) return base.OnBlockInteractStart(world, byPlayer, blockSel);
                world.BlockAccessor.SetBlock(newDirtBlock.BlockId, blockSel.Position);
                held.TakeOut(1);
                held.MarkDirty();

                // Notify the client-side renderer that the soil texture changed
                world.BlockAccessor.MarkBlockDirty(pos, null);

                // Restore BE data after delay
                world.RegisterCallback(_ =>
                {
                    // Runs after the delay of 30 passed to RegisterCallback and looks the entity
                    // up again at pos, because preBE belonged to the replaced block; if no sack
                    // entity is there, the saved values are dropped.
                    var restoredBE = world.BlockAccessor.GetBlockEntity(pos) as baseburlapsackBE;
                    if (restoredBE != null)
                    {
                        restoredBE.soilType = savedSoil;
                        restoredBE.growthDays = savedDays;
                        restoredBE.soilTypeFinal = savedSoilFinal;
                    }
                }, delayTicks);

                return true;

            }

            //Bonemeal to Fertilizer(2)
            if (block != null && block.Code.ToString().StartsWith("dorvetro:burlapsackdirtfert-") &&
                (
                    heldItem?.Item?.Code?.Path == "bonemeal"
                ))
            {

                var pos = blockSel.Position;

                var existingBlock = world.BlockAccessor.GetBlock(pos);

                var variant = existingBlock?.Code?.Path?.Split('-')?.Last() ?? "north";
                // Swap block to bonemeal-fertilized dirt with matching variant

                string Sdirtfert = $"dorvetro:burlapsackdirtfertbone-{variant}";

                var newDirtFertBlock = world.GetBlock(new AssetLocation(Sdirtfert));


                // Delay
                int delayTicks = 30;

                // Capture data
                string savedSoil = null;
                string savedSoilFinal = null;
                int savedDays = -1;

                // Same capture as in the compost stage, which carries the soil set in the first
                // stage forward through each swap.
                var preBE = world.BlockAccessor.GetBlockEntity(pos) as baseburlapsackBE;
                if (preBE != null)
                {
                    savedSoil = preBE.soilType;
                    savedSoilFinal = preBE.soilTypeFinal;
                    savedDays = preBE.growthDays;
                }

                // As with compost, the bonemeal is consumed only after the new block code
                // resolves.
                if (newDirtFertBlock == null) return base.OnBlockInteractStart(world, byPlayer, blockSel);
                world.BlockAccessor.SetBlock(newDirtFertBlock.BlockId, blockSel.Position);
                held.TakeOut(1);
                held.MarkDirty();

                // Notify the client-side renderer that the soil texture changed
                world.BlockAccessor.MarkBlockDirty(pos, null);


                // Restore BE data after delay
                world.RegisterCallback(_ =>
                {
                    // Fetched fresh at pos for the same reason as in the compost stage, since the
                    // captured preBE belongs to the block that was replaced.
                    var restoredBE = world.BlockAccessor.GetBlockEntity(pos) as baseburlapsackBE;
                    if (restoredBE != null)
                    {
                        restoredBE.soilType = savedSoil;
                        restoredBE.growthDays = savedDays;
                        restoredBE.soilTypeFinal = savedSoilFinal;
                    }
                }, delayTicks);




                return true;

            }

            //Seed Planting
            if (block != null && block.Code.ToString().StartsWith("dorvetro:burlapsackdirtfertbone-") && heldBlockType != null && saplingMap.ContainsKey(heldBlockType))
            {

                var pos = blockSel.Position;

                var existingBlock = world.BlockAccessor.GetBlock(pos);

                // Keeps the facing of the bonemeal sack for the sapling sack.
                var variant = existingBlock?.Code?.Path?.Split('-')?.Last() ?? "north";
                // Swap block to sapling sack with matching variant

                string newBlockName = $"dorvetro:{saplingMap[heldBlockType]}-{variant}";



                

                // The sack block name comes from the map, for example "treeseed-oak" with "north"
                // gives "dorvetro:oaksack-north".
                var newBlock = world.GetBlock(new AssetLocation(newBlockName));

                // Delay
                int delayTicks = 30;

                // Capture data
                string savedSoil = null;
                string savedSoilFinal = null;
                int savedDays = -1;

                // Values captured here are what the sapling sack starts with, including the soil
                // chosen in the first stage.
                var preBE = world.BlockAccessor.GetBlockEntity(pos) as baseburlapsackBE;
                if (preBE != null)
                {
                    savedSoil = preBE.soilType;
                    savedSoilFinal = preBE.soilTypeFinal;
                    savedDays = preBE.growthDays;
                }

                // If no sack block is registered for this seed, nothing changes and control
                // reaches the base call at the end.
                if (newBlock != null)
                {
                    world.BlockAccessor.SetBlock(newBlock.BlockId, pos);
                    held.TakeOut(1);
                    held.MarkDirty();
                    // Notify the client-side renderer that the soil texture changed
                    world.BlockAccessor.MarkBlockDirty(pos, null);

                    // Restore BE data after delay
                    world.RegisterCallback(_ =>
                    {
                        // Here the new entity is looked up as saplingsackedbase rather than
                        // baseburlapsackBE, and it receives the same three values.
                        var restoredBE = world.BlockAccessor.GetBlockEntity(pos) as saplingsackedbase;
                        if (restoredBE != null)
                        {
                            restoredBE.soilType = savedSoil;
                            restoredBE.growthDays = savedDays;
                            restoredBE.soilTypeFinal = savedSoilFinal;
                        }
                    }, delayTicks);

                    return true;
                }
            }

            // Reached when no stage matched, for example an empty sack used with compost, or a
            // dirt sack used with bonemeal.
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }

        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
        {

            // Clients only run the base break; the soil drop below happens on the server alone.
            if (world.Side != EnumAppSide.Server)
            {
                base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
                return;
            }

            // Get the soil type BEFORE breaking the block
            var be = world.BlockAccessor.GetBlockEntity(pos);
            // The soil code must be read before base.OnBlockBroken removes the block and its
            // entity. It stays null for a sack that never received soil, in which case no extra
            // drop happens.
            string soilType = null;

            if (be is baseburlapsackBE soilBE)
            {
                soilType =  soilBE.soilType; //Store baseburlap.soilType to soilType string.
            }
            
            base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);

            // Spawn the soil item if it exists
            if (soilType != null)
            {
                // The stored path has no domain, so AssetLocation resolves it in the default game
                // domain, such as "soil-medium-none". One block of that soil is spawned at the
                // block centre, in addition to whatever the base break dropped.
                var soilBlock = world.GetBlock(new AssetLocation(soilType));
                if (soilBlock != null)
                {
                    world.SpawnItemEntity(new ItemStack(soilBlock, 1), pos.ToVec3d().Add(0.5, 0.5, 0.5), null);
                }
            }
        }

    }
}
