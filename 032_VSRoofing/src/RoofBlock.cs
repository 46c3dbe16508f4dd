using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace VSRoofing
{
    /// <summary>
    /// A roof block. Its "side" variant is the direction the roof rises toward. Placed,
    /// or broken, it joins itself and its neighbours into slopes, corners, eaves and ridges.
    /// </summary>
    public class RoofBlock : Block
    {
        public static Dictionary<string, AutoRoofVariant> AutoRoofVariants = new();
        public static Dictionary<string, AutoRoofFrame> AutoRoofFrames = new();

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            AutoRoofVariants = Load<AutoRoofVariant>(api, "config/roofvariants.json", (key, v) => v.Key = key);
            AutoRoofFrames = Load<AutoRoofFrame>(api, "config/roofframes.json", (key, f) => f.Key = key);
        }

        static Dictionary<string, T> Load<T>(ICoreAPI api, string path, System.Action<string, T> setKey)
        {
            var loaded = api.Assets.TryGet(new AssetLocation("vsroofing", path))?.ToObject<Dictionary<string, T>>() ?? new();
            foreach (var (key, value) in loaded) setKey(key, value);
            return loaded;
        }

        /// <summary>The Y rotation that turns a piece built rising toward east to rise toward the given side.</summary>
        public static float GetBaseRotation(string direction) => direction switch
        {
            "north" => 90,
            "west" => 180,
            "south" => 270,
            _ => 0
        };

        public static bool MatchesHistoryUpTo(AutoRoofVariant variant, IReadOnlyList<AutoRoofMaterialCollection> history, int count)
        {
            for (int i = 0; i < count; i++)
                if (!WildcardUtil.Match(variant.Materials[i], history[i].Primary.Collectible.Code)) return false;
            return true;
        }

        public static bool MatchesPrimaryAt(AutoRoofVariant variant, CollectibleObject collectible, int index)
            => WildcardUtil.Match(variant.Materials[index], collectible.Code);

        public override void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack byItemStack = null)
        {
            base.OnBlockPlaced(world, blockPos, byItemStack);
            JoinAround(world, blockPos);
        }

        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
            JoinAround(world, pos);
        }

        /// <summary>A held block fills the roof; a held wattle fence daubs it, and the roof keeps which fence.</summary>
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            var be = world.BlockAccessor.GetBlockEntity<AutoRoofEntity>(blockSel.Position);
            var held = byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack?.Block;
            if (be == null || held == null) return false;
            if (held.Code.Path.StartsWith("wattlefence"))
            {
                var fence = be.WattleFence;
                be.WattleFence = held.Code.ToString();
                if (be.OnBlockWattleFenceInterraction(world, byPlayer)) return true;
                be.WattleFence = fence;
                return false;
            }
            return be.OnAddFillInteraction(byPlayer, held);
        }

        static void JoinAround(IWorldAccessor world, BlockPos pos)
        {
            if (world.Side != EnumAppSide.Server) return;
            for (int dx = -2; dx <= 2; dx++)
                for (int dy = -2; dy <= 2; dy++)
                    for (int dz = -2; dz <= 2; dz++)
                        world.BlockAccessor.GetBlockEntity<AutoRoofEntity>(pos.AddCopy(dx, dy, dz))?.Join();
        }

        /// <summary>The up-slope side of the roof block at pos, or null where there is none.</summary>
        internal static BlockFacing SideAt(IBlockAccessor blockAccessor, BlockPos pos)
            => blockAccessor.GetBlock(pos) is RoofBlock roof ? BlockFacing.FromCode(roof.Variant["side"]) : null;

        /// <summary>
        /// A run of 2 or 3 blocks stacked with the same side is a steep slope (4, 5); otherwise a run of 1 to 3
        /// along the side's axis is slope 3, 2 or 1. Placement counts the blocks above, or up-slope, of this one.
        /// </summary>
        internal static AutoSlopeInfo SlopeAt(IBlockAccessor blockAccessor, BlockPos pos, BlockFacing side)
        {
            int above = Count(blockAccessor, pos, side, 0, 1, 0), below = Count(blockAccessor, pos, side, 0, -1, 0);
            if (above + below > 0)
            {
                int tall = System.Math.Min(above + below + 1, 3);
                return new AutoSlopeInfo { Slope = tall + 2, Placement = Placement(System.Math.Min(above, tall - 1), tall) };
            }
            var up = side.Normali;
            int upSlope = Count(blockAccessor, pos, side, up.X, 0, up.Z), downSlope = Count(blockAccessor, pos, side, -up.X, 0, -up.Z);
            int run = System.Math.Min(upSlope + downSlope + 1, 3);
            return new AutoSlopeInfo { Slope = 4 - run, Placement = Placement(System.Math.Min(upSlope, run - 1), run) };
        }

        static AutoSlopePlacement Placement(int fromTop, int length) => length == 2 && fromTop == 1 ? AutoSlopePlacement.Lower : (AutoSlopePlacement)fromTop;

        static int Count(IBlockAccessor blockAccessor, BlockPos pos, BlockFacing side, int dx, int dy, int dz)
        {
            int n = 0;
            while (n < 2 && SideAt(blockAccessor, pos.AddCopy(dx * (n + 1), dy * (n + 1), dz * (n + 1))) == side) n++;
            return n;
        }
    }
}
