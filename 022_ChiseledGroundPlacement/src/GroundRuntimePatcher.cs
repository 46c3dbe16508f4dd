using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;

namespace ChiseledGroundPlacement;

/// <summary>
/// Applies the patches that need the loaded blocks or the engine's runtime types. Every method may run
/// again (both sides in one process, and again when the server config arrives): a method this Harmony id
/// already patched is skipped.
/// </summary>
public static class GroundRuntimePatcher
{
    private const BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Placement, boxes, interaction, removal and particles of every block type that can stand recessed,
    /// and the renderers beside those block types.
    /// </summary>
    public static void PatchBlocks(Harmony harmony, IEnumerable<Block> blocks)
    {
        var types = new HashSet<Type>();
        var piles = new HashSet<Type>();
        foreach (Block block in blocks)
        {
            if (block == null || !GroundPlacementSupport.RequiresRuntimePatches(block)) continue;
            types.Add(block.GetType());
            if (GroundPlacementSupport.IsPileStackMember(block)) piles.Add(block.GetType());
        }

        foreach (Type type in types)
        {
            Patch(harmony, Find(type, "TryPlaceBlock", typeof(IWorldAccessor), typeof(IPlayer), typeof(ItemStack), typeof(BlockSelection), typeof(string).MakeByRefType()),
                typeof(GroundPlacementPatch), nameof(GroundPlacementPatch.Prefix), nameof(GroundPlacementPatch.Postfix), nameof(GroundPlacementPatch.Finalizer));
            foreach (string boxes in new[] { "GetCollisionBoxes", "GetSelectionBoxes" })
                Patch(harmony, Find(type, boxes, typeof(IBlockAccessor), typeof(BlockPos)), typeof(GroundPlacedBoxPatch), null, nameof(GroundPlacedBoxPatch.Postfix), null);
            // Interactions take the world and the selection in varying order; the patches scan __args.
            foreach (MethodInfo interaction in type.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .Where(m => m.Name.StartsWith("OnBlockInteract", StringComparison.Ordinal)
                    && m.GetParameters().Any(p => p.ParameterType == typeof(IWorldAccessor))
                    && m.GetParameters().Any(p => p.ParameterType == typeof(BlockSelection)))
                .Select(m => Find(type, m.Name, m.GetParameters().Select(p => p.ParameterType).ToArray())))
            {
                Patch(harmony, interaction, typeof(GroundPlacedInteractionPatch), nameof(GroundPlacedInteractionPatch.Prefix), null, nameof(GroundPlacedInteractionPatch.Finalizer));
                if (piles.Contains(type))
                    Patch(harmony, interaction, typeof(GroundPileInteractionPatch), null, nameof(GroundPileInteractionPatch.Postfix), null);
            }
            Patch(harmony, Find(type, "OnBlockRemoved", typeof(IWorldAccessor), typeof(BlockPos)), typeof(GroundPlacedBlockRemovedPatch), null, nameof(GroundPlacedBlockRemovedPatch.Postfix), null);
            Patch(harmony, Find(type, "OnAsyncClientParticleTick", typeof(IAsyncParticleManager), typeof(BlockPos), typeof(float), typeof(float)),
                typeof(GroundParticlePatch), nameof(GroundParticlePatch.Prefix), null, nameof(GroundParticlePatch.Finalizer));
        }

        // Block entity renderers live beside their blocks: one holding a position and an api draws at
        // that position, one holding a block entity draws at the entity's.
        foreach (Type renderer in types.Select(t => t.Assembly).Distinct().SelectMany(TypesOf)
            .Where(t => !t.IsAbstract && typeof(IRenderer).IsAssignableFrom(t)))
        {
            MethodInfo render = Find(renderer, "OnRenderFrame", typeof(float), typeof(EnumRenderStage));
            if (render == null || render.DeclaringType != renderer) continue;
            bool hasApi = AccessTools.Field(renderer, "api") != null || AccessTools.Field(renderer, "capi") != null;
            if (hasApi && AccessTools.Field(renderer, "pos")?.FieldType == typeof(BlockPos))
                Patch(harmony, render, typeof(GroundSpecialRendererPatch), null, null, null, nameof(GroundSpecialRendererPatch.Transpiler));
            else if (hasApi && renderer.GetFields(InstanceMembers).Any(f => typeof(BlockEntity).IsAssignableFrom(f.FieldType)))
                Patch(harmony, render, typeof(GroundStorageRendererPatch), null, null, null, nameof(GroundStorageRendererPatch.Transpiler));
        }
    }

