/*
 * Client-side mod entry point that creates a Harmony instance under the mod id, installs the
 * creative tab patches when the client starts and removes them on dispose.
 */
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ScrollbarCreativeInventoryTabs;

public sealed class ScrollbarCreativeInventoryTabsModSystem : ModSystem
{
    public const string ModId = "scrollbarcreativeinventorytabs";

    private Harmony? harmony;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

    public override void StartClientSide(ICoreClientAPI api)
    {
        harmony = new Harmony(ModId);
        CreativeInventoryTabsPatch.Apply(harmony, api);
    }

    public override void Dispose()
    {
        // Unpatching by id removes only the hooks this mod's Harmony instance installed.
        harmony?.UnpatchAll(ModId);
    }
}
