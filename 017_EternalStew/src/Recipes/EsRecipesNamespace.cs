namespace EternalStew.Recipes;

/// <summary>
/// Holds the recipe namespace that the stew balance and data files import; nothing in it is
/// used yet.
/// </summary>
internal static class EsRecipesNamespace
{
}
