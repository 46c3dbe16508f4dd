// Stand-in for the base game's multiblocks and pans: the filler block of a multiblock and the panning
// drop-table entries.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// <summary>A filler block of a multiblock; Offset leads from the main block to this one.</summary>
    public class BlockMultiblock : Block
    {
        public Vec3i Offset = new Vec3i();

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            Offset = new Vec3i(Attributes?["dx"].AsInt() ?? 0, Attributes?["dy"].AsInt() ?? 0, Attributes?["dz"].AsInt() ?? 0);
        }

        /// <summary>Where the controlling block is: the "controllerOffset" attribute's offset, else the dx/dy/dz one.</summary>
        public BlockPos GetControlBlockPos(BlockPos pos)
        {
            var offset = Attributes?["controllerOffset"].AsObject<int[]>(null) ?? new[] { Offset.X, Offset.Y, Offset.Z };
            return pos.AddCopy(offset[0], offset[1], offset[2]);
        }
    }

    /// <summary>An entry of a pan's panningDrops table: a stack and the chance to get it.</summary>
    public class PanningDrop : JsonItemStack
    {
        public NatFloat Chance;
    }
}
