/*
 * Finds loaded collectible behaviors by reflection and wraps their OnHeldInteractStart with a
 * Harmony prefix, postfix and finalizer. Only non-abstract behaviors other than
 * CollectibleBehaviorGroundStorable qualify, and each must expose StorageProps and declare the
 * method with the ground-storage argument list. The prefix handles a sneaking click on the top
 * face of a chiseled block. It checks the behavior's layout and footprint against the chiseled
 * surface, then either consumes the click or builds a placement record that it passes on through
 * __state. The postfix registers that record and reconciles the vertical stack. The finalizer
 * disposes the state even when the original throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ChiseledGroundPlacement;

public static class GenericGroundStoragePatcher
{
    /// <summary>
    /// Public and non-public instance members are both searched, so a private StorageProps or
    /// nested property is still found.
    /// </summary>
    private const BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Must match the OnHeldInteractStart parameters exactly, including both by-ref handling enums,
    /// or GetMethod returns null and the type is skipped; the prefix's __0, __1, __2, __5 and __6
    /// bind to these positions.
    /// </summary>
    private static readonly Type[] InteractionArguments =
    [
        typeof(ItemSlot), typeof(EntityAgent), typeof(BlockSelection), typeof(EntitySelection), typeof(bool),
        typeof(EnumHandHandling).MakeByRefType(), typeof(EnumHandling).MakeByRefType()
    ];

    public static void Patch(Harmony harmony)
    {
        var prefix = new HarmonyMethod(typeof(GenericGroundStorageInteractionPatch),
            nameof(GenericGroundStorageInteractionPatch.Prefix));
        var postfix = new HarmonyMethod(typeof(GenericGroundStorageInteractionPatch),
            nameof(GenericGroundStorageInteractionPatch.Postfix));
        var finalizer = new HarmonyMethod(typeof(GenericGroundStorageInteractionPatch),
            nameof(GenericGroundStorageInteractionPatch.Finalizer));

        foreach (Type type in LoadedTypes())
        {
            if (type == typeof(CollectibleBehaviorGroundStorable)
                || type.IsAbstract
                || !typeof(CollectibleBehavior).IsAssignableFrom(type)
                || FindStoragePropertiesMember(type) is null)
                continue;

            // DeclaredOnly limits the match to types that declare the method themselves, so a
            // subclass that only inherits it is not patched through the derived type.
            MethodInfo method = type.GetMethod("OnHeldInteractStart", BindingFlags.DeclaredOnly | InstanceMembers,
                null, InteractionArguments, null);
            if (method is null)
                continue;
            // Skips methods this Harmony id already owns a patch on, so a second Patch call does
            // not stack duplicate prefixes.
            if (Harmony.GetPatchInfo(method)?.Owners.Contains(harmony.Id) == true)
                continue;

            harmony.Patch(method, prefix, postfix, finalizer: finalizer);
        }
    }

    /// <summary>
    /// Gives null when the member is absent or reading it throws; the prefix treats null as a
    /// reason to let the original run.
    /// </summary>
    internal static object GetStorageProperties(object behavior)
    {
        MemberInfo member = FindStoragePropertiesMember(behavior.GetType());
        try
        {
            return member switch
            {
                PropertyInfo property => property.GetValue(behavior),
                FieldInfo field => field.GetValue(behavior),
                _ => null
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Prefers CollisionBox and falls back to SelectionBox; the result is null when neither is a
    /// Cuboidf.
    /// </summary>
    internal static Cuboidf GetFootprintBox(object properties) =>
        GetValue(properties, "CollisionBox") as Cuboidf ?? GetValue(properties, "SelectionBox") as Cuboidf;

    /// <summary>
    /// An enum layout is judged by ModCompatibility. Any other type is compared by its text with
    /// WallHalves, ignoring case, and a null layout gives false.
    /// </summary>
    internal static bool IsWallLayout(object properties)
    {
        object layout = GetValue(properties, "Layout");
        if (layout is EnumGroundStorageLayout groundLayout)
            return ModCompatibility.FloorLayoutOwnedByWallMounting(groundLayout);
        return string.Equals(layout?.ToString(), "WallHalves", StringComparison.OrdinalIgnoreCase);
    }

    private static MemberInfo FindStoragePropertiesMember(Type type) =>
        (MemberInfo)type.GetProperty("StorageProps", InstanceMembers) ?? type.GetField("StorageProps", InstanceMembers);

    /// <summary>
    /// Tries a property, then a field of the same name; a property that exists but holds null also
    /// falls through to the field. Any reflection error yields null.
    /// </summary>
    private static object GetValue(object target, string name)
    {
        try
        {
            return target.GetType().GetProperty(name, InstanceMembers)?.GetValue(target)
                ?? target.GetType().GetField(name, InstanceMembers)?.GetValue(target);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// When an assembly loads only partly, the types that did load are still yielded; an assembly
    /// failing in any other way is skipped.
    /// </summary>
    private static IEnumerable<Type> LoadedTypes()
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException error)
            {
                types = error.Types.Where(type => type is not null).ToArray();
            }
            catch
            {
                continue;
            }

            foreach (Type type in types)
                yield return type;
        }
    }
}

public static class GenericGroundStorageInteractionPatch
{
    /// <summary>
    /// __state is assigned before any early return, so Postfix and Finalizer always receive an
    /// attempt object.
    /// </summary>
    public static bool Prefix(object __instance, ItemSlot __0, EntityAgent __1, BlockSelection __2,
        ref EnumHandHandling __5, ref EnumHandling __6, out ConstructedGroundPlacementAttempt __state)
    {
        EntityAgent byEntity = __1;
        BlockSelection selection = __2;
        __state = new ConstructedGroundPlacementAttempt();
        IWorldAccessor world = byEntity?.World;
        // Only a sneaking entity clicking the UP face with a hit position is handled; everything
        // else runs the original unchanged.
        if (world is null
            || byEntity.Controls?.ShiftKey != true
            || !ReferenceEquals(selection?.Face, BlockFacing.UP)
            || selection.HitPosition is null)
            return true;

        // An existing record at the clicked block leaves state with only the world, so Postfix
        // adds nothing but still reconciles the stack there.
        if (GroundPlacementStore.TryGet(world.BlockAccessor, selection.Position, out _))
        {
            __state = new ConstructedGroundPlacementAttempt { World = world };
            return true;
        }

        object properties = GenericGroundStoragePatcher.GetStorageProperties(__instance);
        if (properties is null
            || GenericGroundStoragePatcher.IsWallLayout(properties)
            || world.BlockAccessor.GetBlockEntity(selection.Position) is not BlockEntityMicroBlock support
            || ModCompatibility.DenseChiselHasStoredItems(support))
            return true;

        // With no resolved surface, passThrough lets the original run; otherwise the click is
        // consumed with nothing placed, by setting both handling values and returning false.
        if (!GroundPlacementSupport.TryResolveSurface(support, selection, out GroundSurfaceHit hit, out bool passThrough))
        {
            if (passThrough)
                return true;
            __5 = EnumHandHandling.PreventDefault;
            __6 = EnumHandling.PreventSubsequent;
            return false;
        }

        // The object goes one block above the support. That cell must have Replaceable of at least
        // 6000, and the footprint must fit on the resolved plane.
        BlockPos objectPos = selection.Position.UpCopy(1);
        if (!GroundPlacementSupport.TryGetFootprint(GenericGroundStoragePatcher.GetFootprintBox(properties),
                out int minX, out int minZ, out int maxX, out int maxZ)
            || world.BlockAccessor.GetBlock(objectPos).Replaceable < 6000
            || !GroundPlacementSupport.ValidatePlatform(support, hit.Plane, minX, minZ, maxX, maxZ))
        {
            __5 = EnumHandHandling.PreventDefault;
            __6 = EnumHandling.PreventSubsequent;
            return false;
        }

        var record = new GroundPlacementRecord
        {
            PlacementId = Guid.NewGuid().ToString("N"),
            ObjectX = objectPos.X,
            ObjectY = objectPos.Y,
            ObjectZ = objectPos.Z,
            Dimension = objectPos.dimension,
            SurfacePlane = hit.Plane,
            AnchorX = hit.AnchorX,
            AnchorZ = hit.AnchorZ,
            FootprintMinX = minX,
            FootprintMinZ = minZ,
            FootprintMaxX = maxX,
            FootprintMaxZ = maxZ
        };
        record.SetSupport(selection.Position);
        // Both contexts are held in the state that Finalizer disposes, so they span the original
        // method's execution.
        __state = new ConstructedGroundPlacementAttempt
        {
            Record = record,
            World = world,
            PlacementContext = GroundPlacementRuntime.UsePlacement(record),
            AttachmentContext = GroundPlacementRuntime.AllowAttachment(selection.Position)
        };
        return true;
    }

    public static void Postfix(BlockSelection __2, ConstructedGroundPlacementAttempt __state)
    {
        BlockSelection selection = __2;
        if (__state.World is null)
            return;

        // The record is added only if the block now at the object position counts as a pile stack
        // member, so a placement the original did not make leaves no record.
        if (__state.Record is not null
            && GroundPlacementSupport.IsPileStackMember(__state.World.BlockAccessor.GetBlock(__state.Record.ObjectPos)))
            GroundPlacementRuntime.Add(__state.World, __state.Record);

        GroundPlacementRuntime.ReconcileVerticalStackAt(__state.World, selection.Position);
    }

    /// <summary>
    /// Returning __exception unchanged lets any error from the original propagate after the state
    /// is disposed.
    /// </summary>
    public static Exception Finalizer(Exception __exception, ConstructedGroundPlacementAttempt __state)
    {
        __state.Dispose();
        return __exception;
    }
}
