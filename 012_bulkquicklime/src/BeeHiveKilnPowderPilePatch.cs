/*
 * Extends the beehive kiln's ground-storage heat update so that powder piles standing in the kiln
 * also heat up, fire and turn into their cooked output, on the server only. After the original
 * method runs, the postfix reads the kiln's private column positions and open-door count by
 * reflection, then walks up to nine columns and passes each pile in the three layers above a base
 * to ProcessPile. ProcessPile raises the temperature, adds fired time to the stack's
 * hoursHeatReceived attribute and hands a finished stack to ConvertPileItemToBurned. A second pass
 * over the same columns then merges the quicklime piles of each column into contiguous,
 * bottom-filled piles.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace bulkquicklime;

/// <summary>
/// The target method is supplied by TargetMethod below rather than by this attribute.
/// </summary>
[HarmonyPatch]
public static class BeeHiveKilnPowderPilePatch
{
    /// <summary>
    /// Private kiln array read on each update; only its first Length - 1 entries, at most nine, are
    /// used as column bases.
    /// </summary>
    private static readonly FieldInfo ParticlePositionsField =
        AccessTools.Field(typeof(BlockEntityBeeHiveKiln), "particlePositions");

    /// <summary>
    /// Invoked with no arguments and unboxed to int; the number picks the beehivekiln output entry
    /// keyed by that value.
    /// </summary>
    private static readonly MethodInfo GetOpenDoorsMethod =
        AccessTools.Method(typeof(BlockEntityBeeHiveKiln), "GetOpenDoors");

    /// <summary>
    /// Item codes already warned about for having no output; it is static, so each code is logged
    /// once for the life of the process rather than on every kiln update.
    /// </summary>
    private static readonly HashSet<string> NullOutputWarnedTypes = [];

    [HarmonyTargetMethod]
    public static MethodBase TargetMethod()
    {
        // Selected by name plus a single float parameter, so only that overload is patched.
        return AccessTools.Method(
            typeof(BlockEntityBeeHiveKiln),
            "UpdateGroundStorage",
            [typeof(float)]
        );
    }

    [HarmonyPostfix]
    public static void Postfix(BlockEntityBeeHiveKiln __instance, float hoursHeatReceived)
    {
        var instance = __instance;
        // The null-conditional gives null when Api is missing, which is not Server, so that case
        // returns here too.
        if (instance.Api?.Side != EnumAppSide.Server) return;

        var positions = (BlockPos[]) ParticlePositionsField.GetValue(instance);
        // A null array means there are no columns to process.
        if (positions == null) return;

        // Example: 10 positions give 9 columns, 5 give 4, and an empty array gives -1, so both
        // loops are skipped.
        var columnCount = System.Math.Min(9, positions.Length - 1);
        int doorOpen = (int) GetOpenDoorsMethod.Invoke(instance, null)!;

        for (var i = 0; i < columnCount; i++)
        {
            // Process the layers above the kiln base.
            for (var layer = 1; layer < 4; layer++)
            {
                // UpCopy leaves the stored kiln positions unchanged; layers 1 to 3 are the three
                // blocks above each base.
                var currentPos = positions[i].UpCopy(layer);
                if (instance.Api.World.BlockAccessor.GetBlockEntity(currentPos) is BlockEntityPowderPile pile)
                    ProcessPile(instance, pile, hoursHeatReceived, doorOpen);
            }
        }

        // Normalizing runs only after every column has been processed, so piles converted during
        // this update are included.
        for (var i = 0; i < columnCount; i++)
        {
            // The base is one block above the kiln position, so layers 0 to 2 of normalization
            // cover the same three blocks processed above.
            var columnBase = positions[i].UpCopy(1);
            NormalizeCookedPileColumn(instance, columnBase, "quicklime",
                new AssetLocation("bulkquicklime:quicklimepile"));
        }
    }

    private static void ProcessPile(BlockEntityBeeHiveKiln kiln, BlockEntityPowderPile pile, float hoursHeatReceived,
        int doorOpen)
    {
        var slot = pile.ContentSlot;
        // A missing or empty slot has nothing to heat.
        if (slot is not {Empty: false}) return;

        var stack = slot.Itemstack;
        var collectible = stack.Collectible;
        var combustibleProps = collectible.GetCombustibleProperties(kiln.Api.World, stack, null);
        var temp = collectible.GetTemperature(kiln.Api.World, stack, hoursHeatReceived);

        // Beehive kiln heat properties
        var heatGain = hoursHeatReceived * BlockEntityBeeHiveKiln.ItemTemperatureGainPerHour;
        // Heat is added only while below the kiln maximum, and the result is capped at that
        // maximum.
        if (temp < BlockEntityBeeHiveKiln.ItemMaxTemperature)
        {
            temp = GameMath.Min(BlockEntityBeeHiveKiln.ItemMaxTemperature, temp + heatGain);
            collectible.SetTemperature(kiln.Api.World, stack, temp, true);
        }

        // Marked dirty after heating even when the item turns out not to be cookable, so the new
        // temperature is kept.
        slot.MarkDirty();
        pile.MarkDirty(true);
        kiln.Api.World.BlockAccessor.MarkBlockDirty(pile.Pos);

        // Accept lime plus items with beehive kiln outputs.
        if (!IsBeehiveKilnCookable(collectible, combustibleProps)) return;

        // Beehive kiln burn time accumulation
        var heatNeeded = (BlockEntityBeeHiveKiln.ItemBurnTemperature - temp) /
                         BlockEntityBeeHiveKiln.ItemTemperatureGainPerHour;
        // heatNeeded uses the temperature after this update's gain, so once the item is at burn
        // temperature it is 0 and all of this update's hours count as fired time.
        if (heatNeeded < 0) heatNeeded = 0;

        var extraHeatReceived = hoursHeatReceived - heatNeeded;

        var firedHours = 0f;
        // Example: 2 hours received with the item already at burn temperature give extra 2, and
        // the stored hours grow by 2; below burn temperature firedHours stays 0 and nothing is
        // stored.
        if (temp >= BlockEntityBeeHiveKiln.ItemBurnTemperature && extraHeatReceived > 0)
        {
            firedHours = stack.Attributes.GetFloat("hoursHeatReceived") + extraHeatReceived;
            stack.Attributes.SetFloat("hoursHeatReceived", firedHours);
        }

        // Second dirty mark records the updated fired hours.
        slot.MarkDirty();
        pile.MarkDirty(true);
        kiln.Api.World.BlockAccessor.MarkBlockDirty(pile.Pos);

        // When fully cooked, replace the item with cooked output in the pile
        if (firedHours >= BlockEntityBeeHiveKiln.ItemBurnTimeHours)
        {
            // firedHours is the stored total including this update, or 0 when this update added
            // none.
            ConvertPileItemToBurned(kiln, pile, slot, doorOpen);
        }
    }

    private static bool IsBeehiveKilnCookable(CollectibleObject collectible, CombustibleProperties combustibleProps)
    {
        // Lime is always accepted, matching limepile behavior.
        if (collectible.Code.Path == "lime")
            return true;

        // Null Attributes yields null, which is not == true, so an item with no attributes is
        // rejected unless it is lime.
        return collectible.Attributes?["beehivekiln"].Exists == true;
    }

    private static void ConvertPileItemToBurned(BlockEntityBeeHiveKiln kiln, BlockEntityPowderPile pile, ItemSlot slot,
        int doorOpen)
    {
        // Guards direct calls; ProcessPile already checks the slot before calling.
        if (slot is null || slot.Empty) return;

        var stack = slot.Itemstack;
        var combustibleProps = stack.Collectible.GetCombustibleProperties(kiln.Api.World, stack, null);
        var smeltedStack = combustibleProps?.SmeltedStack?.ResolvedItemstack;
        var beehiveKilnProps = stack.Collectible.Attributes?["beehivekiln"];
        // The kiln entry is looked up by the open-door count turned into a string key.
        var burnedStackObj = beehiveKilnProps?[doorOpen.ToString()]?.AsObject<JsonItemStack>(null);
        var temp = stack.Collectible.GetTemperature(kiln.Api.World, stack);
        // Ratio is at least 1, so the division below never divides by zero; with no combustible
        // properties it is 1.
        var ratio = System.Math.Max(1, combustibleProps?.SmeltedRatio ?? 1);

        ItemStack burnedStack = null;

        // The kiln-specific output wins when the attribute exists and its stack resolves;
        // otherwise the smelted stack is used.
        if (beehiveKilnProps is {Exists: true} && burnedStackObj is not null &&
            burnedStackObj.Resolve(kiln.Api.World, "beehivekiln-burn-powderpile"))
        {
            // Cloned so setting StackSize below does not change the resolved stack.
            burnedStack = burnedStackObj.ResolvedItemstack.Clone();
            // Integer division with a floor of 1: 16 raw items at ratio 4 give 4, and 3 raw items
            // at ratio 4 give 1 rather than 0.
            burnedStack.StackSize = System.Math.Max(1, stack.StackSize / ratio);
        }
        else if (smeltedStack is not null)
        {
            // No beehivekiln override - fall back to the item's smelted output.
            burnedStack = smeltedStack.Clone();
            burnedStack.StackSize = System.Math.Max(1, stack.StackSize / ratio);
        }

        if (burnedStack is null)
        {
            var typeKey = stack.Collectible.Code.ToString();
            // Add returns false for a code seen before, so the warning appears once per item code;
            // the raw item stays in the pile and conversion is tried again on later updates.
            if (NullOutputWarnedTypes.Add(typeKey))
                kiln.Api.Logger.Warning(
                    "[bulkquicklime] Item '{0}' is beehive-kiln cookable but has no resolvable output (no custom kiln stack and no smelted stack). It will not convert.",
                    typeKey);
            return;
        }

        // The output keeps the raw item's temperature and starts with no fired hours.
        burnedStack.Collectible.SetTemperature(kiln.Api.World, burnedStack, temp, true);
        burnedStack.Attributes.RemoveAttribute("hoursHeatReceived");

        // Replace the raw item in the pile with the cooked output
        pile.SetContents(burnedStack);
        // Marked again after SetContents, which already marks the pile dirty.
        pile.MarkDirty(true);
    }

    /// <summary>
    /// Vanilla uses heights in 0..3 to place pile blocks, which can create vertical gaps.
    /// This method copies our cooked content into the contiguous chain above the kiln base
    /// and turns leftover cooked pile positions within that chain into air.
    /// </summary>
    private static void NormalizeCookedPileColumn(BlockEntityBeeHiveKiln kiln, BlockPos columnBase, string itemPath,
        AssetLocation pileBlockCode)
    {
        var world = kiln.Api.World;
        var accessor = world.BlockAccessor;

        // Vanilla can leave push-down gaps between BEBHKiln piles.
        // Normalize each contiguous run of the 3 layers above base, bottom to top, so that
        // multiple raw items become multiple cooked items.
        for (var layer = 0; layer < 3; layer++)
        {
            // Each run starts fresh with its own positions, the first cooked stack as template and
            // a summed count.
            var chain = new List<BlockPos>();
            ItemStack template = null;
            var totalCookedQuantity = 0;

            // Shares layer with the outer loop: a break leaves layer on the blocking position and
            // the outer increment starts the next run just above it; running past layer 2 ends
            // both loops.
            for (; layer < 3; layer++)
            {
                var pos = columnBase.UpCopy(layer);
                var block = accessor.GetBlock(pos);
                var be = accessor.GetBlockEntity(pos);

                if (be is BlockEntityPowderPile beClayPowder)
                {
                    var slot = beClayPowder.ContentSlot;
                    // An empty pile joins the run as free space.
                    if (slot is null || slot.Empty)
                    {
                        chain.Add(pos.Copy());
                        continue;
                    }

                    // A pile of another item ends the run, so raw items are never overwritten.
                    if (slot.Itemstack.Collectible.Code.Path != itemPath)
                        break;

                    // Only the first cooked stack becomes the template; later stacks add just
                    // their counts, so their own attributes such as temperature are replaced by
                    // the template's.
                    if (template is null)
                    {
                        template = slot.Itemstack.Clone();
                        template.StackSize = 1;
                        template.Attributes.RemoveAttribute("hoursHeatReceived");
                    }

                    totalCookedQuantity += slot.Itemstack.StackSize;
                    chain.Add(pos.Copy());

                    continue;
                }

                // A block whose Replaceable is above 6000 counts as free space inside the run.
                if (block.Replaceable > 6000)
                {
                    chain.Add(pos.Copy());
                    continue;
                }

                break;
            }

            // A run with no cooked items is left untouched.
            if (totalCookedQuantity <= 0 || template is null)
                continue;

            var remainingQuantity = totalCookedQuantity;
            var pileBlock = world.GetBlock(pileBlockCode);

            // Example: cooked piles of 4 at layer 0 and 4 at layer 2 with an air block at layer 1
            // form one run of three positions; the first gets all 8, the air stays, and the
            // layer-2 pile is cleared.
            for (var i = 0; i < chain.Count; i++)
            {
                var pos = chain[i];
                if (remainingQuantity > 0)
                {
                    // Cooked piles hold at most 16 items.
                    const int pileCapacity = 16;
                    // Example: 20 cooked items over a run of two positions give 16 and then 4.
                    var qtyHere = System.Math.Min(pileCapacity, remainingQuantity);
                    var newStack = template.Clone();
                    newStack.StackSize = qtyHere;

                    var existingBe = accessor.GetBlockEntity(pos);
                    // A free position with no powder pile gets a new pile block first; a missing
                    // pile block stops the whole column with a warning.
                    if (existingBe is not BlockEntityPowderPile)
                    {
                        if (pileBlock is null || pileBlock.Id == 0)
                        {
                            kiln.Api.Logger.Warning("[quickerlime] Could not find pile block {0}", pileBlockCode);
                            return;
                        }

                        accessor.SetBlock(pileBlock.Id, pos);
                    }

                    // Fetched again so that a pile just placed by SetBlock is found.
                    if (accessor.GetBlockEntity(pos) is BlockEntityPowderPile targetPile)
                    {
                        targetPile.SetContents(newStack);
                        targetPile.MarkDirty(true);
                    }

                    remainingQuantity -= qtyHere;
                }
                else if (accessor.GetBlockEntity(pos) is BlockEntityPowderPile staleCookedPile)
                {
                    var slot = staleCookedPile.ContentSlot;

                    // Clear only stale cooked pile positions in this chain.
                    if (slot is {Empty: false} &&
                        slot.Itemstack.Collectible.Code.Path == itemPath)
                    {
                        accessor.SetBlock(0, pos);
                    }
                }

                // Every position in the run is marked dirty, whether or not it changed.
                accessor.MarkBlockDirty(pos);
            }
        }
    }
}
