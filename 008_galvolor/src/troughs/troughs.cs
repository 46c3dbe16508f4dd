/*
 * Runs a trough's interaction cycle by swapping blocks in the galvolor domain. An empty trough
 * takes soil and becomes the dirt state, and a dirt trough takes mushroom spores of a species
 * allowed for its shape and becomes spored. A grown trough cut with a knife returns to spored
 * while dropping mushrooms. Each swap keeps a wall trough's side variant, and the soil and spore
 * swaps use one held item. The trough's block entity, read before the swap, records the soil and
 * spore codes; the harvest reads the spore code back and calls SetGrowthDays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace galvolor.src.troughs;
public class troughs : Block
{
    /// <summary>
    /// Target block path for the swap, written and read within one interaction; it lives on the
    /// block instance shared by every trough of this type, not per position.
    /// </summary>
    public string replacementtrough;
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        Block useBlock = world.BlockAccessor.GetBlock(blockSel.Position);
        BlockPos pos = blockSel.Position;
        BlockEntity beActual = world.BlockAccessor.GetBlockEntity(pos);
        // byPlayer and the slot may be null; with an empty hand heldStack is null, which leaves
        // both held flags false.
        ItemSlot activeSlot = byPlayer?.InventoryManager.ActiveHotbarSlot;
        ItemStack heldStack = activeSlot?.Itemstack;

        string blockPath = useBlock.Code.Path;
        // States are told apart only by block code path in the galvolor domain; wall troughs carry
        // their side as the middle code part, for example wtrough-north-dirt.
        bool isWallTroughEmpty = useBlock.Code.Domain == "galvolor" && blockPath.StartsWith("wtrough-") && blockPath.EndsWith("-empty");
        bool isGroundTroughEmpty = useBlock.Code.Domain == "galvolor" && blockPath == "gtrough-empty";
        bool isWallTroughDirt = useBlock.Code.Domain == "galvolor" && blockPath.StartsWith("wtrough-") && blockPath.EndsWith("-dirt");
        bool isGroundTroughDirt = useBlock.Code.Domain == "galvolor" && blockPath == "gtrough-dirt";
        bool isWallTroughSpored = useBlock.Code.Domain == "galvolor" && blockPath.StartsWith("wtrough") && blockPath.EndsWith("-spored");
        bool isGroundTroughSpored = useBlock.Code.Domain == "galvolor" && blockPath == "gtrough-spored";
        bool isWallTroughGrown = useBlock.Code.Domain == "galvolor" && blockPath.StartsWith("wtroughgrown");
        bool isGroundTroughGrown = useBlock.Code.Domain == "galvolor" && blockPath.StartsWith("gtroughgrown");
        // Soil is recognised by the first code part of a held block (soil-…), and spores by a held
        // item whose first code part is mushroomspores.
        bool heldIsSoil = heldStack?.Block?.FirstCodePart(0) == "soil";
        bool heldIsSpores = heldStack?.Item?.FirstCodePart(0) == "mushroomspores";

        // Soil on an empty trough: wtrough-north-empty becomes wtrough-north-dirt, and
        // gtrough-empty becomes gtrough-dirt.
        if ((isWallTroughEmpty || isGroundTroughEmpty) && heldIsSoil)
        {
            string emptyPart = useBlock?.Code?.FirstCodePart();
            if (emptyPart == "wtrough")
                this.replacementtrough = "wtrough-" + useBlock.Variant["side"] + "-dirt";
            else if (emptyPart == "gtrough")
                this.replacementtrough = "gtrough-dirt";
            else
                api.Logger.Notification("SporewrightExpandedGrowth: Failed to swap dirt to spore trough");

            // If the target code is unknown, nothing is swapped or consumed, yet the interaction
            // still counts as handled.
            Block newBlock1 = world.GetBlock(new AssetLocation("galvolor:" + replacementtrough));
            if (newBlock1 != null)
            {
                world.BlockAccessor.ExchangeBlock(newBlock1.BlockId, blockSel.Position);
                activeSlot?.TakeOut(1);
                activeSlot?.MarkDirty();
                world.BlockAccessor.MarkBlockDirty(pos, null);
                // heldStack was captured before TakeOut, so its code path is still read even if
                // the slot has just emptied; the full block path is stored, not only the soil
                // type.
                string? soil = heldStack?.Block?.Code?.Path;
                if (beActual is troughsBE tr1)
                    tr1.SetSoil(soil);
            }

            return true;
        }

        // Spores on a dirt trough. On success this branch does not return early and ends at the
        // final return true.
        if ((isWallTroughDirt || isGroundTroughDirt) && heldIsSpores)
        {
            Block currentBlock = world.BlockAccessor.GetBlock(pos);
            string dirtPart = useBlock?.Code?.FirstCodePart();
            if (dirtPart == "wtrough")
                this.replacementtrough = "wtrough-" + useBlock.Variant["side"] + "-spored";
            else if (dirtPart == "gtrough")
                this.replacementtrough = "gtrough-spored";
            else
                api.Logger.Notification("SporewrightExpandedGrowth: Failed to swap dirt to spore trough");
            // Strips the item prefix to leave the species, so mushroomspores-shiitake gives
            // shiitake, the form the species sets below hold.
            string type = heldStack.Item.Code.Path.Substring("mushroomspores-".Length);

            bool isWallTrough = useBlock.Code.Path.StartsWith("wtrough");
            bool isGroundTrough = useBlock.Code.Path.StartsWith("gtrough");
            
            // && binds tighter than ||, so each shape is checked only against its own set:
            // shiitake passes a wall trough but not a ground trough. A mismatch returns before
            // anything is swapped or consumed.
            if (isWallTrough && !WallTroughSpores.Contains(type) || isGroundTrough && !GroundTroughSpores.Contains(type))
                return true;//Fail the trough needs to match the spore type placed.

            Block newBlock2 = world.GetBlock(new AssetLocation("galvolor:" + replacementtrough));
            if (newBlock2 != null)
            {
                world.BlockAccessor.ExchangeBlock(newBlock2.BlockId, blockSel.Position);
                activeSlot?.TakeOut(1);
                activeSlot?.MarkDirty();
                world.BlockAccessor.MarkBlockDirty(pos, null);
                // Stores the full item path, such as mushroomspores-shiitake; the harvest branch
                // strips that prefix off again, so both places rely on this format.
                string? spore = heldStack?.Item?.Code?.Path;
                if (beActual is troughsBE tr)
                    tr.SetSpore(spore);
            }
        }
        else if (isGroundTroughGrown || isWallTroughGrown)
        {
            // Only a knife harvests. Any other held thing, or an empty hand whose Tool is null,
            // falls back to the default block interaction.
            if (heldStack?.Collectible?.Tool != EnumTool.Knife)
                return base.OnBlockInteractStart(world, byPlayer, blockSel);

            // With no block entity or no recorded spore code there is nothing to drop, so the
            // click is consumed with no change.
            if (beActual is not troughsBE troughEntity || string.IsNullOrEmpty(troughEntity.SporeType)) return true;

            string sporeType1 = troughEntity.SporeType.Substring("mushroomspores-".Length);

            bool isWallTrough = useBlock.Code.Path.StartsWith("wtrough");
            // Mushrooms come from the game domain: a wall trough with shiitake drops
            // mushroom-shiitake-normal-north, and a ground trough with chanterelle drops
            // mushroom-chanterelle-normal.
            string dropType = isWallTrough
                ? "mushroom-" + sporeType1 + "-normal-north"
                : "mushroom-" + sporeType1 + "-normal";
            api.Logger.Notification("Mushroom Drop: " + dropType);
            Block? dropBlock = world.GetBlock(new AssetLocation("game", dropType));
            // An unknown mushroom code ends the harvest before the reset, so the trough stays
            // grown.
            if (dropBlock == null) return true;



            // Three mushrooms per harvest; the loop below spawns them one at a time so each gets
            // its own offset.
            ItemStack dropStack = new ItemStack(dropBlock, 3);
            
            string grownPart = useBlock?.Code?.FirstCodePart();
            // Grown codes map back to spored ones: wtroughgrown with side north returns to
            // wtrough-north-spored.
            if (grownPart == "wtroughgrown")
                this.replacementtrough = "wtrough-" + useBlock.Variant["side"] + "-spored";
            else if (grownPart == "gtroughgrown")
                this.replacementtrough = "gtrough-spored";
            else
                api.Logger.Notification("SporewrightExpandedGrowth: Failed to swap dirt to spore trough");
            Block newBlock = world.GetBlock(new AssetLocation("galvolor:" + replacementtrough));
            if (newBlock != null)
            {
                world.BlockAccessor.ExchangeBlock(newBlock.BlockId, blockSel.Position);
                // A harvest takes no item, so the knife stays in the slot.
                activeSlot?.MarkDirty();
                world.BlockAccessor.MarkBlockDirty(pos, null);

                // troughEntity is the entity read before the exchange; SetGrowthDays runs only if
                // the spored block was found.
                troughEntity.SetGrowthDays();
            }
            int stackSize = dropStack.StackSize;
            for (int i = 0; i < stackSize; i++)
            {
                ItemStack singleDrop = dropStack.Clone();
                singleDrop.StackSize = 1;

                if (isWallTrough)
                {
                    // Wall trough — pick up the side variant from the block
                    BlockPos troughPos = pos;
                    // Read after the exchange, so the side comes from whichever block now stands
                    // here; grown and spored wall troughs both carry it.
                    string side = world.BlockAccessor.GetBlock(troughPos).Variant["side"];

                    Vec3d spawnPos = pos.ToVec3d().Add(0.5 , 0.5 , 0.5);
                    double randomOffset = 0.35;
                    // Each horizontal axis gets a uniform offset in [-0.35, 0.35) from the block
                    // centre.
                    spawnPos.X += world.Rand.NextDouble() * 2 * randomOffset - randomOffset;
                    spawnPos.Z += world.Rand.NextDouble() * 2 * randomOffset - randomOffset;
                    // The side names the wall, and the shift moves drops away from it. For north,
                    // Z ends in [0.5, 1.2) from the block corner: centre 0.5, plus an offset in
                    // [-0.35, 0.35), plus 0.35. Drops can therefore land just inside the next
                    // cell.
                    switch (side) {
                        case "north":
                            spawnPos.Z += randomOffset;
                            break;
                        case "south":
                            spawnPos.Z -= randomOffset;
                            break;
                        case "west":
                            spawnPos.X += randomOffset;
                            break;
                        case "east":
                            spawnPos.X -= randomOffset;
                            break;
                    }
                    world.SpawnItemEntity(singleDrop, spawnPos);
                }
                else if (isGroundTroughGrown)
                {
                    // Ground drops spawn 1.1 above the block's base, with a smaller ±0.15 spread
                    // around the centre.
                    Vec3d spawnPos = pos.ToVec3d().Add(0.5, 1.1, 0.5);
                    double randomOffset = 0.15;
                    spawnPos.X += world.Rand.NextDouble() * 2 * randomOffset - randomOffset;
                    spawnPos.Z += world.Rand.NextDouble() * 2 * randomOffset - randomOffset;
                    world.SpawnItemEntity(singleDrop, spawnPos);
                }
            }

            // Separately from the mushrooms, one spore item drops when NextDouble falls below 0.1.
            double chance = 0.1; // 10% chance for spores to drop
            if (world.Rand.NextDouble() < chance)
            {
                // Built from the stripped species, for example galvolor:mushroomspores-shiitake;
                // if no such item exists, no spore drops.
                string sporecode = "galvolor:mushroomspores-" + sporeType1;
                Item? sporeItem = world.GetItem(new AssetLocation(sporecode));

                if (sporeItem != null)
                {
                    // The spore uses the same spawn rules as the mushrooms of its trough shape.
                    if (isGroundTroughGrown)
                    {
                        // Place the spore item at the center of the trough
                        Vec3d spawnPos = pos.ToVec3d().Add(0.5, 1.1, 0.5);

                        // Add slight random offset so it doesn’t land on the drops
                        double randomOffset = 0.15;
                        spawnPos.X += world.Rand.NextDouble() * 2 * randomOffset - randomOffset; //Value can be negative
                        spawnPos.Z += world.Rand.NextDouble() * 2 * randomOffset - randomOffset; //Value can be negative

                        ItemStack singleSpore = new ItemStack(sporeItem, 1);
                        world.SpawnItemEntity(singleSpore, spawnPos);
                    }
                    else if (isWallTrough)
                    {
                        string side = world.BlockAccessor.GetBlock(pos).Variant["side"];

                        Vec3d spawnPos = pos.ToVec3d().Add(0.5, 0.5, 0.5);
                        double randomOffset = 0.35;
                        spawnPos.X += world.Rand.NextDouble() * 2 * randomOffset - randomOffset;
                        spawnPos.Z += world.Rand.NextDouble() * 2 * randomOffset - randomOffset;
                        switch (side)
                        {
                            case "north":
                                spawnPos.Z += randomOffset;
                                break;
                            case "south":
                                spawnPos.Z -= randomOffset;
                                break;
                            case "west":
                                spawnPos.X += randomOffset;
                                break;
                            case "east":
                                spawnPos.X -= randomOffset;
                                break;
                        }
                        ItemStack singleSpore = new ItemStack(sporeItem, 1);
                        world.SpawnItemEntity(singleSpore, spawnPos);
                    }
                }
            }
        }
        return true;
    }
    /// <summary>
    /// Species, without the mushroomspores- prefix, that a ground trough accepts when spores are
    /// applied to its dirt state.
    /// </summary>
    private static readonly HashSet<string> GroundTroughSpores = [
        "almondmushroom",
        "bitterbolete",
        "blacktrumpet",
        "chanterelle",
        "commonmorel",
        "deathcap",
        "devilbolete",
        "devilstooth",
        "earthball",
        "elfinsaddle",
        "fieldmushroom",
        "flyagaric",
        "greencrackedrussula",
        "indigomilkcap",
        "jackolantern",
        "kingbolete",
        "lobster",
        "orangeoakbolete",
        "puffball",
        "paddystraw",
        "saffronmilkcap",
        "golddropmilkcap",
        "redwinecap",
        "violetwebcap",
        "witchhat",
        "honeymushroom",
        "bluemeanie",
        "foolsconecap",
        "goldcap",
        "libertycap",
        "sickener",
        "wavycap",
        "laughingjim",
        "aniseedfunnel",
        "aspenbolete",
        "birchbolete",
        "blewit",
        "bluechanterelle",
        "candycap",
        "coccora",
        "desertshaggymane",
        "destroyingangel",
        "dyerspolypore",
        "falseearthstar",
        "flattoppedclubcoral",
        "friedchickenmushroom",
        "greenearthtongue",
        "hawkwing",
        "hedgehogmushroom",
        "matsutake",
        "northernreddye",
        "parasol",
        "purplefairyclub",
        "queenbolete",
        "questionablestropharia",
        "redramaria",
        "shaggymane",
        "shrimpmushroom",
        "slipperyjack",
        "stinkhorn",
        "sulfurtuft",
        "winterchanterelle",
        "yellowramaria",
        "yellowstainer"];
    /// <summary>
    /// Species that a wall trough accepts; a species in neither set cannot be planted in any
    /// trough.
    /// </summary>
    private static readonly HashSet<string> WallTroughSpores = [
        "beardedtooth",
        "chickenofthewoods",
        "deerear",
        "dryadsaddle",
        "funeralbell",
        "livermushroom",
        "pinkbonnet",
        "pinkoyster",
        "reishi",
        "shiitake",
        "tinderhoof",
        "whiteoyster",
        "artistsconk",
        "beefsteakfungus",
        "redbeltedconk",
        "turkeytail",
        "westernvarnishedconk"];
}
