// Stand-in for the base game's mechanical power namespace, which mods import and name blocks of.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent.Mechanics
{
    public class BlockLargeGear3m : Block { }
}
