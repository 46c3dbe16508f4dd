/*
 * Finds each concrete ItemDryGrass subclass that declares its own OnHeldInteractStart with the
 * exact base signature and attaches a prefix, postfix and finalizer to it. The prefix repeats the
 * chiseled-surface checks of the base dry-grass patch but validates a fixed full footprint. The
 * postfix adds the record when a firepit or pile-stack member appeared above and reconciles the
 * vertical stack, and the finalizer disposes the contexts the prefix opened.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ChiseledGroundPlacement;

public static class FirepitDiagnosticsPatcher
{
    /// <summary>
    /// Parameter list of OnHeldInteractStart, ending in a ref EnumHandHandling; an override with
    /// any other signature is not found and stays unpatched.
    /// </summary>
    private static readonly Type[] InteractionArguments = new[]
    {
        typeof(ItemSlot), typeof(EntityAgent), typeof(BlockSelection),
        typeof(EntitySelection), typeof(bool),
        typeof(EnumHandHandling).MakeByRefType()
    };

    /// <summary>
    /// Instrument only derived ItemDryGrass overrides, using a DeclaredOnly
    /// lookup. This avoids inherited prefixes that would pair with the
    /// derived method's own finalizer and disturb exception flow.
    /// </summary>
    public static void PatchOverrides(Harmony harmony)
    {
        var prefix = new HarmonyMethod(
            typeof(FirepitInteractionDiagnostics), nameof(FirepitInteractionDiagnostics.Prefix));
        var postfix = new HarmonyMethod(
            typeof(FirepitInteractionDiagnostics), nameof(FirepitInteractionDiagnostics.Postfix));
        var finalizer = new HarmonyMethod(
            typeof(FirepitInteractionDiagnostics), nameof(FirepitInteractionDiagnostics.Finalizer));

        // Scans every loaded assembly, so subclasses from other mods are included if they are
        // loaded when AssetsFinalize calls this.
        foreach (var type in LoadedTypes())
        {
            if (type == typeof(ItemDryGrass) || type.IsAbstract ||
                !typeof(ItemDryGrass).IsAssignableFrom(type)) continue;
            var method = type.GetMethod(
                nameof(ItemDryGrass.OnHeldInteractStart),
                BindingFlags.Public | BindingFlags.Instance |
                BindingFlags.DeclaredOnly | BindingFlags.NonPublic,
                null, InteractionArguments, null);
            // Skips methods this Harmony id already patched, so repeat calls do not stack hooks.
            if (method != null &&
                !(Harmony.GetPatchInfo(method)?.Owners.Contains(harmony.Id) ?? false))
            {
                harmony.Patch(method, prefix, postfix, null, finalizer);
            }
        }
    }

    private static IEnumerable<Type> LoadedTypes()
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e)
            {
                // On a partial load failure the types that did load are still scanned with the
                // null entries dropped; any other failure skips the assembly.
                types = Array.FindAll(e.Types, t => t != null)!;
            }
            catch { continue; }
            foreach (var type in types) yield return type;
        }
    }
}

public static class FirepitInteractionDiagnostics
{
    /// <summary>
    /// Parameters bind by position: __1 is the entity, __2 the selection and __5 the ref hand
    /// handling of the patched override.
    /// </summary>
    public static bool Prefix(
        EntityAgent __1,
        BlockSelection __2,
        ref EnumHandHandling __5,
        out ConstructedGroundPlacementAttempt __state)
    {
        __state = new ConstructedGroundPlacementAttempt();
        var world = __1?.World;
        if (world == null ||
            __1!.Controls?.ShiftKey != true ||
            __2?.Face != BlockFacing.UP ||
            __2.HitPosition == null ||
            __2.DidOffset ||
            world.BlockAccessor.GetBlockEntity(__2.Position)
                is not BlockEntityMicroBlock blockEntity ||
            ModCompatibility.DenseChiselHasStoredItems(blockEntity))
        {
            // A block already holding dense-chisel items stays with the override's own handling.
            return true;
        }

        if (!GroundPlacementSupport.TryResolveSurface(
            blockEntity, __2,
            out var surface, out var exteriorBoundary))
        {
            if (exteriorBoundary) return true;
            __5 = EnumHandHandling.PreventDefault;
            return false;
        }

        // Unlike the base patch, no block footprint is queried; the platform check and the record
        // both use the fixed 0 to 15 range on X and Z.
        var firepitPos = __2.Position.UpCopy(1);
        if (world.BlockAccessor.GetBlock(firepitPos).Replaceable < 6000 ||
            !GroundPlacementSupport.ValidatePlatform(
                blockEntity, surface.Plane, 0, 0, 15, 15))
        {
            __5 = EnumHandHandling.PreventDefault;
            return false;
        }

        var record = new GroundPlacementRecord
        {
            PlacementId = Guid.NewGuid().ToString("N"),
            ObjectX = firepitPos.X, ObjectY = firepitPos.Y,
            ObjectZ = firepitPos.Z, Dimension = firepitPos.dimension,
            SurfacePlane = surface.Plane,
            AnchorX = surface.AnchorX, AnchorZ = surface.AnchorZ,
            FootprintMinX = 0, FootprintMinZ = 0,
            FootprintMaxX = 15, FootprintMaxZ = 15
        };
        record.SetSupport(__2.Position);
        __state = new ConstructedGroundPlacementAttempt
        {
            Record = record,
            World = world,
            PlacementContext = GroundPlacementRuntime.UsePlacement(record),
            AttachmentContext = GroundPlacementRuntime.AllowAttachment(__2.Position)
        };
        return true;
    }

    public static void Postfix(ConstructedGroundPlacementAttempt __state)
    {
        if (__state.Record == null || __state.World == null) return;
        var target = __state.World.BlockAccessor.GetBlock(__state.Record.ObjectPos);
        // Accepts a firepit or any pile-stack member, where the base postfix accepts only
        // firepits.
        if (target is BlockFirepit ||
            GroundPlacementSupport.IsPileStackMember(target))
        {
            GroundPlacementRuntime.Add(__state.World, __state.Record);
            // The new placement may complete a vertical stack of piles.
            GroundPlacementRuntime.ReconcileVerticalStack(
                __state.World, __state.Record);
        }
    }

    public static Exception? Finalizer(
        Exception? __exception, ConstructedGroundPlacementAttempt __state)
    {
        __state?.Dispose();
        return __exception;
    }
}
