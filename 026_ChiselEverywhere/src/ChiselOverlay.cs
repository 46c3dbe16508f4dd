using ProtoBuf;
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ChiselEverywhere
{
    /// <summary>
    /// A chiselled overlay for one host-block cell, stored as logical 1/16th-voxel
    /// cuboids. The cuboids are rebuilt into a mesh for display and into
    /// collision boxes for physics.
    /// </summary>
    [ProtoContract]
    public class ChiselOverlay
    {
        /// <summary>
        /// Cuboid data in the encoding vanilla microblocks use: one uint per
        /// cuboid (see <see cref="BlockEntityMicroBlock.FromUint"/>), so it can be
        /// handed to BlockEntityMicroBlock.CreateMesh directly.
        /// </summary>
        [ProtoMember(1)]
        public uint[] Cuboids;

        /// <summary>
        /// Block codes of the overlay's materials. The FIRST code is the primary material.
        /// </summary>
        [ProtoMember(2)]
        public string[] MaterialCodes;

        /// <summary>Resolves the parallel block ids, block codes that no longer exist come back as 0 (air-safe).</summary>
        public int[] ResolveMaterialIds(IWorldAccessor world)
        {
            // Null and empty material lists both give an empty array, so callers can test Length
            // instead of null.
            if (MaterialCodes == null || MaterialCodes.Length == 0) return new int[0];
            int[] ids = new int[MaterialCodes.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                // A code whose block is gone resolves to id 0 rather than throwing, and GetOrBuild
                // refuses to mesh when the primary id is 0.
                Block b = world.GetBlock(new AssetLocation(MaterialCodes[i]));
                ids[i] = b != null ? b.BlockId : 0;
            }
            return ids;
        }

        public bool IsEmpty => Cuboids == null || Cuboids.Length == 0;

        /// <summary>
        /// The overlay's cuboids as boxes in block space (0..1). Derived, never stored.
        /// </summary>
        public Cuboidf[] ToCollisionBoxes()
        {
            // Returns the shared empty array, never null, so the collision postfix can test Length
            // alone.
            if (Cuboids == null || Cuboids.Length == 0) return Array.Empty<Cuboidf>();
            Cuboidf[] boxes = new Cuboidf[Cuboids.Length];
            for (int i = 0; i < Cuboids.Length; i++)
            {
                BlockEntityMicroBlock.FromUint(Cuboids[i], out int x1, out int y1, out int z1, out int x2, out int y2, out int z2, out _);
                // Voxel units become block units: a cuboid spanning voxels 4..12 becomes the box
                // 0.25..0.75.
                boxes[i] = new Cuboidf(x1 / 16f, y1 / 16f, z1 / 16f, x2 / 16f, y2 / 16f, z2 / 16f);
            }
            return boxes;
        }

        /// <summary>
        /// Retention value for this overlay from its primary material: -1 for
        /// soil, stone, ore and ceramic, 1 otherwise.
        /// </summary>
        public sbyte ComputeRetentionHeat(IWorldAccessor world)
        {
            // With no material the value is 1, which is non-zero, so the retention postfix still
            // overrides the block's own value.
            if (MaterialCodes == null || MaterialCodes.Length == 0) return 1;
            Block mat = world.GetBlock(new AssetLocation(MaterialCodes[0]));
            // A code that no longer resolves gives a null material and falls through to 1.
            switch (mat?.BlockMaterial)
            {
                case EnumBlockMaterial.Soil:
                case EnumBlockMaterial.Stone:
                case EnumBlockMaterial.Ore:
                case EnumBlockMaterial.Ceramic:
                    // Only -1 and 1 are ever returned; 0 is kept as the "no overlay" value in
                    // OverlayCollision.GetSeal.
                    return -1;
                default:
                    return 1;
            }
        }
    }
}
