using Vintagestory.API.Common;

namespace RunicMagic.WrittenSpells.Services;

/// <summary>
/// The book identity key shared by server and client: derived from the spellbook binding id only.
/// </summary>
public static class RunicBookIdentity
{
    private const string Prefix = "runicbook:";

    public static string CreateFromBindingId(string bindingId) => Prefix + bindingId;

    public static bool IsCanonical(string? key) =>
        key != null &&
        key.Length <= 128 &&
        key.StartsWith(Prefix, StringComparison.Ordinal) &&
        RunicBookBindingRegistry.IsCanonicalBindingId(key.Substring(Prefix.Length));

    public static bool TryCreate(ItemStack? stack, out string key)
    {
        key = string.Empty;
        string? bindingId = stack?.Attributes?.GetString("runicmagic:spellbookBindingId", null);
        if (!RunicBookBindingRegistry.IsCanonicalBindingId(bindingId)) return false;
        key = CreateFromBindingId(bindingId!);
        return true;
    }
}
