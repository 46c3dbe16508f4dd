// Stand-in for the engine's block schematics: a list of blocks by offset, placed into the world.
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumReplaceMode { Replaceable, ReplaceAll, ReplaceAllNoAir, ReplaceOnlyAir }
}

namespace Vintagestory.ServerMods
{
    /// <summary>Read from JSON: "blockCodes" maps a number to a block code, "blocks" lists [x, y, z, number] from the schematic's minimum corner.</summary>
    public class BlockSchematic
    {
        public Dictionary<int, string> BlockCodes = new Dictionary<int, string>();
        public List<int[]> Blocks = new List<int[]>();

        /// <summary>Sets each block at the position plus its offset, as the replace mode allows; returns how many were set.</summary>
        public virtual int Place(IBlockAccessor blockAccessor, IWorldAccessor worldForCollectibleResolve, BlockPos startPos, EnumReplaceMode mode, bool replaceMetaBlocks = true)
        {
            int placed = 0;
            foreach (var entry in Blocks)
            {
                var block = blockAccessor.GetBlock(new AssetLocation(BlockCodes[entry[3]]));
                if (block == null) continue;
                var pos = startPos.AddCopy(entry[0], entry[1], entry[2]);
                var existing = blockAccessor.GetBlock(pos);
                bool allowed = mode switch
                {
                    EnumReplaceMode.ReplaceAll => true,
                    EnumReplaceMode.ReplaceAllNoAir => block.BlockId != 0,
                    EnumReplaceMode.ReplaceOnlyAir => existing.BlockId == 0,
                    _ => existing.IsReplacableBy(block)
                };
                if (!allowed) continue;
                blockAccessor.SetBlock(block.BlockId, pos);
                placed++;
            }
            return placed;
        }
    }

    public class BlockSchematicPartial : BlockSchematic { }
}
