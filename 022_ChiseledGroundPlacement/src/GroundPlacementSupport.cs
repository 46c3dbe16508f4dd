/*
 * Decides which blocks may stand on or hang from an interior voxel plane of a chiseled block, and
 * checks that the plane under an object's footprint is solid with open space beyond it. The
 * support checks apply, in order, a configurable blacklist, hard exclusions, per-block JSON
 * attributes, partner mod lists and prefix allow-lists. TryResolveSurface turns a hit into a plane
 * and an anchor column, TryGetFootprint turns boxes into an inclusive voxel rectangle, and
 * ValidateSurface tests every footprint column against a grid decoded from VoxelCuboids. The
 * Interact prefix chains these steps and creates ground storage while a placement record is
 * active. The neighbour-change prefix re-validates stored records, and on the server it breaks
 * storage whose support is no longer valid.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ChiseledGroundPlacement;

/// <summary>
/// Shared validation for chiseled floor/ceiling support.
/// The voxel plane is an 0..16 coordinate; block model voxels use 0..15.
/// </summary>
public static class GroundPlacementSupport
{
    /// <summary>
    /// Floor-only allow-list, matched through MatchesPrefix against the block code path, so "chest"
    /// accepts "chest" and "chest-east" but not "chestnut".
    /// </summary>
    private static readonly string[] SupportedPrefixes =
    {
        "chest", "reedchest", "basket", "storagevessel", "barrel", "crate", "skep",
        "table", "chair", "torch", "lantern", "woodbucket", "firepit",
        "groundstorage", "forge", "anvil", "quern", "clayoven", "flowerpot",
        "planter", "mold", "toolmold", "ingotmold"
    };

    /// <summary>
    /// Ceiling-only allow-list; a block whose path starts with "lantern" appears in both lists and
    /// may stand or hang.
    /// </summary>
    private static readonly string[] HangingPrefixes =
    {
        "lantern", "chandelier", "oillamp"
    };

    /// <summary>
    /// Filled by DiscoverGroundStorageCarriers; IsGroundStorageCarrier falls back to reflection on
    /// a cache miss, so the cache only saves lookups and does not decide the result.
    /// </summary>
    private static readonly HashSet<Type> GroundStorageCarrierTypes = new();

    /// <summary>
    /// Source of the blacklist read by IsSupportedOnFace; a null argument to Configure falls back
    /// to a default instance.
    /// </summary>
    private static GroundPlacementConfig config = new();
    /// <summary>
    /// A hit must lie within a quarter voxel of a whole plane: HitPosition.Y 0.5 gives 8.0 and is
    /// accepted, while 0.52 gives 8.32, which is 0.32 away from 8 and is rejected.
    /// </summary>
    private const double PlaneTolerance = 0.25;

    public static void Configure(GroundPlacementConfig configured)
    {
        config = configured?.Copy() ?? new GroundPlacementConfig();
    }

    public static void ResetConfiguration()
    {
        config = new GroundPlacementConfig();
    }

    /// <summary>
    /// Finds vanilla and partner mod block classes that expose GroundStorageProps without
    /// requiring a compile-time reference to that mod.
    /// </summary>
    public static void DiscoverGroundStorageCarriers(IEnumerable<Block> blocks)
    {
        // Clearing first makes each discovery reflect only the given block list.
        GroundStorageCarrierTypes.Clear();
        foreach (Block block in blocks)
        {
            Type type = block.GetType();
            // Matches an instance CreateStorage(IWorldAccessor, BlockSelection, IPlayer) that
            // returns bool, whatever its visibility, so partner classes qualify by signature
            // alone.
            MethodInfo method = type.GetMethod("CreateStorage",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(IWorldAccessor), typeof(BlockSelection), typeof(IPlayer) }, null);
            if (method?.ReturnType == typeof(bool)) GroundStorageCarrierTypes.Add(type);
        }
    }

    /// <summary>
    /// Null is never a carrier; the uncached path repeats the signature test from
    /// DiscoverGroundStorageCarriers but does not add to the cache.
    /// </summary>
    public static bool IsGroundStorageCarrier(Block block)
    {
        if (block == null) return false;
        Type type = block.GetType();
        if (GroundStorageCarrierTypes.Contains(type)) return true;
        MethodInfo method = type.GetMethod("CreateStorage",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
            null, new[] { typeof(IWorldAccessor), typeof(BlockSelection), typeof(IPlayer) }, null);
        return method?.ReturnType == typeof(bool);
    }

    /// <summary>
    /// Includes item-pile blocks and any ground storage carrier. Crates and other non-pile items
    /// still require their explicit allow-list entry.
    /// </summary>
    public static bool IsPileStackMember(Block block) =>
        block is IBlockItemPile || IsGroundStorageCarrier(block);

    /// <summary>
    /// True when the block passes the blacklisted check for either the floor or the ceiling.
    /// </summary>
    public static bool IsSupported(Block block) =>
        IsSupportedOnFace(block, BlockFacing.UP) || IsSupportedOnFace(block, BlockFacing.DOWN);

    public static bool IsSupportedOnFace(Block block, BlockFacing face)
    {
        // Only the UP (floor) and DOWN (ceiling) faces carry meaning here; the blacklist is
        // applied before the attribute and allow-list checks.
        if (block?.Code == null || (face != BlockFacing.UP && face != BlockFacing.DOWN))
            return false;
        if (MatchesBlacklist(config.Blacklist, block.Code, face))
            return false;
        return IsSupportedOnFaceIgnoringBlacklist(block, face);
    }

    /// <summary>
    /// Skips the blacklist, so a blacklist entry changes whether placement is allowed but not which
    /// blocks are treated as needing patches.
    /// </summary>
    internal static bool RequiresRuntimePatches(Block block) =>
        IsSupportedOnFaceIgnoringBlacklist(block, BlockFacing.UP)
        || IsSupportedOnFaceIgnoringBlacklist(block, BlockFacing.DOWN);

    /// <summary>
    /// Check order matters: hard exclusions beat everything, beds and grounded multiblock
    /// controllers are floor-only, an explicit JSON attribute then decides in either direction, and
    /// only after that do partner lists and prefixes apply.
    /// </summary>
    internal static bool IsSupportedOnFaceIgnoringBlacklist(Block block, BlockFacing face)
    {
        string path = block?.Code?.Path;
        if (path == null || (face != BlockFacing.UP && face != BlockFacing.DOWN)) return false;
        if (IsHardExcluded(block)) return false;
        bool standalonePlacedBlock = block is BlockBed || GroundMultiblockSupport.IsGroundedStandardController(block);
        if (standalonePlacedBlock && face != BlockFacing.UP) return false;

        // Ceiling placement reads the ceiling attribute and floor placement reads the ground
        // attribute.
        string attribute = face == BlockFacing.DOWN ? "recessedCeilingPlaceable" : "recessedGroundPlaceable";
        JsonObject json = block.Attributes?[attribute];
        // An explicit false here removes a block that a prefix list would otherwise accept.
        if (json?.Exists == true) return json.AsBool();
        if (standalonePlacedBlock) return true;
        if (VerifiedModCompatibility.IsSupported(block.Code, face)) return true;

        // On the ceiling, only hanging prefixes count; pile members and ground signs are
        // floor-only.
        if (face == BlockFacing.DOWN)
        {
            foreach (string candidate in HangingPrefixes)
                if (MatchesPrefix(path, candidate)) return true;
            return false;
        }

        if (IsPileStackMember(block)) return true;
        if (IsGroundSign(block)) return true;
        foreach (string candidate in SupportedPrefixes)
            if (MatchesPrefix(path, candidate)) return true;
        return false;
    }

    /// <summary>
    /// A sign qualifies only if its path is "sign" or starts with "sign-". An "attachment" variant
    /// decides when present, compared case-insensitively with "ground"; otherwise the path must
    /// contain "-ground-" or end in "-ground", as "sign-ground-north" does.
    /// </summary>
    private static bool IsGroundSign(Block block)
    {
        string path = block.Code.Path;
        if (!MatchesPrefix(path, "sign")) return false;
        return block.Variant?.TryGetValue("attachment", out string attachment) == true
            ? attachment.Equals("ground", StringComparison.OrdinalIgnoreCase)
            : path.Contains("-ground-", StringComparison.Ordinal) || path.EndsWith("-ground", StringComparison.Ordinal);
    }

    /// <summary>
    /// Any match excludes the block, even if its JSON attribute says true. A standard multiblock
    /// whose controller offset is missing or has nonzero Y is excluded along with doors, plants and
    /// multiblock parts.
    /// </summary>
    private static bool IsHardExcluded(Block block)
    {
        if (block is BlockMultiblock || GroundMultiblockSupport.IsMechanicalException(block)) return true;
        foreach (BlockBehavior behavior in block.BlockBehaviors ?? Array.Empty<BlockBehavior>())
            if (behavior is BlockBehaviorDoor) return true;
        if (GroundMultiblockSupport.TryGetStandardBehavior(block, out BlockBehaviorMultiblock standard) &&
            (standard.ControllerPositionRel == null || standard.ControllerPositionRel.Y != 0))
            return true;
        if (block is BlockPlant) return true;

        string path = block.Code.Path;
        // Door classes are also recognised by full type name.
        string type = block.GetType().FullName ?? "";
        return MatchesPrefix(path, "sapling") || MatchesPrefix(path, "door") ||
               MatchesPrefix(path, "painting") ||
               (MatchesPrefix(path, "banner") && path.Contains("-wall-", StringComparison.Ordinal)) ||
               type == "Vintagestory.GameContent.BlockDoor" ||
               type == "Vintagestory.GameContent.BlockBaseDoor";
    }

    /// <summary>
    /// Exact path or prefix followed by a hyphen: "door" matches "door-oak" but not "doorway".
    /// </summary>
    private static bool MatchesPrefix(string path, string prefix) =>
        path.Equals(prefix, StringComparison.Ordinal) || path.StartsWith(prefix + "-", StringComparison.Ordinal);

    /// <summary>
    /// Entries are compared case-insensitively with the full code as given by
    /// AssetLocation.ToString, in "domain:path" form. An optional "floor:", "ceiling:" or "both:"
    /// scope limits the face, and a trailing "*" makes the entry a prefix match. For example,
    /// "ceiling:game:lantern-*" stops hanging lanterns but leaves floor lanterns alone. A null
    /// list, or blank entries, match nothing.
    /// </summary>
    internal static bool MatchesBlacklist(string[] entries, AssetLocation code, BlockFacing face)
    {
        if (entries == null) return false;
        string blockCode = code.ToString();
        foreach (string raw in entries)
        {
            string pattern = raw?.Trim() ?? "";
            if (pattern.Length == 0) continue;

            bool matchesFace = true;
            if (pattern.StartsWith("floor:", StringComparison.OrdinalIgnoreCase))
            {
                matchesFace = face == BlockFacing.UP;
                // Strips the six characters of "floor:"; the ceiling and both branches strip 8 and
                // 5 for their own scopes.
                pattern = pattern.Substring(6);
            }
            else if (pattern.StartsWith("ceiling:", StringComparison.OrdinalIgnoreCase))
            {
                matchesFace = face == BlockFacing.DOWN;
                pattern = pattern.Substring(8);
            }
            else if (pattern.StartsWith("both:", StringComparison.OrdinalIgnoreCase))
            {
                matchesFace = true;
                pattern = pattern.Substring(5);
            }

            // A scope with nothing after it, such as "floor:", is skipped. A bare "*" leaves an
            // empty prefix and so matches every code.
            if (!matchesFace || pattern.Length == 0) continue;
            bool wildcard = pattern.EndsWith('*');
            string value = wildcard ? pattern[..^1] : pattern;
            bool matches = wildcard
                ? blockCode.StartsWith(value, StringComparison.OrdinalIgnoreCase)
                : blockCode.Equals(value, StringComparison.OrdinalIgnoreCase);
            if (matches) return true;
        }
        return false;
    }

    /// <summary>
    /// Resolves a floor or ceiling hit on a chiseled block to an interior voxel plane. A hit on the
    /// block's outer boundary sets exteriorBoundary and is left to vanilla placement.
    /// </summary>
    public static bool TryResolveSurface(BlockEntityMicroBlock entity, BlockSelection selection, out GroundSurfaceHit hit,
        out bool exteriorBoundary)
    {
        hit = default;
        exteriorBoundary = false;
        if (entity?.VoxelCuboids == null || selection?.HitPosition == null ||
            (selection.Face != BlockFacing.UP && selection.Face != BlockFacing.DOWN)) return false;
        // HitPosition is block-local in the 0..1 range, so multiplying by 16 gives voxel units.
        double raw = selection.HitPosition.Y * 16.0;
        if (!double.IsFinite(raw)) return false;
        int rounded = (int)Math.Round(raw);
        if (rounded < 0 || rounded > 16 || Math.Abs(raw - rounded) >= PlaneTolerance) return false;
        bool down = selection.Face == BlockFacing.DOWN;
        // A floor hit on plane 16 is the block's top and a ceiling hit on plane 0 is its bottom;
        // both are outer faces and are handed back to vanilla through exteriorBoundary.
        if ((!down && rounded == 16) || (down && rounded == 0))
        {
            exteriorBoundary = true;
            return false;
        }
        // A floor on plane 0 would need a voxel at y = -1, and a ceiling on plane 16 would need y
        // = 16, so both are rejected as non-exterior failures.
        if ((!down && rounded < 1) || (down && rounded > 15)) return false;
        // The anchor column is the voxel under the hit point, clamped to 0..15.
        int x = ClampVoxel(selection.HitPosition.X), z = ClampVoxel(selection.HitPosition.Z);
        bool[,,] voxels = BuildVoxelGrid(entity);
        if (!down)
        {
            // On a floor at plane 8, voxel y=7 must be filled and y=8..15 must all be empty.
            if (!voxels[x, rounded - 1, z]) return false;
            for (int y = rounded; y < 16; y++) if (voxels[x, y, z]) return false;
        }
        else
        {
            // On a ceiling at plane 8, voxel y=8 must be filled and y=0..7 must all be empty.
            if (!voxels[x, rounded, z]) return false;
            for (int y = 0; y < rounded; y++) if (voxels[x, y, z]) return false;
        }
        hit = new GroundSurfaceHit(rounded, x, z);
        return true;
    }

    /// <summary>
    /// Builds a voxel footprint from the block's collision or selection boxes. Without any box
    /// the footprint covers the entire 1×1 support.
    /// </summary>
    public static bool TryGetFootprint(Block block, IBlockAccessor accessor, BlockPos objectPos,
        out int minX, out int minZ, out int maxX, out int maxZ)
    {
        // The full 0..15 square is the result when the block reports no boxes, and that case
        // returns true.
        minZ = minX = 0;
        maxZ = maxX = 15;
        Cuboidf[] boxes = block.GetCollisionBoxes(accessor, objectPos);
        if (boxes == null || boxes.Length == 0) boxes = block.GetSelectionBoxes(accessor, objectPos);
        if (boxes == null || boxes.Length == 0) return true;

        // Starting with inverted extents lets the first box set them; the loop then builds the XZ
        // union of all boxes.
        float x1 = 1f, z1 = 1f, x2 = 0f, z2 = 0f;
        foreach (Cuboidf box in boxes)
        {
            x1 = Math.Min(x1, box.X1);
            z1 = Math.Min(z1, box.Z1);
            x2 = Math.Max(x2, box.X2);
            z2 = Math.Max(z2, box.Z2);
        }
        minX = Math.Clamp((int)Math.Floor(x1 * 16f), 0, 15);
        minZ = Math.Clamp((int)Math.Floor(z1 * 16f), 0, 15);
        // Ceiling minus one turns the exclusive outer edge into an inclusive voxel index: X from
        // 0.25 to 0.75 gives minX floor(4)=4 and maxX ceil(12)-1=11.
        maxX = Math.Clamp((int)Math.Ceiling(x2 * 16f) - 1, 0, 15);
        maxZ = Math.Clamp((int)Math.Ceiling(z2 * 16f) - 1, 0, 15);
        // False only when clamping leaves an empty range on either axis.
        return minX <= maxX && minZ <= maxZ;
    }

    public static bool TryGetFootprint(Cuboidf box, out int minX, out int minZ, out int maxX, out int maxZ)
    {
        minX = minZ = 0;
        maxX = maxZ = 15;
        // A null, non-finite or zero-width box yields the full 0..15 footprint and returns true,
        // not false.
        if (box == null) return true;
        if (!float.IsFinite(box.X1) || !float.IsFinite(box.Z1) || !float.IsFinite(box.X2) ||
            !float.IsFinite(box.Z2) || box.X2 <= box.X1 || box.Z2 <= box.Z1) return true;
        minX = Math.Clamp((int)Math.Floor(box.X1 * 16f), 0, 15);
        minZ = Math.Clamp((int)Math.Floor(box.Z1 * 16f), 0, 15);
        maxX = Math.Clamp((int)Math.Ceiling(box.X2 * 16f) - 1, 0, 15);
        maxZ = Math.Clamp((int)Math.Ceiling(box.Z2 * 16f) - 1, 0, 15);
        return minX <= maxX && minZ <= maxZ;
    }

    /// <summary>
    /// Floor-only shortcut used by the ground storage prefix.
    /// </summary>
    public static bool ValidatePlatform(BlockEntityMicroBlock entity, int plane, int minX, int minZ, int maxX, int maxZ) =>
        ValidateSurface(entity, GroundPlacementDirection.Floor, plane, minX, minZ, maxX, maxZ);

    public static bool ValidateSurface(BlockEntityMicroBlock entity, GroundPlacementDirection direction,
        int plane, int minX, int minZ, int maxX, int maxZ)
    {
        // Only planes 1..15 can have both a support voxel and open space. Footprint bounds must
        // already lie within 0..15, as TryGetFootprint guarantees, or the grid indexing goes out
        // of range.
        if (plane < 1 || plane > 15 || entity?.VoxelCuboids == null) return false;
        bool[,,] voxels = BuildVoxelGrid(entity);
        for (int x = minX; x <= maxX; x++)
        for (int z = minZ; z <= maxZ; z++)
        {
            // Each column uses the same test as TryResolveSurface, so one column that is hollow or
            // covered fails the whole footprint.
            if (direction == GroundPlacementDirection.Ceiling)
            {
                if (!voxels[x, plane, z]) return false;
                for (int y = 0; y < plane; y++) if (voxels[x, y, z]) return false;
            }
            else
            {
                if (!voxels[x, plane - 1, z]) return false;
                for (int y = plane; y < 16; y++) if (voxels[x, y, z]) return false;
            }
        }
        return true;
    }

    public static GroundPlacementValidation Validate(IWorldAccessor world, GroundPlacementRecord record)
    {
        if (record.SurfacePlane < 1 || record.SurfacePlane > 15) return GroundPlacementValidation.Invalid;
        // An unloaded chunk at either position gives Unavailable, so a support that is not yet
        // loaded is not treated as broken.
        if (world.BlockAccessor.GetChunkAtBlockPos(record.ObjectPos) == null ||
            world.BlockAccessor.GetChunkAtBlockPos(record.SupportPos) == null)
            return GroundPlacementValidation.Unavailable;
        Block block = world.BlockAccessor.GetBlock(record.ObjectPos);
        // The blacklist is ignored here, so adding a blacklist entry later does not invalidate
        // objects already placed.
        if (!IsSupportedOnFaceIgnoringBlacklist(block, record.SupportFace))
            return GroundPlacementValidation.Invalid;
        if (block is BlockBed) return GroundMultiblockSupport.ValidateBed(world, record, block);
        if (GroundMultiblockSupport.IsGroundedStandardController(block))
            return GroundMultiblockSupport.ValidateStandard(world, record, block);
        // The support must still be a chiseled block; the stored direction, plane and footprint
        // are then checked again against its current voxels.
        if (world.BlockAccessor.GetBlockEntity(record.SupportPos) is not BlockEntityMicroBlock entity)
            return GroundPlacementValidation.Invalid;
        return ValidateSurface(entity, record.Direction, record.SurfacePlane,
            record.FootprintMinX, record.FootprintMinZ, record.FootprintMaxX, record.FootprintMaxZ)
            ? GroundPlacementValidation.Valid : GroundPlacementValidation.Invalid;
    }

    /// <summary>
    /// Each packed cuboid is decoded into half-open bounds [x1,x2), [y1,y2), [z1,z2) and filled
    /// into a grid indexed [x,y,z]; the material output is discarded. The grid is rebuilt on every
    /// call.
    /// </summary>
    public static bool[,,] BuildVoxelGrid(BlockEntityMicroBlock entity)
    {
        bool[,,] voxels = new bool[16, 16, 16];
        foreach (uint cuboid in entity.VoxelCuboids)
        {
            BlockEntityMicroBlock.FromUint(cuboid, out int x1, out int y1, out int z1,
                out int x2, out int y2, out int z2, out _);
            for (int x = x1; x < x2; x++)
            for (int y = y1; y < y2; y++)
            for (int z = z1; z < z2; z++) voxels[x, y, z] = true;
        }
        return voxels;
    }

    /// <summary>
    /// 0.999 gives 15; exactly 1.0 gives 16, which is clamped to 15.
    /// </summary>
    private static int ClampVoxel(double value) => Math.Clamp((int)Math.Floor(value * 16.0), 0, 15);
}

/// <summary>
/// Places ground storage on a recessed floor inside a chiseled block when the player
/// sneak-places onto it.
/// </summary>
[HarmonyPatch(typeof(CollectibleBehaviorGroundStorable), "Interact")]
[HarmonyAfter(new[] { ModCompatibility.DenseGroundStorageModId, ModCompatibility.ChiseledWallMountingModId })]
public static class ChiseledGroundStoragePlacementPatch
{
    // Returning true lets vanilla Interact run. Returning false after PreventInteraction consumes
    // the click so vanilla cannot place on top of the chiseled block instead. Only sneak-clicks on
    // an upward face are considered.
    [HarmonyPrefix]
    public static bool Prefix(ItemSlot itemslot, EntityAgent byEntity, BlockSelection blockSel,
        ref EnumHandHandling handHandling, ref EnumHandling handling)
    {
        IWorldAccessor world = byEntity?.World;
        if (world == null || byEntity.Controls?.ShiftKey != true ||
            blockSel?.Face != BlockFacing.UP || blockSel.HitPosition == null) return true;

        CollectibleBehaviorGroundStorable behavior =
            itemslot?.Itemstack?.Collectible.GetBehavior<CollectibleBehaviorGroundStorable>();
        GroundStorageProperties props = behavior?.StorageProps;
        // WallHalves layouts are left to the wall mounting mod.
        if (props == null || ModCompatibility.FloorLayoutOwnedByWallMounting(props.Layout)) return true;
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityMicroBlock chiseled) return true;

        // The container goes in the block space above the chiseled support.
        BlockPos occupiedPos = blockSel.Position.UpCopy();
        if (world.BlockAccessor.GetBlockEntity(occupiedPos) is BlockEntityGroundStorage)
        {
            // Vanilla refilling uses the existing container; never chisel support beneath it.
            return true;
        }
        // A dense chisel that holds items blocks both this placement and vanilla placement.
        if (ModCompatibility.DenseChiselHasStoredItems(chiseled))
        {
            ChiseledGroundStoragePlacementPatch.PreventInteraction(ref handHandling, ref handling);
            return false;
        }
        // Non-player entities, a missing groundstorage block, or a dense chisel that claims the
        // interaction all fall through to vanilla.
        if (byEntity is not EntityPlayer playerEntity ||
            world.PlayerByUid(playerEntity.PlayerUID) is not IPlayer player ||
            world.GetBlock(new AssetLocation("game", "groundstorage")) is not BlockGroundStorage container ||
            ModCompatibility.DenseOwnsGroundStorage(world, player, chiseled, props.Layout))
        {
            return true;
        }
        if (!world.Claims.TryAccess(player, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak) ||
            !world.Claims.TryAccess(player, occupiedPos, EnumBlockAccessFlags.BuildOrBreak))
        {
            // Resync the slot and the target block so the denied placement does not linger on the client.
            itemslot?.MarkDirty();
            world.BlockAccessor.MarkBlockDirty(occupiedPos, player);
            ChiseledGroundStoragePlacementPatch.PreventInteraction(ref handHandling, ref handling);
            return false;
        }

        if (!GroundPlacementSupport.TryResolveSurface(chiseled, blockSel, out GroundSurfaceHit hit,
            out bool exteriorBoundary))
        {
            // Outer-face hits are handed to vanilla; interior hits that fail to resolve are
            // consumed.
            if (exteriorBoundary) return true;
            ChiseledGroundStoragePlacementPatch.PreventInteraction(ref handHandling, ref handling);
            return false;
        }
        // Placement also fails when the space above has Replaceable below 6000.
        if (!GroundPlacementSupport.TryGetFootprint(props.CollisionBox ?? props.SelectionBox,
                out int minX, out int minZ, out int maxX, out int maxZ) ||
            world.BlockAccessor.GetBlock(occupiedPos).Replaceable < 6000 ||
            !GroundPlacementSupport.ValidatePlatform(chiseled, hit.Plane, minX, minZ, maxX, maxZ))
        {
            ChiseledGroundStoragePlacementPatch.PreventInteraction(ref handHandling, ref handling);
            return false;
        }

        // "N" formatting gives a 32-digit hex id without hyphens; the object position, plane,
        // anchor and footprint are stored so Validate can re-check them later.
        var record = new GroundPlacementRecord
        {
            PlacementId = Guid.NewGuid().ToString("N"), ObjectX = occupiedPos.X, ObjectY = occupiedPos.Y,
            ObjectZ = occupiedPos.Z, Dimension = occupiedPos.dimension, SurfacePlane = hit.Plane,
            AnchorX = hit.AnchorX, AnchorZ = hit.AnchorZ, FootprintMinX = minX, FootprintMinZ = minZ,
            FootprintMaxX = maxX, FootprintMaxZ = maxZ
        };
        record.SetSupport(blockSel.Position);

        // The record is active while vanilla creates the container, so the patched support
        // checks accept the recessed floor.
        bool success;
        // Both scopes are disposed when CreateStorage returns or throws, in reverse order of
        // creation.
        using (GroundPlacementRuntime.UsePlacement(record))
        using (GroundPlacementRuntime.AllowAttachment(blockSel.Position))
            success = container.CreateStorage(world, blockSel, player);
        // On failure the handling values are left unchanged.
        if (!success) return false;

        // The record is stored only after creation succeeds, and the new entity is then marked
        // dirty so clients rebuild its mesh and state.
        GroundPlacementRuntime.Add(world, record);
        if (world.BlockAccessor.GetBlockEntity(occupiedPos) is BlockEntityGroundStorage entity)
        {
            entity.MarkMeshesDirty();
            entity.MarkDirty(true);
        }
        ChiseledGroundStoragePlacementPatch.PreventInteraction(ref handHandling, ref handling);
        return false;
    }

    // Stops both the default hand action and any later behaviours.
    internal static void PreventInteraction(ref EnumHandHandling handHandling, ref EnumHandling handling)
    {
        handHandling = EnumHandHandling.PreventDefaultAction;
        handling = EnumHandling.PreventSubsequent;
    }

    // Harmony runs postfixes even when the prefix skipped the original, so reconciliation happens
    // after every Interact, whether or not the placement came from this patch.
    [HarmonyPostfix]
    public static void Postfix(EntityAgent byEntity, BlockSelection blockSel)
    {
        IWorldAccessor world = byEntity?.World;
        if (world != null && blockSel != null)
            GroundPlacementRuntime.ReconcileVerticalStackAt(world, blockSel.Position);
    }
}

/// <summary>
/// Only positions that have a stored placement record are affected; all others go straight to
/// vanilla.
/// </summary>
[HarmonyPatch(typeof(BlockGroundStorage), "OnNeighbourBlockChange")]
public static class ChiseledGroundStorageNeighbourPatch
{
    [HarmonyPrefix]
    public static bool Prefix(IWorldAccessor world, BlockPos pos, out IDisposable __state)
    {
        __state = null;
        if (!GroundPlacementStore.TryGet(world.BlockAccessor, pos, out GroundPlacementRecord record)) return true;
        var validation = GroundPlacementSupport.Validate(world, record);

        // On the server, an invalid support breaks the placed storage right away instead of
        // letting vanilla handle the neighbour change.
        if (world.Side == EnumAppSide.Server && validation == GroundPlacementValidation.Invalid)
        {
            GroundPlacementRuntime.BreakIfInvalid(world, record);
            return false;
        }

        // A valid or not yet loaded support lets vanilla run with the attachment allowed.
        __state = GroundPlacementRuntime.AllowAttachment(record.SupportPos);
        return true;
    }

    /// <summary>
    /// Runs whether or not the original threw, so the attachment scope opened in the prefix is
    /// always disposed. Returning __exception passes any error on unchanged.
    /// </summary>
    [HarmonyFinalizer]
    public static Exception Finalizer(Exception __exception, IDisposable __state)
    {
        __state?.Dispose();
        return __exception;
    }
}
