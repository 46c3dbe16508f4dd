using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace RunicMagic.WrittenSpells.Services;

/// <summary>
/// Shared rules for the vanilla writable media (books and parchment) the runic bindings ride on.
/// </summary>
public static class RunicWrittenMediaRules
{
    private static readonly string[] WritableKeys =
    {
        "text", "title", "signedby", "signedbyuid", "transcribedby", "transcribedbyuid", "pageNumber"
    };

    public static bool IsNativeParchment(ItemSlot? slot) => slot?.Itemstack is { } stack && IsNativeParchment(stack);

    /// <summary>
    /// A native parchment is a vanilla ItemBook sheet that can be transcribed on.
    /// </summary>
    public static bool IsNativeParchment(ItemStack? stack) =>
        stack?.Collectible is ItemBook && stack.Collectible.Attributes?["canTranscribeOn"].AsBool(false) == true;

    /// <summary>
    /// The parchment-like ItemBook that transcriptions are written on never counts as a book.
    /// </summary>
    public static bool IsTranscriptionSubstrate(ItemStack? stack) => IsNativeParchment(stack);

    public static void ClearWritableInstanceMetadata(ItemStack? stack)
    {
        if (stack == null) return;
        foreach (string key in WritableKeys) stack.Attributes.RemoveAttribute(key);
        foreach (var entry in stack.Attributes.ToList())
        {
            if (entry.Key.StartsWith("runicmagic:", StringComparison.Ordinal)) stack.Attributes.RemoveAttribute(entry.Key);
        }
    }
}
