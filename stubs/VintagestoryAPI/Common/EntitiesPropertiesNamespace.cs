// Stand-in for the engine's Vintagestory.API.Common.Entities.Properties namespace, which mods import without using its types.
namespace Vintagestory.API.Common.Entities.Properties
{
    internal static class NamespaceAnchor { }
}
