/*
 * Sets fire around the caster, at a point, at entity targets or in the caster's view cone, with
 * the caster as the player for claim checks. Each public entry checks that the caster exists and
 * is alive. It then turns its shape into a deduplicated list of block positions, capped at 4096,
 * and hands the list to ApplyCells. ApplyCells asks the block in every loaded cell to ignite
 * itself through the game's ignition interface. If wildfire is requested, it also places a
 * power-limited number of ordinary fire blocks in air beside randomly chosen combustible cells.
 * Claim access is tested per cell: Use for igniting objects, BuildOrBreak for placing fire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RunicMagic.Core;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RunicMagic.Casting.Services;

/// <summary>
/// Server-authoritative environment-ignition effect. Ignition uses Vintage Story block ignition logic,
/// land claims, and ordinary loaded fire blocks.
/// </summary>
internal sealed class CastEnvironmentalIgnitionService
{
    /// <summary>
    /// Passed as the elapsed igniting time to both ignition calls, so each ignitable block is
    /// treated as if fire had been held to it for a full minute.
    /// </summary>
    private const float InstantIgnitionSeconds = 60f;
    /// <summary>
    /// Each whole 5 points of fire power above the configured threshold earns one extra wildfire
    /// seed; see ResolveWildfireSeedLimit.
    /// </summary>
    private const double WildfirePowerPerAdditionalSeed = 5d;
    private readonly CastWorldContext context;

    private ICoreServerAPI Api => this.context.Api;

    public CastEnvironmentalIgnitionService(CastWorldContext context)
    {
        this.context = context;
    }

    /// <summary>
    /// Returns false without effect when the caster is unknown or dead. Otherwise it burns a
    /// sphere, or a single cell, around the caster and returns true even if nothing ignited.
    /// </summary>
    public bool ApplyAtCaster(string characterId, double radius, double firePower, bool seedWildfire)
    {
        if (!context.TryGetPlayer(characterId, out IServerPlayer player) || !player.Entity.Alive)
        {
            return false;
        }

        this.ApplyCells(player, this.EnumerateSphereOrPoint(player.Entity.Pos.X,
            player.Entity.Pos.InternalY,
            player.Entity.Pos.Z,
            player.Entity.Pos.Dimension,
            radius), firePower, seedWildfire);
        return true;
    }

    /// <summary>
    /// Works like ApplyAtCaster but is centred on any point; the caster must still be alive because
    /// claims are tested against that player, and failure is silent.
    /// </summary>
    public void ApplyAt(string characterId, double centerX, double centerY, double centerZ, int dimension,
        double radius, double firePower, bool seedWildfire)
    {
        if (!context.TryGetPlayer(characterId, out IServerPlayer player) || !player.Entity.Alive)
        {
            return;
        }

        this.ApplyCells(player, this.EnumerateSphereOrPoint(centerX, centerY, centerZ, dimension, radius),
            firePower, seedWildfire);
    }

    public void ApplyAtTargets(string characterId, IReadOnlyList<long> targetEntityIds, double firePower,
        bool seedWildfire)
    {
        if (!context.TryGetPlayer(characterId, out IServerPlayer player) || !player.Entity.Alive)
        {
            return;
        }

        // Several targets standing in the same block collapse to one cell through this key set, so
        // a block is not processed twice in one cast.
        HashSet<(int x, int y, int z, int dimension)> seen =
            new HashSet<(int x, int y, int z, int dimension)>();
        List<BlockPos> cells = new List<BlockPos>();
        foreach (long targetId in targetEntityIds)
        {
            Entity target = this.Api.World.GetEntityById(targetId);
            if (target == null || !target.Alive)
            {
                continue;
            }

            // Each target contributes only the block holding its position, floored on every axis;
            // dead or unknown entity ids are skipped.
            BlockPos pos = CreatePosFromPossiblyInternalY((int)Math.Floor(target.Pos.X),
                (int)Math.Floor(target.Pos.InternalY),
                (int)Math.Floor(target.Pos.Z),
                target.Pos.Dimension);
            this.AddIfUniqueAndValid(cells, seen, pos);
        }

        this.ApplyCells(player, cells, firePower, seedWildfire);
    }

    /// <summary>
    /// Burns cells inside a cone whose apex is at the caster's eye height and which points along
    /// the view direction; returns false only when the caster is missing or dead.
    /// </summary>
    public bool ApplyConeAtCaster(string characterId, double range, double halfAngleDegrees, double firePower,
        bool seedWildfire)
    {
        if (!context.TryGetPlayer(characterId, out IServerPlayer player) || !player.Entity.Alive)
        {
            return false;
        }

        Vec3f view = player.Entity.Pos.GetViewVector();
        // Only the eye's Y offset is added, so the apex sits straight above the entity position.
        Vec3d origin = player.Entity.Pos.XYZ.AddCopy(
            0d,
            player.Entity.LocalEyePos.Y,
            0d);
        this.ApplyCells(player, this.EnumerateCone(origin,
            player.Entity.Pos.Dimension,
            view.X,
            view.Y,
            view.Z,
            range,
            halfAngleDegrees), firePower, seedWildfire);
        return true;
    }

    /// <summary>
    /// Ignition of objects and wildfire seeding are separate passes: every loaded cell is offered
    /// to ignition first, and fire blocks are placed only afterwards so the seed limit can draw
    /// from the whole set of combustible cells.
    /// </summary>
    private void ApplyCells(IServerPlayer player, IReadOnlyList<BlockPos> cells, double firePower,
        bool seedWildfire)
    {
        if (cells.Count == 0)
        {
            return;
        }

        List<BlockPos> wildfireCandidates = new List<BlockPos>();
        foreach (BlockPos cell in cells)
        {
            // Cells in unloaded chunks are skipped entirely, so neither ignition nor wildfire
            // touches them.
            if (this.Api.World.BlockAccessor.GetChunkAtBlockPos(cell) == null)
            {
                continue;
            }

            Block block = this.Api.World.BlockAccessor.GetBlock(cell);
            // Object ignition runs for every loaded cell whether or not wildfire was requested.
            this.TryIgnitePurposeBuiltObject(player, block, cell);
            if (seedWildfire && this.IsWildfireCombustible(block, cell))
            {
                wildfireCandidates.Add(cell.Copy());
            }
        }

        if (!seedWildfire || wildfireCandidates.Count == 0)
        {
            return;
        }

        // Shuffling spreads the limited seeds at random over the combustible cells instead of
        // favouring the order in which the shape was scanned.
        this.Shuffle(wildfireCandidates);
        // With default config (threshold 10, maximum 6): power 5 gives 1 seed, power 22 gives 1 +
        // floor(12 / 5) = 3, power 100 gives 19, clamped to 6.
        int remainingSeeds = ResolveWildfireSeedLimit(firePower);
        HashSet<(int x, int y, int z, int dimension)> placedFireCells =
            new HashSet<(int x, int y, int z, int dimension)>();
        int placedSeeds = 0;
        foreach (BlockPos source in wildfireCandidates)
        {
            // Only successful placements count toward the limit, so a candidate with no usable
            // neighbour does not use up a seed.
            if (placedSeeds >= remainingSeeds)
            {
                return;
            }

            if (this.TryPlaceWildfireSeed(player, source, placedFireCells))
            {
                placedSeeds++;
            }
        }
    }

    /// <summary>
    /// Needs Use access on the cell. The block is first asked whether it can light; the second call
    /// that completes ignition is made only when it answers Ignitable or IgniteNow.
    /// </summary>
    private void TryIgnitePurposeBuiltObject(IServerPlayer player, Block block, BlockPos pos)
    {
        if (!this.HasClaimAccess(player, pos, EnumBlockAccessFlags.Use))
        {
            return;
        }

        IIgnitable ignitable = block.GetInterface<IIgnitable>(this.Api.World, pos);
        if (ignitable == null)
        {
            return;
        }

        EnumIgniteState state = ignitable.OnTryIgniteBlock(player.Entity, pos, InstantIgnitionSeconds);
        if (state is not EnumIgniteState.Ignitable and not EnumIgniteState.IgniteNow)
        {
            return;
        }

        // Handling starts as PassThrough, and whatever value the block sets is not read
        // afterwards.
        EnumHandling handling = EnumHandling.PassThrough;
        ignitable.OnTryIgniteBlockOver(player.Entity, pos, InstantIgnitionSeconds, ref handling);
    }

    /// <summary>
    /// Air (block id 0) never counts. A block qualifies when its combustible properties give a
    /// positive burn duration, or failing that when its ICombustible interface reports one for this
    /// position.
    /// </summary>
    private bool IsWildfireCombustible(Block block, BlockPos pos)
    {
        if (block.BlockId == 0)
        {
            return false;
        }

        CombustibleProperties properties = block.GetCombustibleProperties(this.Api.World, null, pos);
        if (properties is { BurnDuration: > 0f })
        {
            return true;
        }

        ICombustible combustible = block.GetInterface<ICombustible>(this.Api.World, pos);
        return combustible != null && combustible.GetBurnDuration(this.Api.World, pos) > 0f;
    }

    /// <summary>
    /// Fire goes into an empty neighbour of the combustible block, never onto the block itself.
    /// Faces are tried in random order and the first usable one wins; both source and destination
    /// need BuildOrBreak access.
    /// </summary>
    private bool TryPlaceWildfireSeed(IServerPlayer player, BlockPos sourcePos,
        HashSet<(int x, int y, int z, int dimension)> placedFireCells)
    {
        if (!this.HasClaimAccess(player, sourcePos, EnumBlockAccessFlags.BuildOrBreak))
        {
            return false;
        }

        // The fire block is looked up by asset code on every call; if it resolves to nothing or to
        // air, no seed can be placed.
        Block fire = this.Api.World.GetBlock(new AssetLocation("fire"));
        if (fire == null || fire.BlockId == 0)
        {
            return false;
        }

        BlockFacing[] faces = BlockFacing.ALLFACES.ToArray();
        this.Shuffle(faces);
        foreach (BlockFacing face in faces)
        {
            BlockPos destination = sourcePos.AddCopy(face);
            if (!this.Api.World.BlockAccessor.IsValidPos(destination)
                || this.Api.World.BlockAccessor.GetChunkAtBlockPos(destination) == null
                || this.Api.World.BlockAccessor.GetBlock(destination).BlockId != 0
                || !this.HasClaimAccess(player, destination, EnumBlockAccessFlags.BuildOrBreak))
            {
                continue;
            }

            (int x, int y, int z, int dimension) key = (destination.X, destination.Y, destination.Z,
                destination.dimension);
            // The set lives for one ApplyCells call, so two candidates can never both claim the
            // same empty cell.
            if (placedFireCells.Add(key))
            {
                this.Api.World.BlockAccessor.SetBlock(fire.BlockId, destination);
                // If the new fire has a burning behaviour on its block entity, that behaviour is
                // given the face the fire was placed through and the caster's player UID.
                this.Api.World.BlockAccessor.GetBlockEntity(destination)
                    ?.GetBehavior<BEBehaviorBurning>()
                    ?.OnFirePlaced(face, player.PlayerUID);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only an explicit Granted response counts; every other response is treated as denied.
    /// </summary>
    private bool HasClaimAccess(IServerPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlags)
    {
        return this.Api.World.Claims.TestAccess(player, pos, accessFlags)
               == EnumWorldAccessResponse.Granted;
    }

    private IReadOnlyList<BlockPos> EnumerateSphereOrPoint(double centerX, double centerY, double centerZ,
        int dimension, double radius)
    {
        List<BlockPos> cells = new List<BlockPos>();
        HashSet<(int x, int y, int z, int dimension)> seen =
            new HashSet<(int x, int y, int z, int dimension)>();
        if (!double.IsFinite(radius) || radius < 0)
        {
            return cells;
        }

        // The radius is capped at 16 blocks. Below half a block only the cell holding the centre
        // is used.
        radius = Math.Min(radius, 16d);
        if (radius < 0.5d)
        {
            BlockPos pos = CreatePosFromPossiblyInternalY((int)Math.Floor(centerX), (int)Math.Floor(centerY),
                (int)Math.Floor(centerZ), dimension);
            this.AddIfUniqueAndValid(cells, seen, pos);
            return cells;
        }

        // The box spans floor(centre ± radius) on each axis, and a cell is kept when its centre
        // lies within the radius. Example: centre (10.5, 64.5, 10.5) with radius 1 gives the box
        // 9..11 on each axis. It keeps the middle cell and its six face neighbours at distance
        // exactly 1 and drops the edge neighbours at about 1.41, seven cells in all.
        int minX = (int)Math.Floor(centerX - radius);
        int maxX = (int)Math.Floor(centerX + radius);
        int minY = (int)Math.Floor(centerY - radius);
        int maxY = (int)Math.Floor(centerY + radius);
        int minZ = (int)Math.Floor(centerZ - radius);
        int maxZ = (int)Math.Floor(centerZ + radius);
        double radiusSq = radius * radius;
        for (int x = minX; x <= maxX; x++)
        {
            double dx = x + 0.5d - centerX;
            for (int y = minY; y <= maxY; y++)
            {
                double dy = y + 0.5d - centerY;
                for (int z = minZ; z <= maxZ; z++)
                {
                    double dz = z + 0.5d - centerZ;
                    if ((dx * dx) + (dy * dy) + (dz * dz) > radiusSq)
                    {
                        continue;
                    }

                    BlockPos pos = CreatePosFromPossiblyInternalY(x, y, z, dimension);
                    this.AddIfUniqueAndValid(cells, seen, pos);
                }
            }
        }

        return cells;
    }

    private IReadOnlyList<BlockPos> EnumerateCone(Vec3d origin, int dimension, double directionX,
        double directionY, double directionZ, double range, double halfAngleDegrees)
    {
        List<BlockPos> cells = new List<BlockPos>();
        HashSet<(int x, int y, int z, int dimension)> seen =
            new HashSet<(int x, int y, int z, int dimension)>();
        // A non-finite or non-positive range, or a half-angle outside (0, 90] degrees, yields no
        // cells.
        if (!double.IsFinite(range) || range <= 0d || !double.IsFinite(halfAngleDegrees)
            || halfAngleDegrees <= 0d || halfAngleDegrees > 90d)
        {
            return cells;
        }

        double length = Math.Sqrt((directionX * directionX) + (directionY * directionY)
                                                            + (directionZ * directionZ));
        // A zero or near-zero view vector has no direction, so nothing is selected.
        if (!double.IsFinite(length) || length <= 0.000001d)
        {
            return cells;
        }

        directionX /= length;
        directionY /= length;
        directionZ /= length;
        // A cell is inside the cone when the cosine of its angle to the view is at least this
        // value. With a half-angle of 30 degrees the minimum is about 0.866, so a cell 45 degrees
        // off the view (cosine 0.707) is rejected.
        double minimumDot = Math.Cos(halfAngleDegrees * Math.PI / 180d);
        // The range is capped at 32 blocks after validation. The scan covers a cube of that
        // half-width, and the distance test below trims it to a sphere.
        range = Math.Min(range, 32d);
        int minX = (int)Math.Floor(origin.X - range);
        int maxX = (int)Math.Floor(origin.X + range);
        int minY = (int)Math.Floor(origin.Y - range);
        int maxY = (int)Math.Floor(origin.Y + range);
        int minZ = (int)Math.Floor(origin.Z - range);
        int maxZ = (int)Math.Floor(origin.Z + range);
        for (int x = minX; x <= maxX; x++)
        {
            for (int y = minY; y <= maxY; y++)
            {
                for (int z = minZ; z <= maxZ; z++)
                {
                    BlockPos pos = CreatePosFromPossiblyInternalY(x, y, z, dimension);
                    if (!this.Api.World.BlockAccessor.IsValidPos(pos))
                    {
                        continue;
                    }

                    Vec3d cellCenter = new Vec3d(x + 0.5d, pos.InternalY + 0.5d, z + 0.5d);
                    double vectorX = cellCenter.X - origin.X;
                    double vectorY = cellCenter.Y - origin.Y;
                    double vectorZ = cellCenter.Z - origin.Z;
                    double distance = Math.Sqrt((vectorX * vectorX) + (vectorY * vectorY)
                                                                    + (vectorZ * vectorZ));
                    // A cell centre that coincides with the apex has no direction to test and is
                    // skipped, as is anything beyond the range.
                    if (distance <= 0.000001d || distance > range)
                    {
                        continue;
                    }

                    double dot = ((vectorX * directionX) + (vectorY * directionY)
                                                         + (vectorZ * directionZ)) / distance;
                    // The cheap angle test runs first, so the ray trace is done only for cells
                    // already inside the cone.
                    if (dot < minimumDot || !this.HasClearRay(origin, cellCenter, pos))
                    {
                        continue;
                    }

                    this.AddIfUniqueAndValid(cells, seen, pos);
                }
            }
        }

        return cells;
    }

    /// <summary>
    /// The entity filter rejects every entity, so only blocks can stop the ray. The path counts as
    /// clear when nothing is hit or when the first block hit is the target cell itself.
    /// </summary>
    private bool HasClearRay(Vec3d origin, Vec3d target, BlockPos targetPos)
    {
        BlockSelection blockHit = null;
        EntitySelection entityHit = null;
        this.Api.World.RayTraceForSelection(origin, target, ref blockHit, ref entityHit, null, _ => false);
        return blockHit == null || blockHit.Position.Equals(targetPos);
    }

    /// <summary>
    /// Positions are dropped once 4096 cells are collected or when the world reports them invalid,
    /// and duplicates are removed by their x, y, z and dimension key. Shapes scanned in x, then y,
    /// then z order keep the earliest cells once the cap is reached.
    /// </summary>
    private void AddIfUniqueAndValid(List<BlockPos> cells,
        HashSet<(int x, int y, int z, int dimension)> seen, BlockPos pos)
    {
        if (cells.Count >= 4096 || !this.Api.World.BlockAccessor.IsValidPos(pos))
        {
            return;
        }

        (int x, int y, int z, int dimension) key = (pos.X, pos.Y, pos.Z, pos.dimension);
        if (seen.Add(key))
        {
            cells.Add(pos);
        }
    }

    private static int ResolveWildfireSeedLimit(double firePower)
    {
        double threshold = RunicMagicRuntime.ServerConfig?.Environment
                               .WildfirePowerThresholdExclusive ?? 10d;
        int maximumSeeds = RunicMagicRuntime.ServerConfig?.Environment.WildfireMaximumSeeds ?? 6;
        // A configured maximum of zero or less turns off wildfire seeding entirely, whatever the
        // power.
        if (maximumSeeds <= 0)
        {
            return 0;
        }

        int additionalSeeds = (int)Math.Floor(Math.Max(0d, firePower - threshold)
                                              / WildfirePowerPerAdditionalSeed);
        return Math.Clamp(1 + additionalSeeds, 1, maximumSeeds);
    }

    /// <summary>
    /// A Fisher–Yates shuffle done in place with the world's random source: going from the end,
    /// each position swaps with a random index at or before it.
    /// </summary>
    private void Shuffle<T>(IList<T> values)
    {
        for (int index = values.Count - 1; index > 0; index--)
        {
            int swapIndex = this.Api.World.Rand.Next(index + 1);
            (values[index], values[swapIndex]) = (values[swapIndex], values[index]);
        }
    }

    /// <summary>
    /// Keeps the three-argument position when it already has the requested dimension, and otherwise
    /// builds one with the dimension given explicitly.
    /// </summary>
    private static BlockPos CreatePosFromPossiblyInternalY(int x, int y, int z, int dimension)
    {
        BlockPos pos = new BlockPos(x, y, z);
        return pos.dimension == dimension ? pos : new BlockPos(x, y, z, dimension);
    }
}
