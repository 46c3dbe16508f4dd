// Stand-in for the engine's Vintagestory.API.Common.CommandAbbr namespace: mods import it, but use none of its types yet.
namespace Vintagestory.API.Common.CommandAbbr
{
    /// <summary>Marks the namespace so that its import resolves.</summary>
    public static class NamespaceMarker { }
}
