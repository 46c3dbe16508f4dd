// Stand-in for the base game's chiseled blocks: block entities holding voxel cuboids of up to 16 materials.
using System;
using System.Collections.Generic;
using System.Linq;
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
    }

    public class BlockEntityChisel : BlockEntityMicroBlock
    {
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
    public class BlockMicroBlock : Block { }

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
