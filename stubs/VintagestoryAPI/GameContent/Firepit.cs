// Stand-in for the base game's firepit: lit by a right-click, it then gives heat to the blocks next to it.
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class BlockFirepit : Block
    {
        /// <summary>Lights an unlit firepit; sneaking right-click puts it out.</summary>
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityFirepit firepit) return false;
            if (byPlayer.Entity.Controls.ShiftKey) firepit.Extinguish();
            else firepit.Ignite();
            return true;
        }
    }

    public class BlockEntityFirepit : BlockEntityContainer, IHeatSource
    {
        readonly InventorySmelting inventory = new InventorySmelting("firepit", null);
        bool burning;
        /// <summary>Temperature of the stack in the input slot, °C.</summary>
        public float InputStackTemp = 20;
        public EnumFirepitModel CurrentModel = EnumFirepitModel.Normal;

        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "firepit";
        public bool IsBurning => burning;

        public void Ignite() { burning = true; MarkDirty(true); }
        public void Extinguish() { burning = false; MarkDirty(true); }

        /// <summary>10 while burning, else nothing.</summary>
        public float GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos) => burning ? 10 : 0;

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) => dsc.AppendLine(burning ? "Burning" : "Not lit");

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetBool("burning", burning);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            burning = tree.GetBool("burning");
        }
    }
}
