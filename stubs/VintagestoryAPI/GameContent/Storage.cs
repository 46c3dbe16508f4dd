// Stand-in for the base game's storage block entities that the mods name: ground storage and the tool rack.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityGroundStorage : BlockEntity { }

    public class BlockEntityToolrack : BlockEntity { }
}
