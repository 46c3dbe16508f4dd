// Stand-in for the base game's chiseled blocks: block entities holding voxel cuboids of up to 16 materials.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// <summary>A block entity that can be turned in the world.</summary>
    public interface IRotatable { }

    public class BlockEntityMicroBlock : BlockEntity, IRotatable
    {
        /// <summary>Each cuboid packs its corners (0..16, the upper one exclusive) and its material index.</summary>
        public List<uint> VoxelCuboids = new List<uint>();
        public int[] BlockIds = new int[0];

        public static uint ToUint(int minx, int miny, int minz, int maxx, int maxy, int maxz, int material)
            => (uint)(minx | miny << 4 | minz << 8 | (maxx - 1) << 12 | (maxy - 1) << 16 | (maxz - 1) << 20 | material << 24);

        public static void FromUint(uint val, out int minx, out int miny, out int minz, out int maxx, out int maxy, out int maxz, out int material)
        {
            minx = (int)(val & 15); miny = (int)(val >> 4 & 15); minz = (int)(val >> 8 & 15);
            maxx = (int)(val >> 12 & 15) + 1; maxy = (int)(val >> 16 & 15) + 1; maxz = (int)(val >> 20 & 15) + 1;
            material = (int)(val >> 24);
        }

        /// <summary>A box mesh per cuboid: 24 vertices each, positions in block units from the cuboid's corners.</summary>
        public static MeshData CreateMesh(ICoreClientAPI coreClientAPI, List<uint> voxelCuboids, int[] blockIds, int[] decorIds, BlockPos posForRnd = null, uint[] originalVoxelCuboids = null, int decorRotations = 0)
        {
            // This stub ignores the blockIds, decorIds, posForRnd, originalVoxelCuboids and
            // decorRotations arguments. It gives plain white vertices with no texture coordinates,
            // so every material looks the same. The game textures each cuboid with the block that
            // its material index names.
            var mesh = new MeshData(24 * voxelCuboids.Count);
            var xyz = new List<float>();
            foreach (var cuboid in voxelCuboids)
            {
                FromUint(cuboid, out int x1, out int y1, out int z1, out int x2, out int y2, out int z2, out _);
                for (int face = 0; face < 6; face++)
                    for (int corner = 0; corner < 4; corner++)
                    {
                        xyz.Add(((corner & 1) == 0 ? x1 : x2) / 16f);
                        xyz.Add((face % 2 == 0 ? y1 : y2) / 16f);
                        xyz.Add(((corner & 2) == 0 ? z1 : z2) / 16f);
                    }
            }
            mesh.xyz = xyz.ToArray();
            mesh.VerticesCount = xyz.Count / 3;
            mesh.Rgba = Enumerable.Repeat((byte)255, mesh.VerticesCount * 4).ToArray();
            return mesh;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetBytes("cuboids", VoxelCuboids.SelectMany(BitConverter.GetBytes).ToArray());
            tree.SetBytes("materials", BlockIds.SelectMany(BitConverter.GetBytes).ToArray());
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            var cuboids = tree.GetBytes("cuboids", new byte[0]);
            VoxelCuboids = Enumerable.Range(0, cuboids.Length / 4).Select(i => BitConverter.ToUInt32(cuboids, i * 4)).ToList();
            var materials = tree.GetBytes("materials", new byte[0]);
            BlockIds = Enumerable.Range(0, materials.Length / 4).Select(i => BitConverter.ToInt32(materials, i * 4)).ToArray();
        }

        /// <summary>The voxel mesh goes into the chunk in place of the block's own mesh.</summary>
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            mesher.AddMeshData(CreateMesh(Api as ICoreClientAPI, VoxelCuboids, BlockIds, null, Pos));
            return true;
        }

        /// <summary>The voxels as a 16x16x16 grid of material indices, -1 where empty.</summary>
        protected int[,,] ToGrid()
        {
            var grid = new int[16, 16, 16];
            for (int x = 0; x < 16; x++) for (int y = 0; y < 16; y++) for (int z = 0; z < 16; z++) grid[x, y, z] = -1;
            foreach (var cuboid in VoxelCuboids)
            {
                FromUint(cuboid, out int x1, out int y1, out int z1, out int x2, out int y2, out int z2, out int material);
                for (int x = x1; x < x2; x++) for (int y = y1; y < y2; y++) for (int z = z1; z < z2; z++) grid[x, y, z] = material;
            }
            return grid;
        }

        /// <summary>Packs a grid back into cuboids: each grows from its first voxel along X, then Z, then Y, over equal voxels.</summary>
        protected void FromGrid(int[,,] grid)
        {
            VoxelCuboids = new List<uint>();
            var done = new bool[16, 16, 16];
            bool Free(int x, int y, int z, int material) => grid[x, y, z] == material && !done[x, y, z];
            for (int y = 0; y < 16; y++)
                for (int z = 0; z < 16; z++)
                    for (int x = 0; x < 16; x++)
                    {
                        int material = grid[x, y, z];
                        if (material < 0 || done[x, y, z]) continue;
                        int x2 = x + 1, z2 = z + 1, y2 = y + 1;
                        while (x2 < 16 && Free(x2, y, z, material)) x2++;
                        while (z2 < 16 && Enumerable.Range(x, x2 - x).All(ix => Free(ix, y, z2, material))) z2++;
                        while (y2 < 16 && Enumerable.Range(x, x2 - x).All(ix => Enumerable.Range(z, z2 - z).All(iz => Free(ix, y2, iz, material)))) y2++;
                        for (int ix = x; ix < x2; ix++) for (int iy = y; iy < y2; iy++) for (int iz = z; iz < z2; iz++) done[ix, iy, iz] = true;
                        VoxelCuboids.Add(ToUint(x, y, z, x2, y2, z2, material));
                    }
        }

        /// <summary>Fills (add) or empties a cube of size voxels from voxelPos; true when a voxel changed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SetVoxel(Vec3i voxelPos, bool add, byte materialId, int size)
        {
            var grid = ToGrid();
            bool changed = false;
            for (int x = voxelPos.X; x < Math.Min(16, voxelPos.X + size); x++)
                for (int y = voxelPos.Y; y < Math.Min(16, voxelPos.Y + size); y++)
                    for (int z = voxelPos.Z; z < Math.Min(16, voxelPos.Z + size); z++)
                    {
                        if (x < 0 || y < 0 || z < 0) continue;
                        int value = add ? materialId : -1;
                        if (grid[x, y, z] == value) continue;
                        grid[x, y, z] = value;
                        changed = true;
                    }
            if (!changed) return false;
            FromGrid(grid);
            MarkDirty(true);
            return true;
        }

        /// <summary>Replaces the shape and its materials.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetData(List<uint> voxelCuboids, int[] blockIds)
        {
            VoxelCuboids = new List<uint>(voxelCuboids);
            BlockIds = blockIds;
            MarkDirty(true);
        }

        /// <summary>Turns the shape about the vertical axis by a multiple of 90 degrees (clockwise seen from above).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RotateModel(int degrees)
        {
            var grid = ToGrid();
            var turned = new int[16, 16, 16];
            int turns = ((degrees / 90) % 4 + 4) % 4;
            for (int x = 0; x < 16; x++) for (int y = 0; y < 16; y++) for (int z = 0; z < 16; z++)
                    {
                        int nx = x, nz = z;
                        for (int t = 0; t < turns; t++) (nx, nz) = (15 - nz, nx);
                        turned[nx, y, nz] = grid[x, y, z];
                    }
            FromGrid(turned);
            MarkDirty(true);
        }

        /// <summary>Mirrors the shape along the given face's axis.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FlipVoxels(BlockFacing frontFacing)
        {
            var grid = ToGrid();
            var flipped = new int[16, 16, 16];
            for (int x = 0; x < 16; x++) for (int y = 0; y < 16; y++) for (int z = 0; z < 16; z++)
                    {
                        int fx = frontFacing.Normali.X != 0 ? 15 - x : x, fy = frontFacing.Normali.Y != 0 ? 15 - y : y, fz = frontFacing.Normali.Z != 0 ? 15 - z : z;
                        flipped[fx, fy, fz] = grid[x, y, z];
                    }
            FromGrid(flipped);
            MarkDirty(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnBlockRemoved() => base.OnBlockRemoved();
    }

    public class BlockEntityChisel : BlockEntityMicroBlock
    {
        /// <summary>A chisel stroke of the player's tool-mode size (1, 2, 4 or 8 voxels), snapped to that grid.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SetVoxel(Vec3i voxelPos, bool add, IPlayer byPlayer, byte materialId)
        {
            var slot = byPlayer?.InventoryManager.ActiveHotbarSlot;
            int mode = slot?.Itemstack?.Collectible.GetToolMode(slot, byPlayer, null) ?? 0;
            int size = 1 << Math.Clamp(mode, 0, 3);
            return SetVoxel(new Vec3i(voxelPos.X / size * size, voxelPos.Y / size * size, voxelPos.Z / size * size), add, materialId, size);
        }

        /// <summary>Adds a material; isFull when the block already holds the most materials it can (16).</summary>
        public int AddMaterial(Block addblock, out bool isFull, bool compareToPickBlock = true)
        {
            int index = Array.IndexOf(BlockIds, addblock.Id);
            isFull = index < 0 && BlockIds.Length >= 16;
            if (index >= 0 || isFull) return index;
            BlockIds = BlockIds.Append(addblock.Id).ToArray();
            return BlockIds.Length - 1;
        }
    }
}

