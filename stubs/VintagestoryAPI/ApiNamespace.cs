// Stand-in for the engine's root namespace Vintagestory.API, which some mods import on its own.
namespace Vintagestory.API
{
    /// <summary>Names the API's root namespace; the engine's types live in the namespaces below it.</summary>
    public static class ApiNamespace
    {
        public const string Name = "Vintagestory.API";
    }
}