    /// <summary>Dropped items, cube particles and particle spawns of every world implementation.</summary>
    public static void PatchWorldEffects(Harmony harmony)
    {
        foreach (Type world in LoadedTypes().Where(t => !t.IsAbstract && !t.IsInterface && typeof(IWorldAccessor).IsAssignableFrom(t)))
        {
            foreach (MethodInfo method in world.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                Type[] parameters = method.GetParameters().Select(p => p.ParameterType).ToArray();
                if (method.Name == "SpawnItemEntity" && parameters.Length >= 2 && parameters[0] == typeof(ItemStack) && parameters[1] == typeof(Vec3d))
                    Patch(harmony, method, typeof(GroundSpawnItemPositionPatch), nameof(GroundSpawnItemPositionPatch.Prefix), null, null);
                else if (method.Name == "SpawnCubeParticles" && parameters.Length >= 1 && parameters[0] == typeof(Vec3d))
                    Patch(harmony, method, typeof(GroundSpawnCubePositionPatch), nameof(GroundSpawnCubePositionPatch.FirstPositionPrefix), null, null);
                else if (method.Name == "SpawnCubeParticles" && parameters.Length >= 2 && parameters[0] == typeof(BlockPos) && parameters[1] == typeof(Vec3d))
                    Patch(harmony, method, typeof(GroundSpawnCubePositionPatch), nameof(GroundSpawnCubePositionPatch.SecondPositionPrefix), null, null);
                else if (method.Name == "SpawnParticles" && parameters.Length >= 1 && parameters[0] == typeof(IParticlePropertiesProvider))
                    Patch(harmony, method, typeof(GroundSpawnParticlePatch), nameof(GroundSpawnParticlePatch.Prefix), null, nameof(GroundSpawnParticlePatch.Finalizer));
            }
        }
    }

    /// <summary>Initialize of the ground storage and pile block entities, so a member stacked later inherits the offset.</summary>
    public static void PatchStackInitializers(Harmony harmony)
    {
        foreach (Type type in LoadedTypes().Where(t => !t.IsAbstract && typeof(BlockEntity).IsAssignableFrom(t)
            && (typeof(BlockEntityGroundStorage).IsAssignableFrom(t) || t.Name.Contains("Pile", StringComparison.Ordinal))))
        {
            MethodInfo initialize = type.GetMethod("Initialize", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, new[] { typeof(ICoreAPI) }, null);
            Patch(harmony, initialize, typeof(GroundStackInitializationPatch), null, nameof(GroundStackInitializationPatch.Postfix), null);
        }
    }

    /// <summary>The chunk tesselator's per-block methods, which take the shared TCTCache first.</summary>
    public static void PatchTesselators(Harmony harmony)
    {
        // This assembly's own patch methods take the TCTCache first too, and are left out.
        foreach (Type type in LoadedTypes().Where(t => !t.IsInterface && t.Assembly != typeof(GroundRuntimePatcher).Assembly))
        {
            foreach (MethodInfo method in type.GetMethods(InstanceMembers | BindingFlags.DeclaredOnly))
            {
                ParameterInfo[] parameters = ParametersOf(method);
                if (method.IsAbstract || parameters.Length == 0 || parameters[0].ParameterType != typeof(TCTCache)) continue;
                Patch(harmony, method, typeof(GroundTesselationPatch), nameof(GroundTesselationPatch.Prefix), null, nameof(GroundTesselationPatch.Finalizer));
            }
        }
    }

    /// <summary>The method the type runs, found on the class that declares it.</summary>
    private static MethodInfo Find(Type type, string name, params Type[] parameters)
    {
        MethodInfo method = type.GetMethod(name, InstanceMembers, null, parameters, null);
        if (method == null || method.IsAbstract) return null;
        return method.DeclaringType == type ? method : method.DeclaringType.GetMethod(name, InstanceMembers | BindingFlags.DeclaredOnly, null, parameters, null);
    }

    private static void Patch(Harmony harmony, MethodInfo method, Type patchType, string prefix, string postfix, string finalizer, string transpiler = null)
    {
        if (method == null) return;
        Patches info = Harmony.GetPatchInfo(method);
        bool Owned(IEnumerable<HarmonyLib.Patch> patches) => patches.Any(p => p.owner == harmony.Id && p.PatchMethod.DeclaringType == patchType);
        if (info != null && (Owned(info.Prefixes) || Owned(info.Postfixes) || Owned(info.Finalizers) || Owned(info.Transpilers))) return;
        harmony.Patch(method,
            prefix == null ? null : new HarmonyMethod(patchType, prefix),
            postfix == null ? null : new HarmonyMethod(patchType, postfix),
            transpiler == null ? null : new HarmonyMethod(patchType, transpiler),
            finalizer == null ? null : new HarmonyMethod(patchType, finalizer));
    }

    private static IEnumerable<Type> LoadedTypes() => AppDomain.CurrentDomain.GetAssemblies().SelectMany(TypesOf);

    private static IEnumerable<Type> TypesOf(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException error) { return error.Types.Where(type => type is not null); }
        catch { return Array.Empty<Type>(); }
    }

    /// <summary>No parameters when a parameter's type lives in an assembly that is not there (OpenTK's System.Drawing).</summary>
    private static ParameterInfo[] ParametersOf(MethodInfo method)
    {
        try { return method.GetParameters(); }
        catch { return Array.Empty<ParameterInfo>(); }
    }
}
