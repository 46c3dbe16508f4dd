/*
 * Loads only on the client, applies every Harmony patch in this assembly at start and removes them
 * under the same id on dispose.
 */
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ReachableCreativeTabs;

public sealed class ReachableCreativeTabsModSystem : ModSystem
{
    private Harmony? harmony;

    public override bool ShouldLoad(EnumAppSide forSide)
    {
        return forSide == EnumAppSide.Client;
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        // The same id goes to UnpatchAll, so only these patches are removed.
        harmony = new Harmony("velrinex.reachablecreativetabs");
        harmony.PatchAll(Assembly.GetExecutingAssembly());
        api.Logger.Notification("[ReachableCreativeTabs] Creative tab paging patch loaded.");
    }

    public override void Dispose()
    {
        harmony?.UnpatchAll("velrinex.reachablecreativetabs");
        harmony = null;
    }
}