namespace Vintagestory.GameContent
{
    /// <summary>A chiseled block; its shape is in its BlockEntityMicroBlock.</summary>
    public class BlockMicroBlock : Block
    {
        /// <summary>One box per voxel cuboid.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => Boxes(blockAccessor, pos);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => Boxes(blockAccessor, pos);

        static Cuboidf[] Boxes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            var be = blockAccessor.GetBlockEntity<BlockEntityMicroBlock>(pos);
            if (be == null) return new[] { Cuboidf.Default() };
            return be.VoxelCuboids.Select(c =>
            {
                BlockEntityMicroBlock.FromUint(c, out int x1, out int y1, out int z1, out int x2, out int y2, out int z2, out _);
                return new Cuboidf(x1 / 16f, y1 / 16f, z1 / 16f, x2 / 16f, y2 / 16f, z2 / 16f);
            }).ToArray();
        }

        /// <summary>Only a face fully covered by voxels carries a block.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CanAttachBlockAt(IBlockAccessor world, Block block, BlockPos pos, BlockFacing blockFace)
        {
            var be = world.GetBlockEntity<BlockEntityMicroBlock>(pos);
            if (be == null) return false;
            var grid = new bool[16, 16, 16];
            foreach (var c in be.VoxelCuboids)
            {
                BlockEntityMicroBlock.FromUint(c, out int x1, out int y1, out int z1, out int x2, out int y2, out int z2, out _);
                for (int x = x1; x < x2; x++) for (int y = y1; y < y2; y++) for (int z = z1; z < z2; z++) grid[x, y, z] = true;
            }
            var n = blockFace.Normali;
            for (int a = 0; a < 16; a++)
                for (int b = 0; b < 16; b++)
                {
                    int x = n.X != 0 ? (n.X > 0 ? 15 : 0) : a, y = n.Y != 0 ? (n.Y > 0 ? 15 : 0) : (n.X != 0 ? a : b), z = n.Z != 0 ? (n.Z > 0 ? 15 : 0) : b;
                    if (!grid[x, y, z]) return false;
                }
            return true;
        }
    }

    /// <summary>
    /// The chisel. Its tool modes set the carving size (1, 2, 4, 8 voxels) or turn the shape; right-click on a block
    /// that can be chiseled turns it into a chiseled block of that material.
    /// </summary>
    public class ItemChisel : Item
    {
        public SkillItem[] ToolModes;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            ToolModes = new[] { "1size", "2size", "4size", "8size", "rotate", "flip" }
                .Select(code => new SkillItem { Code = new AssetLocation(code), Name = code }).ToArray();
        }

        /// <summary>A block can be chiseled when its attributes say "chiselable".</summary>
        public static bool IsValidChiselingMaterial(ICoreAPI api, BlockPos pos, Block block, IPlayer player)
            => block?.Attributes?["chiselable"].AsBool() == true;

        public override SkillItem[] GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel) => ToolModes;

        /// <summary>Left-click on a chiseled block removes the voxels at the hit point, by the tool mode's size.</summary>
        public override void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandHandling handling)
        {
            var world = byEntity.World;
            if (blockSel?.HitPosition == null || world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityChisel be) return;
            var n = blockSel.Face.Normali;
            var hit = blockSel.HitPosition;
            var voxel = new Vec3i(Math.Clamp((int)Math.Floor(hit.X * 16 - n.X * 0.5), 0, 15), Math.Clamp((int)Math.Floor(hit.Y * 16 - n.Y * 0.5), 0, 15), Math.Clamp((int)Math.Floor(hit.Z * 16 - n.Z * 0.5), 0, 15));
            if (world.Side == EnumAppSide.Server) be.SetVoxel(voxel, false, PlayerOf(byEntity), 0);
            handling = EnumHandHandling.PreventDefault;
        }

        static IPlayer PlayerOf(EntityAgent byEntity) => (byEntity as EntityPlayer)?.Player;
        public override int GetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection) => slot.Itemstack.Attributes.GetInt("toolMode");
        public override void SetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection, int toolMode) => slot.Itemstack.Attributes.SetInt("toolMode", toolMode);

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
            if (blockSel == null || handling != EnumHandHandling.NotHandled) return;
            var world = byEntity.World;
            var block = world.BlockAccessor.GetBlock(blockSel.Position);
            var chiseled = world.GetBlock(new AssetLocation("game:chiseledblock"));
            if (world.Side != EnumAppSide.Server || chiseled == null || !IsValidChiselingMaterial(api, blockSel.Position, block, null)) return;
            world.BlockAccessor.SetBlock(chiseled.Id, blockSel.Position);
            var be = world.BlockAccessor.GetBlockEntity<BlockEntityMicroBlock>(blockSel.Position);
            be.BlockIds = new[] { block.Id };
            be.VoxelCuboids = new List<uint> { BlockEntityMicroBlock.ToUint(0, 0, 0, 16, 16, 16, 0) };
            be.MarkDirty(true);
            handling = EnumHandHandling.PreventDefault;
        }
    }
}
