// Stand-in for the engine's item move types: a move operation and a slot weighted for a move.
using Vintagestory.API.Common.Entities;

namespace Vintagestory.API.Common
{

    /// <summary>A slot and how well it suits a move (higher is better; no slot, weight 0).</summary>
    public class WeightedSlot
    {
        public ItemSlot slot;
        public float weight;
    }
}
