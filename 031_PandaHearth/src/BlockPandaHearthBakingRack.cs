using Vintagestory.API.Common;

namespace PandaHearth
{
    /// <summary>
    /// Baking rack block; right-click goes to the rack's block entity.
    /// </summary>
    public class BlockPandaHearthBakingRack : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityPandaHearthBakingRack rack)
                return rack.OnPlayerInteract(byPlayer, blockSel);
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }
    }
}
