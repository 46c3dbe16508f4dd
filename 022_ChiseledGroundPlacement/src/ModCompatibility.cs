/*
 * Bridges to the dense ground storage mod through reflection, so no compile-time reference is
 * needed. Configure resolves its types and members once when that mod is enabled, and Reset clears
 * them. Missing members or throwing calls fall back to fixed answers: stored items are assumed
 * present and placement is allowed, while the dedicated key counts as in use only when its call
 * throws.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace ChiseledGroundPlacement;

internal static class ModCompatibility
{
    internal const string DenseGroundStorageModId = "densegroundstorage";
    internal const string ChiseledWallMountingModId = "chiseledwallmounting";
    private const string DenseChiselTypeName = "DenseGroundStorage.BlockEntityDenseChisel";
    private const string DensePolicyTypeName = "DenseGroundStorage.DensePlacementPolicy";

    /// <summary>
    /// Stays false unless Configure saw the mod enabled; IsDenseChisel checks it first, so all
    /// helpers report nothing when the mod is disabled.
    /// </summary>
    private static bool denseGroundStorageEnabled;
    private static Type denseChiselType;
    private static PropertyInfo denseHasStoredItems;
    private static MethodInfo denseAllowsPlacement;
    private static MethodInfo denseUsesDedicatedKey;

    public static void Configure(ICoreAPI api)
    {
        denseGroundStorageEnabled = api.ModLoader.IsModEnabled(DenseGroundStorageModId);
        if (!denseGroundStorageEnabled) return;

        // Any member that does not resolve stays null, and its wrapper then returns its fallback
        // value.
        denseChiselType = AccessTools.TypeByName(DenseChiselTypeName);
        denseHasStoredItems = denseChiselType?.GetProperty("HasStoredItems", BindingFlags.Instance | BindingFlags.Public);
        Type policy = AccessTools.TypeByName(DensePolicyTypeName);
        denseAllowsPlacement = policy?.GetMethod("AllowsDensePlacement", BindingFlags.Public | BindingFlags.Static,
            null, new[] { typeof(EnumAppSide), typeof(IPlayer), typeof(bool) }, null);
        denseUsesDedicatedKey = policy?.GetMethod("UsesDedicatedKey", BindingFlags.Public | BindingFlags.Static,
            null, new[] { typeof(EnumAppSide) }, null);
    }

    /// <summary>
    /// False for any support that is not a dense chisel. Otherwise occupancy, key policy and
    /// placement policy are queried and combined by DenseOwnsVanillaInteraction.
    /// </summary>
    public static bool DenseOwnsGroundStorage(IWorldAccessor world, IPlayer player,
        BlockEntityMicroBlock micro, EnumGroundStorageLayout layout)
    {
        if (!IsDenseChisel(micro)) return false;
        bool occupied = DenseChiselHasStoredItems(micro);
        return DenseOwnsVanillaInteraction(layout, occupied, DenseUsesDedicatedKey(world.Side),
            DenseAllowsPlacement(world.Side, player, occupied));
    }

    // An occupied dense chisel is always owned by the dense mod; an empty one only for quadrant
    // placement when its policy allows it without the dedicated key.
    internal static bool DenseOwnsVanillaInteraction(EnumGroundStorageLayout layout, bool occupied,
        bool usesDedicatedKey, bool allowsDensePlacement) =>
        occupied || layout == EnumGroundStorageLayout.Quadrants && !usesDedicatedKey && allowsDensePlacement;

    /// <summary>
    /// A dense chisel whose property is missing or throws counts as occupied, which makes the
    /// Interact prefix block placement.
    /// </summary>
    public static bool DenseChiselHasStoredItems(BlockEntityMicroBlock micro)
    {
        if (!IsDenseChisel(micro)) return false;
        if (denseHasStoredItems == null) return true;
        try { return denseHasStoredItems.GetValue(micro) is bool value && value; }
        catch { return true; }
    }

    public static void Reset()
    {
        denseGroundStorageEnabled = false;
        denseChiselType = null;
        denseHasStoredItems = null;
        denseAllowsPlacement = null;
        denseUsesDedicatedKey = null;
    }

    internal static bool FloorLayoutOwnedByWallMounting(EnumGroundStorageLayout layout) =>
        layout == EnumGroundStorageLayout.WallHalves;

    /// <summary>
    /// Matches subclasses as well through IsInstanceOfType.
    /// </summary>
    private static bool IsDenseChisel(BlockEntityMicroBlock micro) =>
        denseGroundStorageEnabled && denseChiselType?.IsInstanceOfType(micro) == true;

    private static bool DenseAllowsPlacement(EnumAppSide side, IPlayer player, bool occupied)
    {
        if (denseAllowsPlacement == null) return true;
        try
        {
            return denseAllowsPlacement.Invoke(null, new object[] { side, player, occupied }) is bool value && value;
        }
        catch { return true; }
    }

    /// <summary>
    /// A missing method means no dedicated key, but a throwing call counts as needing one, which
    /// stops the dense mod from claiming an empty chisel.
    /// </summary>
    private static bool DenseUsesDedicatedKey(EnumAppSide side)
    {
        if (denseUsesDedicatedKey == null) return false;
        try
        {
            return denseUsesDedicatedKey.Invoke(null, new object[] { side }) is bool value && value;
        }
        catch { return true; }
    }
}
