/*
 * Client-side entry point: it stores the client API, starts the client bounty code and patches the
 * trader dialog for a rewards tab. It finds GuiDialogTrader.Compose and one exact
 * GuiElementHorizontalTabs constructor by reflection. If either is missing it logs a warning and
 * skips patching, while the client bounty code stays started. Dispose clears the API and removes
 * every patch registered under this Harmony id.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace auctionsplus;

public class auctionsplusModSystem : ModSystem
{
    private Harmony harmony;
    private string harmonyId;

    internal static ICoreClientAPI ClientApi { get; private set; }

    public override bool ShouldLoad(EnumAppSide forSide)
    {
        // Loads only on the client; nothing here starts on the server.
        return forSide == EnumAppSide.Client;
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        ClientApi = api;
        AuctionsPlusClientBounties.Start(api);
        harmonyId = "bounties.trader-rewards-tab.client";
        harmony = new Harmony(harmonyId);

        MethodInfo composeMethod = AccessTools.Method(typeof(GuiDialogTrader), "Compose");
        // The parameter type array must match the constructor's signature exactly, or the lookup
        // returns null.
        ConstructorInfo tabsConstructor = AccessTools.Constructor(typeof(GuiElementHorizontalTabs), new[]
        {
            typeof(ICoreClientAPI),
            typeof(GuiTab[]),
            typeof(CairoFont),
            typeof(CairoFont),
            typeof(ElementBounds),
            typeof(Action<int>)
        });

        if (composeMethod == null || tabsConstructor == null)
        {
            api.Logger.Warning("[bounties] Could not find trader GUI hooks; rewards tab patch was not loaded.");
            return;
        }

        try
        {
            // Harmony runs the finalizer after Compose even when Compose throws, so
            // ComposeFinalizer sees that exception.
            harmony.Patch(
                composeMethod,
                prefix: new HarmonyMethod(typeof(TraderRewardsTabPatch), nameof(TraderRewardsTabPatch.ComposePrefix)),
                finalizer: new HarmonyMethod(typeof(TraderRewardsTabPatch), nameof(TraderRewardsTabPatch.ComposeFinalizer)));
            harmony.Patch(
                tabsConstructor,
                prefix: new HarmonyMethod(typeof(TraderRewardsTabPatch), nameof(TraderRewardsTabPatch.HorizontalTabsConstructorPrefix)));
            api.Logger.Notification("[bounties] Trader rewards tab patch loaded.");
        }
        catch (Exception ex)
        {
            // If the second Patch call throws, the Compose patch already applied stays in place.
            api.Logger.Error("[bounties] Trader rewards tab patch failed: {0}", ex);
        }
    }

    public override void Dispose()
    {
        ClientApi = null;
        // Null when StartClientSide never ran, so there is nothing to remove; passing the id makes
        // UnpatchAll leave other Harmony owners' patches alone.
        if (harmonyId != null)
        {
            harmony?.UnpatchAll(harmonyId);
        }
    }
}
