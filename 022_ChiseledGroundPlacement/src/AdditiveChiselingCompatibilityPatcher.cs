/*
 * Looks up an optional compatibility method by type name and, when it exists, attaches a postfix
 * that hands that method's microblock argument to the placement runtime for revalidation.
 */
using HarmonyLib;
using System;
using Vintagestory.GameContent;

namespace ChiseledGroundPlacement;

/// <summary>
/// Applies post-solid-core wall support rules once AdditiveChiseling has
/// finished restoring the block entity from a newly assigned solid core.
/// </summary>
public static class AdditiveChiselingCompatibilityPatcher
{
    private const string CompatibilityTypeName =
        "AdditiveChiseling.OptionalChiselModCompatibility";
    private const string RevalidateMethodName = "RevalidateWallMounts";

    public static void Patch(Harmony harmony)
    {
        var method = AccessTools.TypeByName(CompatibilityTypeName)
            ?.GetMethod(
                RevalidateMethodName,
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.NonPublic,
                null,
                new[] { typeof(BlockEntityMicroBlock) },
                null);
        // A null method means the optional type or its single-microblock overload is not loaded,
        // so nothing is patched; the owner check keeps a repeat call from stacking a second
        // postfix.
        if (method == null ||
            (Harmony.GetPatchInfo(method)?.Owners.Contains(harmony.Id) ?? false))
        {
            return;
        }
        harmony.Patch(method, postfix: new HarmonyMethod(
            typeof(AdditiveChiselingCompatibilityPatcher), nameof(Postfix)));
    }

    /// <summary>
    /// __0 binds by position to the patched method's first parameter, the microblock whose wall
    /// mounts were just revalidated.
    /// </summary>
    public static void Postfix(BlockEntityMicroBlock __0)
    {
        GroundPlacementRuntime.Revalidate(__0);
    }
}
