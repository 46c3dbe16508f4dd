/*
 * Builds a held-item interaction list whose first entry is a new right-click hint with the given
 * language code, followed by any existing entries in their original order.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace RunicMagic.Core;

internal static class RunicHeldInteractionHelp
{
    public static WorldInteraction[] Prepend(
        WorldInteraction[]? existing,
        string actionLangCode,
        params string[] hotKeyCodes)
    {
        var interaction = new WorldInteraction
        {
            ActionLangCode = actionLangCode,
            MouseButton = EnumMouseButton.Right
        };
        // With no hot keys, HotKeyCodes keeps its default.
        if (hotKeyCodes.Length != 0) interaction.HotKeyCodes = hotKeyCodes;

        if (existing is null || existing.Length == 0)
        {
            return new[] { interaction };
        }

        var result = new WorldInteraction[existing.Length + 1];
        result[0] = interaction;
        Array.Copy(existing, 0, result, 1, existing.Length);
        return result;
    }
}
