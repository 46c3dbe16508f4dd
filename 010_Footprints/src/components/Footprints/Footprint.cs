/*
 * Represents one footprint decal: where it sits, its yaw with cached sine and cosine, which foot
 * made it, its intensity and texture, and when it was created in game hours. Expiry and fading are
 * measured against the player or animal lifespan in the client config, which the server may
 * overwrite. Static helpers find the block a print should rest on and the height of that block's
 * surface. They also shift a print sideways toward the left or right foot, but only if the shifted
 * decal still fits inside one block. Everything reads Core.cApi, so it works only on the client.
 */
using System;
using System.Numerics;
using Footprints;
using Footprints.src.utils;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vec3f = Vintagestory.API.MathTools.Vec3f;

namespace components.Footprints;

public class Footprint
{
    public int Id;
    public Vec3f Position;
    public float YawDeg;
    /// <summary>
    /// The sine and cosine are computed once here from YawDeg converted to radians.
    /// </summary>
    public float SinYaw;
    public float CosYaw;
    public bool IsForPlayer;
    public bool LeftFoot;
    public float Intensity;
    public EPrintTexture Texture;
    public int TextureIndex = -1;
    public float Size = 1f;
    public Vector4? TextureCoords = null;

    // Creation time in game hours
    private double CreatedGameHours;

    public Footprint(Vec3f pos, float yawDeg, bool isForPlayer, bool leftFoot, float intensity, EPrintTexture texture, bool visible, int textureIndex)
    {
        // The Id is the 32-bit hash of a fresh Guid.
        Id = Guid.NewGuid().GetHashCode();
        // This raises pos.Y on the vector that was passed in and stores that same object.
        Position = AddZFightOffset(pos);
        YawDeg = yawDeg;
        float yawRad = yawDeg * GameMath.DEG2RAD;
        SinYaw = (float)Math.Sin(yawRad);
        CosYaw = (float)Math.Cos(yawRad);
        IsForPlayer = isForPlayer;
        LeftFoot = leftFoot;
        Intensity = intensity;
        Texture = texture;
        TextureIndex = textureIndex;
        // Needs Core.cApi, so prints can only be created on the client.
        CreatedGameHours = Core.cApi.World.Calendar.TotalHours;
    }

    Vec3f AddZFightOffset(Vec3f pos)
    {
        // With 23 decals, 23 % 10 = 3 gives 0.0003, so Y rises by 0.0008. Successive prints cycle
        // through ten small heights so overlapping decals do not share a depth.
        var num = Core.renderer.footprints.Count % 10 * 0.0001f;
        pos.Y += 0.0005f + num;
        return pos;
    }

    public bool IsExpired
    {
        get
        {
            // Compared against the client lifespan for this print's kind, which the server sync
            // may have replaced.
            var elapsed = Core.cApi.World.Calendar.TotalHours - CreatedGameHours;
            var configuredLifespan = IsForPlayer ? Core.ConfigClient!.PlayerFootprintLifespan : Core.ConfigClient!.AnimalFootprintLifespan;
            return elapsed >= configuredLifespan;
        }
        set
        {
            if (value)
            {
                // Set fully expired
                CreatedGameHours = Core.cApi.World.Calendar.TotalHours - 9999;
            }
            else
            {
                // Reset creation time to now
                CreatedGameHours = Core.cApi.World.Calendar.TotalHours;
            }
        }
    }

    public float RemainingLifeFraction
    {
        get
        {
            var elapsed = Core.cApi.World.Calendar.TotalHours - CreatedGameHours;
            var configuredLifespan = IsForPlayer ? Core.ConfigClient!.PlayerFootprintLifespan : Core.ConfigClient!.AnimalFootprintLifespan;

            // With a lifespan of 24 and 6 hours elapsed, this returns 1 - 0.25 = 0.75. After 30
            // hours the value goes negative and is clamped to 0.
            float FullTime = 1f;
            float UsedTime = (float)(elapsed / configuredLifespan);
            return GameMath.Clamp(FullTime - UsedTime, 0, 1);
        }
    }

    public static Vec3f GetGroundedPos(Vec3d origPos, float yawRad, float stepOffset,
        bool leftFoot, EPrintTexture texture, int textureIndex)
    {
        (var halfW, var halfH) = FootprintRenderer.GetDecalHalfSize(texture, textureIndex);
        // The half size comes from the texture's decal dimensions.
        return GetGroundedPos(origPos, yawRad, stepOffset, leftFoot, halfW, halfH);
    }

