using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace bulkquicklime;

public static class PosUtil
{
    /// <summary>
    /// The block the given distance below a position, in the given layer; null outside the world.
    /// </summary>
    public static Block GetBlockBelow(IBlockAccessor blockAccessor, BlockPos pos, int distance, int layer)
    {
        return blockAccessor.GetBlockOrNull(pos.X, pos.Y - distance, pos.Z, layer);
    }
}
