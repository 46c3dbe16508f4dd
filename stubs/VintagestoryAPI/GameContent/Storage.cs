// Stand-in for the base game's storage block entities that the mods name: the tool rack (ground storage is with the containers).
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityToolrack : BlockEntity { }
}
