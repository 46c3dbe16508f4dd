/*
 * Equatable position key; built from a BlockPos, it uses InternalY rather than Y.
 */
using Vintagestory.API.MathTools;

namespace ChiseledGroundPlacement;

public readonly record struct PositionKey(int X, int Y, int Z, int Dimension)
{
    public PositionKey(BlockPos pos) : this(pos.X, pos.InternalY, pos.Z, pos.dimension) { }
}
