/*
 * Harmony patches that make dropped items and projectiles targetable only while the right mouse
 * button is held, and, if the synced policy asks, only with an empty hand. They also attach
 * RightClickPickupBehavior to these entities. Outside those conditions, the IsInteractable getters
 * report false and the client-side IntersectsRay reports a miss, so the ray passes through. On
 * initialization each entity gets the behavior once and caches its stack's display name in a
 * watched attribute; the GetName prefix uses that cache when the live stack can't supply a name.
 * CanCollect is forced true while the player carries the forcePickup flag that the behavior sets.
 */
using HarmonyLib;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace ClickToPick;

[HarmonyPatch(typeof(EntityItem), "CanCollect")]
public static class EntityItem_CanCollect_IgnoreCooldown_WhenClickToPick
{
    [HarmonyPrefix]
    public static bool Prefix(EntityItem __instance, Entity byEntity, ref bool __result)
    {
        // server-only flag set by our right-click handler
        if (byEntity is EntityPlayer player &&
            player.WatchedAttributes.GetBool("clicktopick:forcePickup", false))
        {
            // The flag is true only while RightClickPickupBehavior runs its own pickup, and a
            // finally block there clears it.
            __result = true;     // ignore JustThrown/ready-delay for this interaction only
            return false;
        }
        return true;
    }
}

[HarmonyPatch(typeof(EntityItem), nameof(EntityItem.IsInteractable), MethodType.Getter)]
public static class EntityItem_GetIsInteractable_RmbGate
{
    [HarmonyPrefix]
    public static bool Prefix(ref bool __result)
    {
        // Example: with RequireEmptyHand true and a tool in hand, okHand is false, so __result is
        // false even while the button is down.
        bool okHand = !ClickToPickModSystem.ClientPolicy.RequireEmptyHand || InputGate.HandIsEmpty;
        __result = InputGate.RmbDown && okHand;
        return false; // skip original; our result decides interactability
    }
}

[HarmonyPatch(typeof(EntityItem), nameof(EntityItem.Initialize))]
public static class EntityItem_Initialize_AddBehavior
{
    [HarmonyPostfix]
    public static void Postfix(EntityItem __instance, EntityProperties properties, ICoreAPI api, long chunkindex3d)
    {
        // The HasBehavior check stops a repeated Initialize from adding a second copy.
        if (!((Entity)__instance).HasBehavior<RightClickPickupBehavior>())
            ((Entity)__instance).AddBehavior(new RightClickPickupBehavior(__instance));

        var stack = __instance.Itemstack;
        if (stack != null)
        {
            // Resolving first lets GetName name a stack whose collectible is not bound yet; if the
            // stack can't be resolved, no name is cached.
            if (stack.Collectible == null) stack.ResolveBlockOrItem(api.World);
            if (stack.Collectible != null)
            {
                __instance.WatchedAttributes.SetString("ctpLastDisplayName", stack.GetName());
            }
        }
    }
}

[HarmonyPatch]
public static class EntityProjectile_GetIsInteractable_RmbGate
{
    /// <summary>
    /// When the type can't be found, Prepare returns false and Harmony skips this class, so
    /// TargetMethod never receives a null type.
    /// </summary>
    public static bool Prepare()
    {
        return AccessTools.TypeByName("Vintagestory.GameContent.EntityProjectile") != null;
    }

    public static MethodBase TargetMethod()
    {
        return AccessTools.PropertyGetter(AccessTools.TypeByName("Vintagestory.GameContent.EntityProjectile"), "IsInteractable");
    }

    [HarmonyPrefix]
    public static bool Prefix(ref bool __result)
    {
        bool okHand = !ClickToPickModSystem.ClientPolicy.RequireEmptyHand || InputGate.HandIsEmpty;
        __result = InputGate.RmbDown && okHand;
        return false; // skip original; our result decides interactability
    }
}

[HarmonyPatch]
public static class EntityProjectile_Initialize_AddBehavior
{
    public static bool Prepare()
    {
        return AccessTools.TypeByName("Vintagestory.GameContent.EntityProjectile") != null;
    }

