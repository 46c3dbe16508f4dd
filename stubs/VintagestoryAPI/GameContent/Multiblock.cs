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
    }

    /// <summary>An entry of a pan's panningDrops table: a stack and the chance to get it.</summary>
    public class PanningDrop : JsonItemStack
    {
        public NatFloat Chance;
    }
}
