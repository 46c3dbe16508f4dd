/*
 * Checks tree hollows: each is a chest block stacked between a hollow bottom and a hollow top,
 * placed during world generation. Loot is rolled once, the slots only give items out, and an
 * emptied chest restocks after the RestockDayInterval. Breaking a hollow drops its contents.
 * GenerateHollows produces the world and the hollow positions every test starts from, At turns a
 * position into command arguments, and Chest reads a chest's inventory on the server.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace Tests
{
    public class ObvivikTests
    {
        /// <summary>Generates 100 chunk columns, lets the first loot roll run and returns the hollow chests placed.</summary>
        static List<BlockPos> GenerateHollows(HostSession s)
        {
            // With 32-block chunks, the ten-by-ten chunk area spans 320 by 320 blocks. Only y 2 is
            // scanned, so a chest at any other height is not returned.
            s.Run("gen 0 0 9 9", "tick 1");
            var world = s.Host.Server.WorldImpl;
            var found = new List<BlockPos>();
            for (int x = 0; x < 320; x++)
                for (int z = 0; z < 320; z++)
                    if (world.GetBlock(new BlockPos(x, 2, z)).Code.Path.StartsWith("standardhollowchest")) found.Add(new BlockPos(x, 2, z));
            return found;
        }

        /// <summary>
        /// Formats a position as the "x y z" arguments that the use and break commands take.
        /// </summary>
        static string At(BlockPos p) => p.X + " " + p.Y + " " + p.Z;

        /// <summary>
        /// The block entity is cast to BlockEntityContainer to reach its inventory, so a position
        /// without a container block entity throws.
        /// </summary>
        static InventoryBase Chest(HostSession s, BlockPos pos) => ((Vintagestory.GameContent.BlockEntityContainer)s.Host.Server.World.BlockAccessor.GetBlockEntity(pos)).Inventory;

        [Fact]
        public void WorldGenerationPlacesHollowsInAFewColumns()
        {
            using var s = new HostSession("035_obvivik");
            var hollows = GenerateHollows(s);
            // Between 1 and 8 hollows are expected, and each chest must have a hollow bottom below
            // and a hollow top above.
            Assert.InRange(hollows.Count, 1, 8);
            var world = s.Host.Server.WorldImpl;
            foreach (var pos in hollows)
            {
                Assert.StartsWith("standardhollowchest", world.GetBlock(pos).Code.Path);
                Assert.Equal("standardhollowbottom", world.GetBlock(pos.DownCopy()).Code.Path);
                Assert.Equal("standardhollowtop", world.GetBlock(pos.UpCopy()).Code.Path);
            }
        }

        [Fact]
        public void FirstLootRollFillsTheChestOnce()
        {
            using var s = new HostSession("035_obvivik");
            var pos = GenerateHollows(s)[0];
            // The first roll leaves 0 to 3 filled slots, all from the game domain, and 10 more
            // ticks must not refill the chest.
            var stacks = Chest(s, pos).Where(slot => !slot.Empty).ToList();
            Assert.InRange(stacks.Count, 0, 3);
            Assert.All(stacks, slot => Assert.Equal("game", slot.Itemstack.Collectible.Code.Domain));
            Assert.DoesNotContain("refilled", s.Run("tick 10"));
        }

        [Fact]
        public void RightClickOpensATakeOnlyInventory()
        {
            using var s = new HostSession("035_obvivik");
            var pos = GenerateHollows(s)[0];
            // Using the chest opens a dialog titled Hollow Chest that lists slot 3. That slot
            // refuses a bone and stays empty.
            var output = s.Run("use " + At(pos), "frame");
            Assert.Contains("[client] dialog \"Hollow Chest\"", output);
            Assert.DoesNotContain("[client] dialog \"Tree hollow\"", output);
            Assert.Contains("slot 3:", output);
            Assert.Contains("[error] Slot 3 does not take it", s.Run("give game:bone", "put 3"));
            Assert.True(Chest(s, pos)[3].Empty);
        }

        [Fact]
        public void EmptiedChestLooksEmptyAndRestocksAfterFiveDays()
        {
            using var s = new HostSession("035_obvivik");
            var pos = GenerateHollows(s)[0];
            s.Run("use " + At(pos));
            // Slots 0 to 3 are emptied one by one. The client then sees a "standardhollowchest-"
            // block, the variant without "filled".
            for (int i = 0; i < 4; i++) if (!Chest(s, pos)[i].Empty) s.Run("take " + i);
            Assert.StartsWith("standardhollowchest-", s.Host.Client.WorldImpl.GetBlock(pos).Code.Path);
            // 100 hours bring no refill, while 30 more, 130 in all, pass the restock point.
            Assert.DoesNotContain("refilled", s.Run("close", "hours 100"));
            Assert.Contains("ObviVik: Chest at " + pos + " refilled.", s.Run("hours 30"));
            // A restock can roll nothing, so the filled variant is expected exactly when the chest
            // holds stacks.
            var filled = !Chest(s, pos).Empty;
            Assert.Equal(filled, s.Host.Client.WorldImpl.GetBlock(pos).Code.Path.StartsWith("standardhollowchestfilled-"));
        }

        [Fact]
        public void LookingIntoTheEmptiedChestDoesNotPutOffTheRestock()
        {
            using var s = new HostSession("035_obvivik");
            var pos = GenerateHollows(s)[0];
            s.Run("use " + At(pos));
            for (int i = 0; i < 4; i++) if (!Chest(s, pos)[i].Empty) s.Run("take " + i);
            // Opening and closing the emptied chest at hour 100 still leaves the refill at hour
            // 130.
            s.Run("close", "hours 100", "use " + At(pos), "close");
            Assert.Contains("ObviVik: Chest at " + pos + " refilled.", s.Run("hours 30"));
        }

        [Fact]
        public void BreakingDropsTheContents()
        {
            using var s = new HostSession("035_obvivik");
            var pos = GenerateHollows(s)[0];
            int stacks = Chest(s, pos).Count(slot => !slot.Empty);
            var output = s.Run("break " + At(pos));
            // Breaking yields one Dropped line per stack plus one more, and the position ends as
            // block id 0, air.
            Assert.Equal(stacks + 1, output.Split('\n').Count(l => l.StartsWith("Dropped")));
            Assert.Equal(0, s.Host.Server.World.BlockAccessor.GetBlockId(pos));
        }

        [Fact]
        public void ConfigIsWrittenWithItsDefaultInterval()
        {
            using var s = new HostSession("035_obvivik");
            // The config sits in an ObviVik subfolder of ModConfig and carries RestockDayInterval
            // 5.
            var file = Path.Combine(s.Host.DataPath, "ModConfig", "ObviVik", "treehollows.json");
            Assert.Contains("\"RestockDayInterval\": 5", File.ReadAllText(file));
        }
    }
}
