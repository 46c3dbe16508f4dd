// Stand-in for the base game's barrel: a container block entity with an input slot and a liquid slot.
using System.Text;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityBarrel : BlockEntityContainer
    {
        readonly InventoryGeneric inventory = new InventoryGeneric(2, "barrel", null, null);

        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "barrel";

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            foreach (var slot in Inventory)
                if (!slot.Empty) dsc.AppendLine("Contents: " + slot.StackSize + "x " + slot.Itemstack.GetName());
        }
    }
}
