/*
 * Lime pile that heats and fires its lime when given beehive kiln heat hours, on the server only.
 * ReceiveBeehiveKilnHeat raises the temperature up to the kiln maximum, adds fired time to the
 * stack's hoursHeatReceived attribute once burn temperature is reached, and calls
 * ConvertToQuicklimePile when the stored total reaches the kiln's burn time. Conversion replaces
 * this block with a quicklime pile holding the scaled output.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace bulkquicklime;

public class BlockEntityLimePile : BlockEntityPowderPile
{
    public override string BlockCode => "limepile";

    public override AssetLocation SoundLocation => new("sounds/block/charcoal");

    public void ReceiveBeehiveKilnHeat(float hoursHeatReceived, int doorOpen)
    {
        if (Api.Side != EnumAppSide.Server) return;
        if (inventory[0].Empty) return;

        var stack = inventory[0].Itemstack;
        var collectible = stack.Collectible;
        var temp = collectible.GetTemperature(Api.World, stack, hoursHeatReceived);

        var heatGain = hoursHeatReceived * BlockEntityBeeHiveKiln.ItemTemperatureGainPerHour;
        // heatNeeded is taken from the temperature before this update's gain, while the burn check
        // below uses the heated value.
        var heatNeeded = (BlockEntityBeeHiveKiln.ItemBurnTemperature - temp) /
                         BlockEntityBeeHiveKiln.ItemTemperatureGainPerHour;
        if (heatNeeded < 0) heatNeeded = 0;

        if (temp < BlockEntityBeeHiveKiln.ItemMaxTemperature)
        {
            temp = GameMath.Min(BlockEntityBeeHiveKiln.ItemMaxTemperature, temp + heatGain);
            collectible.SetTemperature(Api.World, stack, temp, true);
            MarkDirty(true);
        }

        // Example: an item already at burn temperature before the update has heatNeeded 0, so all
        // received hours count as fired time.
        var extraHeatReceived = hoursHeatReceived - heatNeeded;
        if (temp >= BlockEntityBeeHiveKiln.ItemBurnTemperature && extraHeatReceived > 0)
        {
            var hoursHeat = stack.Attributes.GetFloat("hoursHeatReceived") + extraHeatReceived;
            stack.Attributes.SetFloat("hoursHeatReceived", hoursHeat);

            // Once the stored total reaches the burn time the pile converts; otherwise only the
            // new total is saved.
            if (hoursHeat >= BlockEntityBeeHiveKiln.ItemBurnTimeHours)
                ConvertToQuicklimePile(temp);
            else
                MarkDirty(true);
        }
    }

    private void ConvertToQuicklimePile(float temp)
    {
        var inputStack = inventory[0].Itemstack;
        var inputQuantity = inputStack.StackSize;
        var combustibleProps = inputStack.Collectible.GetCombustibleProperties(Api.World, inputStack, null);
        var ratio = combustibleProps?.SmeltedRatio ?? 1;
        if (ratio < 1) ratio = 1;
        // Ratio and output are each at least 1: 16 lime at ratio 4 give 4 quicklime, and 2 lime
        // give 1.
        var outputQuantity = GameMath.Max(1, inputQuantity / ratio);

        var quicklimeItem = Api.World.GetItem(new AssetLocation("game", "quicklime"));
        // Either lookup failing returns before any block is changed, so the lime pile stays as it
        // is.
        if (quicklimeItem == null) return;
        var quicklimeStack = new ItemStack(quicklimeItem, outputQuantity);
        // Quicklime starts at the lime's temperature, but no hotter than 600.
        quicklimeItem.SetTemperature(Api.World, quicklimeStack, System.Math.Min(temp, 600f), true);

        // The pile block comes from this block's own domain, while the quicklime item comes from
        // the game domain.
        var quicklimeBlock = Api.World.GetBlock(new AssetLocation(Block.Code.Domain, "quicklimepile"));
        if (quicklimeBlock == null) return;

        var pos = Pos.Copy();
        // SetBlock replaces this block and its entity, so the new entity is fetched at a copied
        // position.
        Api.World.BlockAccessor.SetBlock(quicklimeBlock.Id, pos);

        if (Api.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityPowderPile newPile) return;
        newPile.SetContents(quicklimeStack);
        newPile.MarkDirty(true);

        Api.World.BlockAccessor.TriggerNeighbourBlockUpdate(pos);
    }
}
