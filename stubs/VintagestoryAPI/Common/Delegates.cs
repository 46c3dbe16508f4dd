// Stand-in for the engine's small delegate types.
namespace Vintagestory.API.Common
{
    /// <summary>A handler that says whether it consumed the value.</summary>
    public delegate bool ActionConsumable<T>(T t);

    public delegate bool ActionConsumable();
}
