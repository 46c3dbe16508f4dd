// Stand-in for the survival content's wattle-and-daub namespace: daub blocks, and the items namespace it sits beside.
using Vintagestory.API.Common;

namespace VSSurvivalMod.Systems.WattleAndDaub
{
    /// <summary>A daub block: the fill of a wattle fence.</summary>
    public class FiberBlock : Block { }
}

namespace VSSurvivalMod.Items
{
    /// <summary>Keeps the namespace, which mods import, in the assembly; nothing in it is used.</summary>
    internal static class NamespaceMarker { }
}
