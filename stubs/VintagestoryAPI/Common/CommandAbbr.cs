// Stand-in for the engine's command-abbreviation namespace, which the mods import without using a type from it.
// A namespace with no type does not exist for the compiler, so it holds this empty class.
namespace Vintagestory.API.Common.CommandAbbr
{
    public static class CommandAbbreviations { }
}