    public static MethodBase TargetMethod()
    {
        var type = AccessTools.TypeByName("Vintagestory.GameContent.EntityProjectile");
        // The parameter types select the exact Initialize overload.
        return AccessTools.Method(type, "Initialize", new[] { typeof(EntityProperties), typeof(ICoreAPI), typeof(long) });
    }

    [HarmonyPostfix]
    public static void Postfix(Entity __instance, EntityProperties properties, ICoreAPI api, long InChunkIndex3d)
    {
        if (!__instance.HasBehavior<RightClickPickupBehavior>())
            __instance.AddBehavior(new RightClickPickupBehavior(__instance));

        // The behavior is added to every entity this patch reaches; only the name caching needs
        // IProjectile.
        if (__instance is not IProjectile projectile) return;
        var stack = projectile.ProjectileStack;
        if (stack != null)
        {
            if (stack.Collectible == null) stack.ResolveBlockOrItem(api.World);
            if (stack.Collectible != null)
            {
                __instance.WatchedAttributes.SetString("ctpLastDisplayName", stack.GetName());
            }
        }
    }
}

/// <summary>
/// The empty type array selects the parameterless GetName overload.
/// </summary>
[HarmonyPatch(typeof(Entity), nameof(Entity.GetName), new System.Type[] { })]
public static class Entity_GetName_ShowNiceForDrops
{
    [HarmonyPrefix]
    public static bool Prefix(Entity __instance, ref string __result)
    {
        if (__instance is EntityItem entityItem)
        {
            var stack = entityItem.Itemstack;
            if (stack != null)
            {
                if (stack.Collectible == null) stack.ResolveBlockOrItem(__instance.World);
                // A resolved stack with StackSize 0 falls through to the cached name, and then to
                // the original method.
                if (stack.Collectible != null && stack.StackSize > 0)
                {
                    __result = stack.GetName();
                    return false;
                }
            }
            string cached = __instance.WatchedAttributes.GetString("ctpLastDisplayName", null);
            if (!string.IsNullOrEmpty(cached))
            {
                __result = cached;
                return false;
            }
            return true;
        }

        if (__instance is IProjectile projectile)
        {
            var stack = projectile.ProjectileStack;
            if (stack != null)
            {
                if (stack.Collectible == null) stack.ResolveBlockOrItem(__instance.World);
                if (stack.Collectible != null && stack.StackSize > 0)
                {
                    __result = stack.GetName();
                    return false;
                }
            }
            string cached = __instance.WatchedAttributes.GetString("ctpLastDisplayName", null);
            if (!string.IsNullOrEmpty(cached))
            {
                __result = cached;
                return false;
            }
        }
        return true;
    }
}

[HarmonyPatch(typeof(Entity), "IntersectsRay")]
public static class Entity_IntersectsRay_RmbGate
{
    [HarmonyPrefix]
    public static bool Prefix(
            Entity __instance,
            Ray ray,
            AABBIntersectionTest interesectionTester,
            ref double intersectionDistance,
            ref int selectionBoxIndex,
            ref bool __result)
    {
        // Client raycast only
        if (__instance.World.Side != EnumAppSide.Client) return true;

        // Only dropped items, IProjectile entities and the reflected projectile type are gated;
        // all other entities run the original test.
        bool isTarget = __instance is EntityItem || __instance is IProjectile || CombatOverhaulCompat.IsCombatOverhaulProjectile(__instance);
        if (isTarget)
        {
            // If RMB is NOT held, block the ray so we don't aim at the item
            bool okHand = !ClickToPickModSystem.ClientPolicy.RequireEmptyHand || InputGate.HandIsEmpty;
            if (!(InputGate.RmbDown && okHand))
            {
                __result = false;
                intersectionDistance = 0.0;
                // selectionBoxIndex can remain whatever it was
                return false; // skip original
            }
        }
        return true;
    }
}
