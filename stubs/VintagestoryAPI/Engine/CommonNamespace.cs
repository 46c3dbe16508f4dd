// Stand-in for the engine's Vintagestory.Common namespace: mods import it, but use none of its types yet.
namespace Vintagestory.Common
{
    /// <summary>Marks the namespace so that its import resolves.</summary>
    public static class NamespaceMarker { }
}
