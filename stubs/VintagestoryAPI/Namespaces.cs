// Stand-in anchors for engine namespaces that mods import without using any type of them.
namespace Vintagestory.ServerMods.NoObf
{
    internal static class NamespaceAnchor { }
}

namespace Vintagestory.GameContent.Mechanics
{
    internal static class NamespaceAnchor { }
}