    static Vec3f GetGroundedPos(Vec3d origPos, float yawRad, float stepOffset,
        bool leftFoot, double halfW, double halfH)
    {
        var sin = Math.Sin(yawRad);
        var cos = Math.Cos(yawRad);
        var forwardDir = new Vec2d(sin, cos);
        // rightDir is forwardDir turned a quarter turn in the XZ plane.
        var rightDir = new Vec2d(-cos, sin);

        // The left foot moves +stepOffset along rightDir and the right foot moves the other way.
        // At yaw 0, rightDir is (-1, 0), so a left step of 0.2 moves X by -0.2.
        var side = leftFoot ? 1 : -1;
        var center = rightDir * (stepOffset * side);
        var stampedPos = new Vec3d(origPos.X + center.X, origPos.Y, origPos.Z + center.Y);

        // The block comes from the unshifted position, so the check below measures the shifted
        // decal against the block the entity stands in.
        var blockX = (int)Math.Floor(origPos.X);
        var blockZ = (int)Math.Floor(origPos.Z);

        var localCenterXY = new Vec2d(stampedPos.X - blockX, stampedPos.Z - blockZ);

        Vec2d[] corners =
        [
            new Vec2d(-halfW, -halfH),
            new Vec2d(-halfW, +halfH),
            new Vec2d(+halfW, +halfH),
            new Vec2d(+halfW, -halfH)
        ];

        // Each corner is rotated by the yaw and placed around the shifted centre in block-local
        // coordinates.
        foreach (var corner in corners)
        {
            var rotX = corner.X * cos - corner.Y * sin;
            var rotZ = corner.X * sin + corner.Y * cos;

            var globalX = localCenterXY.X + rotX;
            var globalZ = localCenterXY.Y + rotZ;

            if (globalX < 0 || globalX > 1 || globalZ < 0 || globalZ > 1)
            {
                // If any corner leaves the 0..1 block square, the side offset is dropped and the
                // original position is used.
                return origPos.ToVec3f();
            }
        }

        return stampedPos.ToVec3f();
    }

    public static Vec3f ProcessPos(Vec3f pos, Entity entity)
    {
        var world = Core.cApi.World;
        if (world == null) return null;

        // Returns null when neither the entity's block nor the one below is a valid surface.
        var newPos = ShouldSpawnFootprint(entity.Pos.AsBlockPos);

        if (newPos == null) return null;

        var block = world.BlockAccessor.GetBlock(newPos);
        var height = GetBlockRenderHeight(world, block, newPos);

        Vec3f result = pos.Clone();
        // X and Z come from pos, while Y becomes the surface block's Y plus its render height.
        result.Y = newPos.Y + height;
        return result;
    }

    public static BlockPos ShouldSpawnFootprint(BlockPos startPos, bool airStict = false)
    {
        var world = Core.cApi.World;
        if (world == null) return null;

        // Checks the entity's own block first, then the block one below.
        for (var i = 0; i < 2; i++)
        {
            var checkPos = startPos.DownCopy(i);
            var block = world.BlockAccessor.GetBlock(checkPos);
            if (block == null || block.Code == null) continue;

            var name = block.Code.ToString();

            if (name == "game:air")
            {
                // By default air is skipped and the block below is tried. With airStict, air ends
                // the search.
                if (!airStict)
                {
                    continue;
                }
                else
                {
                    break;
                }
            }

            // Water or saltwater ends the search with no footprint.
            if (name.StartsWithFast("game:water") || name.StartsWithFast("game:saltwater")) break;

            if (IsValidSurface(block))
            {
                return checkPos;
            }
        }

        return null;
    }

    private static bool IsValidSurface(Block block)
    {
        var path = block.Code.ToString();
        foreach (var baseMaterial in Core.ConfigClient!.SurfaceMaterials)
        {
            // A prefix match, so a configured entry matches every block code that starts with it.
            if (path.StartsWithFast(baseMaterial))
            {
                return true;
            }
        }

        return false;
    }

    private static float GetBlockHitboxHeight(IWorldAccessor world, Block block, BlockPos pos)
    {
        if (block == null) return -1f;

        var cuboids = block.GetCollisionBoxes(world.BlockAccessor, pos);
        if (cuboids == null) return -1f;

        foreach (var box in cuboids)
        {
            // The first collision box whose top is not exactly 1 decides the height. If every box
            // is full height, or the box array is empty, the result is 1, and null boxes give -1.
            if (box.MaxY is not 1.0f)
            {
                return box.MaxY;
            }
        }

        return 1.0f;
    }

    private static float GetBlockRenderHeight(IWorldAccessor world, Block block, BlockPos pos)
    {
        if (block?.Code == null) return 0f;
        var name = block.Code.ToString();

        switch (name)
        {
            // Snow layer n gives n/8, so layer 3 gives 0.375.
            case "game:snowblock":
                return 1.0f;
            case "game:snowlayer-1":
                return 0.125f;
            case "game:snowlayer-2":
                return 0.25f;
            case "game:snowlayer-3":
                return 0.375f;
            case "game:snowlayer-4":
                return 0.5f;
            case "game:snowlayer-5":
                return 0.625f;
            case "game:snowlayer-6":
                return 0.75f;
            case "game:snowlayer-7":
                return 0.875f;
        }

        if (name.StartsWithFast("game:tallgrass-") || name.StartsWithFast("game:flower-"))
        {
            // Grass and flowers count as zero height, unless the code ends with snow, snow2 or
            // snow3, which give one, two or three eighths.
            if (name.EndsWith("snow3")) return 0.375f;
            if (name.EndsWith("snow2")) return 0.25f;
            if (name.EndsWith("snow")) return 0.125f;
            return 0f;
        }

        // Any other block uses its collision height. For a block with no collision boxes this can
        // be -1, which puts the print below the block's base.
        return GetBlockHitboxHeight(world, block, pos);
    }
}
