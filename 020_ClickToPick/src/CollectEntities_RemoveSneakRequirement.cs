using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace ClickToPick;

/// <summary>
/// Server-only prefix: while the config flag is on, vanilla auto-collect ticks only for entities
/// whose "instantpickup:on" attribute is true; clients and a disabled flag keep vanilla behaviour.
/// </summary>
[HarmonyPatch(typeof(EntityBehaviorCollectEntities), "OnGameTick")]
public static class CollectEntities_RemoveSneakRequirement
{
    // Suppress passive auto-pickup on the server unless explicitly enabled for the entity
    [HarmonyPrefix]
    public static bool Prefix(EntityBehaviorCollectEntities __instance, float deltaTime)
    {
        var world = __instance?.entity?.World;
        if (world == null || world.Side != EnumAppSide.Server) return true;

        // global kill-switch
        if (ClickToPickModSystem.ServerCfg.RemoveSneakRequirement)
        {
            bool enabled = __instance?.entity?.WatchedAttributes.GetBool("instantpickup:on", false) == true;
            return enabled; // only run when explicitly enabled
        }
        return true; // original behavior when disabled
    }
}
