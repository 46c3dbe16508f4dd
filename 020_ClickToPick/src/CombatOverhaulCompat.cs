/*
 * Adds optional support for a projectile type from another assembly, which it finds by full name
 * through reflection and caches. On the client, TryPatchClientIsInteractable prefixes that type's
 * IsInteractable getter. The getter then reports true only while the right button is held, the
 * hand rule passes and the local player can collect the projectile. On the server, HookServer
 * subscribes OnInteracted to the type's static OnInteracted event, so a right-clicked projectile
 * goes to the player's collect behavior. UnhookServer removes the subscription and resets the
 * state, which lets HookServer run again. Each step returns quietly when the type, member or
 * delegate is not found.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace ClickToPick;

internal static class CombatOverhaulCompat
{
    private const string ProjectileTypeName = "CombatOverhaul.RangedSystems.ProjectileEntity";
    private const string InteractedEventName = "OnInteracted";

    /// <summary>
    /// Records that the assembly scan has run, so a type that is not loaded is searched for only
    /// once.
    /// </summary>
    private static bool _searched;
    private static Type _projectileType;
    private static EventInfo _onInteractedEvent;
    private static Delegate _onInteractedDelegate;
    /// <summary>
    /// Set before the type lookup, so a missing type or event still counts as hooked until
    /// UnhookServer clears it.
    /// </summary>
    private static bool _serverHooked;
    private static bool _clientInteractablePatched;

    public static bool IsCombatOverhaulProjectile(Entity entity)
    {
        var type = GetProjectileType();
        // IsAssignableFrom makes subclasses of the projectile type match as well.
        return type != null && type.IsAssignableFrom(entity.GetType());
    }

    /// <summary>
    /// Patches that mod's IsInteractable getter unless the prefix is already applied; a failed patch
    /// leaves the flag false, so a later call retries.
    /// </summary>
    public static void TryPatchClientIsInteractable(Harmony harmony)
    {
        var type = GetProjectileType();
        if (type == null) return;

        var getter = AccessTools.PropertyGetter(type, "IsInteractable");
        if (getter == null) return;

        var prefix = typeof(CombatOverhaulCompat).GetMethod(
            nameof(ProjectileEntity_GetIsInteractable_RmbGate),
            BindingFlags.NonPublic | BindingFlags.Static);
        if (prefix == null) return;

        // Harmony's recorded prefixes are checked as well as the flag, so a prefix removed by
        // UnpatchAll is applied again even though the flag is still true.
        if (_clientInteractablePatched && Harmony.GetPatchInfo(getter)?.Prefixes.Any(p => p.PatchMethod == prefix) == true) return;

        try
        {
            harmony.Patch(getter, prefix: new HarmonyMethod(prefix));
            _clientInteractablePatched = true;
        }
        catch
        {
            _clientInteractablePatched = false;
        }
    }

    public static void HookServer()
    {
        if (_serverHooked) return;
        _serverHooked = true;

        var type = GetProjectileType();
        if (type == null) return;

        _onInteractedEvent = type.GetEvent(InteractedEventName, BindingFlags.Public | BindingFlags.Static);
        if (_onInteractedEvent == null) return;

        try
        {
            var handler = typeof(CombatOverhaulCompat).GetMethod(
                nameof(OnInteracted),
                BindingFlags.NonPublic | BindingFlags.Static);
            if (handler == null) return;

            var delType = _onInteractedEvent.EventHandlerType;
            if (delType == null) return;

            // CreateDelegate throws if the handler's parameters don't fit the event's delegate
            // type; the catch then runs UnhookServer to clear any partial state.
            _onInteractedDelegate = Delegate.CreateDelegate(delType, handler);
            _onInteractedEvent.AddEventHandler(null, _onInteractedDelegate);
        }
        catch
        {
            UnhookServer();
        }
    }

    public static void UnhookServer()
    {
        try
        {
            if (_onInteractedEvent != null && _onInteractedDelegate != null)
            {
                _onInteractedEvent.RemoveEventHandler(null, _onInteractedDelegate);
            }
        }
        catch
        {
        }

        _onInteractedEvent = null;
        _onInteractedDelegate = null;
        _serverHooked = false;
    }

    /// <summary>
    /// The first call fixes the result: a hit is kept in _projectileType, and a miss is remembered
    /// through _searched, so later calls skip the scan.
    /// </summary>
    private static Type GetProjectileType()
    {
        if (_projectileType != null) return _projectileType;
        if (_searched) return null;
        _searched = true;

        try
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = asm.GetType(ProjectileTypeName, false, false);
                if (type != null)
                {
                    _projectileType = type;
                    break;
                }
            }
        }
        catch
        {
        }

        return _projectileType;
    }

    private static bool ProjectileEntity_GetIsInteractable_RmbGate(object __instance, ref bool __result)
    {
        // Returning true runs the original getter for server-side or non-entity instances.
        if (__instance is not Entity entity || entity.World == null || entity.World.Side != EnumAppSide.Client) return true;

        bool okHand = !ClickToPickModSystem.ClientPolicy.RequireEmptyHand || InputGate.HandIsEmpty;

        // Only allow clicking if the player can actually collect this projectile.
        var player = InputGate.Capi?.World?.Player?.Entity;
        bool canCollect = player != null && entity.CanCollect(player);
        __result = InputGate.RmbDown && okHand && canCollect;
        return false; // skip original
    }

    private static void OnInteracted(object projectile, EntityAgent byEntity, ItemSlot slot, Vec3d hitPosition, EnumInteractMode mode)
    {

        // Checks run in this order: server side, Interact mode, player, empty hand if the server
        // config demands it, then CanCollect.
        if (byEntity?.World?.Side != EnumAppSide.Server) return;
        if (mode != EnumInteractMode.Interact) return; // RMB
        if (byEntity is not EntityPlayer player) return;
        if (projectile is not Entity entity) return;

        if (ClickToPickModSystem.ServerCfg.RequireEmptyHand)
        {
            if (player.Player is IServerPlayer p && (p.InventoryManager?.ActiveHotbarSlot?.Empty == false)) return;
        }

        if (!entity.CanCollect(player)) return;

        var collector = player.GetBehavior<EntityBehaviorCollectEntities>();
        if (collector == null) return;

        collector.OnFoundCollectible(entity);
    }
}
