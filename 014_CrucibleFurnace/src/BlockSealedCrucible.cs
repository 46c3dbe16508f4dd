/*
 * Reports how much steel a sealed crucible holds, in its held name, its held tooltip and its info
 * when placed on the ground. Each path reads the count through GetSteelUnits from the stack's
 * "steelUnits" integer attribute, falling back to
 * BlockEntityCrucibleFurnace.SteelUnitsPerCrucible. For a placed crucible, the count comes from
 * the ground storage block entity at that position.
 */
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace CrucibleFurnace
{
    /// <summary>
    /// A sealed crucible block with steel inside. The steel units are stored as an item attribute.
    /// </summary>
    public class BlockSealedCrucible : Block
    {
        public static int GetSteelUnits(ItemStack? stack)
        {
            // A null stack or a stack without attributes reports the full per-crucible default
            // rather than zero.
            if (stack?.Attributes == null) return BlockEntityCrucibleFurnace.SteelUnitsPerCrucible;
            // A missing "steelUnits" key also yields the default, so a stack that was never tagged
            // shows a full load.
            return stack.Attributes.GetInt("steelUnits", BlockEntityCrucibleFurnace.SteelUnitsPerCrucible);
        }

        public override string GetHeldItemName(ItemStack itemStack)
        {
            int steel = GetSteelUnits(itemStack);
            return $"Sealed Crucible ({steel} units of Steel)";
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            int steel = GetSteelUnits(inSlot.Itemstack);
            dsc.AppendLine($"{steel} units of Steel sealed inside");
        }

        public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        {
            string info = base.GetPlacedBlockInfo(world, pos, forPlayer);

            // Scan the BlockEntityGroundStorage at this position and report
            // the steel units of the first stored item.
            BlockEntity be = world.BlockAccessor.GetBlockEntity(pos);
            // Any other block entity, or none, leaves only the base info.
            if (be is BlockEntityGroundStorage beGround)
            {
                for (int i = 0; i < beGround.Inventory.Count; i++)
                {
                    // Empty slots are skipped. The break below stops after the first filled slot,
                    // so only one line is added even when several crucibles share the storage.
                    if (beGround.Inventory[i].Empty) continue;
                    int steel = GetSteelUnits(beGround.Inventory[i].Itemstack);
                    info += $"\n{steel} units of Steel sealed inside";
                    break;
                }
            }

            return info;
        }
    }
}
