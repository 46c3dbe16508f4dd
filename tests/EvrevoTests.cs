/*
 * Checks the evrevo prop hive with hosted-game commands. An empty hive becomes filled when a
 * populated skep is used on it, and then takes a flower from the held stack. Flowers spread to
 * nearby farmland, or for aquatic flowers to still water, as hours pass. Below freezing nothing
 * spreads unless the hive sits in a glass-roofed enclosure. A board and bee particles are drawn
 * when the hive is looked at, and a config file switches the board. FilledHive is the shared setup
 * and CodeAt reads the server world.
 */
using Host;
using Vintagestory.API.MathTools;
using Xunit;

namespace Tests
{
    public class EvrevoTests
    {
        /// <summary>
        /// Expression-bodied, so each access builds a new array.
        /// </summary>
        static string[] FilledHive => new[] { "place evrevo:prophiveempty-south 2 1 -3", "give game:skep-reed-populated-east", "use 2 1 -3" };

        static string CodeAt(HostSession s, int x, int y, int z) => s.Host.Server.WorldImpl.GetBlock(new BlockPos(x, y, z)).Code.ToShortString();

        [Fact]
        public void ConfigFileIsWrittenAndReadBack()
        {
            var data = Path.Combine(Path.GetTempPath(), "evrevo-" + Guid.NewGuid().ToString("N"));
            var file = Path.Combine(data, "ModConfig", "SELTETIAExpandedGrowth", "FlowerGrowthModule", "evrevo");
            // The first session only generates the default config. The second host reads a
            // separate temp folder whose config, written before Start, turns the board off.
            using (var s = new HostSession("011_evrevo")) Assert.Contains("\"HiveGUI\": true", File.ReadAllText(Path.Combine(s.Host.DataPath, "ModConfig", "SELTETIAExpandedGrowth", "FlowerGrowthModule", "evrevo")));
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "{ \"HiveGUI\": false }");
            var output = new StringWriter();
            var host = new GameHost(output, data).Start(new[] { "011_evrevo" });
            foreach (var line in FilledHive.Append("look 2 1 -3").Append("frame")) host.Execute(line);
            host.Stop();
            Assert.DoesNotContain("2D texture", output.ToString());
        }

        [Fact]
        public void PopulatedSkepFillsTheEmptyHive()
        {
            using var s = new HostSession("011_evrevo");
            // Using a flower on an empty hive leaves it empty.
            s.Run("place evrevo:prophiveempty-south 2 1 -3", "give game:flower-catmint-free", "use 2 1 -3");
            Assert.Equal("evrevo:prophiveempty-south", CodeAt(s, 2, 1, -3));
            s.Run(FilledHive);
            Assert.Equal("evrevo:prophivefilled-south", CodeAt(s, 2, 1, -3));
            // The skep is consumed from the held slot.
            Assert.True(s.Host.Server.Player.InventoryManager.ActiveHotbarSlot.Empty);
        }

        [Fact]
        public void FlowerIsTakenIntoTheFilledHive()
        {
            using var s = new HostSession("011_evrevo");
            s.Run(FilledHive);
            // A non-flower item is refused with a message. From a stack of two cornflowers,
            // exactly one is taken into the hive.
            Assert.Contains("is not an allowed flower", s.Run("give game:glass-plain", "use 2 1 -3"));
            var info = s.Run("give game:flower-cornflower-free 2", "use 2 1 -3", "block 2 1 -3");
            Assert.Contains("Name: Prop Hive (Filled)", info);
            Assert.Contains("Flower Type: Cornflower", info);
            Assert.Contains("Minimum Grow Temp: 0c (32f)", info);
            Assert.Equal(1, s.Host.Server.Player.InventoryManager.ActiveHotbarSlot.StackSize);
        }

        [Fact]
        public void FlowersSpreadHourlyOntoFarmlandNearby()
        {
            using var s = new HostSession("011_evrevo");
            s.Run(FilledHive);
            // Only the high farmland directly beside the hive, one block down, gets a flower above
            // it. Plain soil one block away stays bare, and so does medium farmland seven blocks
            // along x.
            s.Run("give game:flower-catmint-free", "use 2 1 -3", "place game:farmland-dry-high 3 0 -3", "place game:soil-high-none 1 0 -2", "place game:farmland-dry-medium 9 0 -3");
            s.Run("hours 24");
            Assert.Equal("flower-catmint-free", CodeAt(s, 3, 1, -3));
            Assert.Equal("air", CodeAt(s, 1, 1, -2));
            Assert.Equal("air", CodeAt(s, 9, 1, -3));
            // The new flower is also present in the client world.
            Assert.Equal("flower-catmint-free", s.Host.Client.WorldImpl.GetBlock(new BlockPos(3, 1, -3)).Code.Path);
        }

        [Fact]
        public void AquaticFlowersSpreadOnlyOntoStillWater()
        {
            using var s = new HostSession("011_evrevo");
            s.Run(FilledHive);
            // A water lily spreads onto still water but not onto farmland next to the hive.
            s.Run("give game:waterlily", "use 2 1 -3", "place game:water-still-7 3 0 -3", "place game:farmland-dry-high 1 0 -3", "hours 24");
            Assert.Equal("waterlily", CodeAt(s, 3, 1, -3));
            Assert.Equal("air", CodeAt(s, 1, 1, -3));
        }

        [Fact]
        public void NothingGrowsBelowFreezingOutsideAGreenhouse()
        {
            using var s = new HostSession("011_evrevo");
            s.Host.Temperature = -5;
            s.Run(FilledHive);
            // At -5 degrees, 24 hours give no flower, and after looking at the hive for four ticks
            // the frame draws no bee particles.
            s.Run("give game:flower-catmint-free", "use 2 1 -3", "place game:farmland-dry-high 3 0 -3", "hours 24", "look 2 1 -3", "tick 4");
            Assert.Equal("air", CodeAt(s, 3, 1, -3));
            Assert.DoesNotContain("particles", s.Run("frame"));
        }

        [Fact]
        public void HoursSpentInTheColdAreNotMadeUpWhenItWarms()
        {
            using var s = new HostSession("011_evrevo");
            s.Run(FilledHive);
            // Cold hours are skipped rather than banked: after warming, four ticks still grow
            // nothing on farmland placed during the cold.
            s.Run("give game:flower-catmint-free", "use 2 1 -3", "tick 4");
            s.Host.Temperature = -5;
            s.Run("place game:farmland-dry-high 3 0 -3", "hours 24");
            s.Host.Temperature = 20;
            s.Run("tick 4");
            Assert.Equal("air", CodeAt(s, 3, 1, -3));
        }

        [Fact]
        public void AGlassRoofedRoomGrowsFlowersBelowFreezing()
        {
            using var s = new HostSession("011_evrevo");
            // Builds a closed 5 by 5 room from x 0 to 4 and z -5 to -1. For example, at x 0, z -3
            // the edge column gets soil at y 0, 1, 2 and 3. At x 2, z -3 it gets a soil floor at y
            // 0 and glass at y 3. The floor cell at x 3, z -3 is high farmland, beside the hive at
            // x 2, z -3.
            s.Host.Temperature = -5;
            var build = new List<string>();
            for (int x = 0; x <= 4; x++)
                for (int z = -5; z <= -1; z++)
                {
                    bool wall = x == 0 || x == 4 || z == -5 || z == -1;
                    build.Add("place game:" + (x == 3 && z == -3 ? "farmland-dry-high" : "soil-medium-none") + " " + x + " 0 " + z);
                    if (wall) build.AddRange(new[] { 1, 2 }.Select(y => "place game:soil-medium-none " + x + " " + y + " " + z));
                    build.Add("place game:" + (wall ? "soil-medium-none" : "glass-plain") + " " + x + " 3 " + z);
                }
            s.Run(build.ToArray());
            s.Run(FilledHive);
            s.Run("give game:flower-catmint-free", "use 2 1 -3", "hours 24");
            // Inside the room the flower spreads even at -5 degrees.
            Assert.Equal("flower-catmint-free", CodeAt(s, 3, 1, -3));
            s.Run("give game:flower-catmint-free", "use 2 1 -3");
            Assert.Contains("Greenhouse: True", s.Run("block 2 1 -3"));
        }

        [Fact]
        public void BeesShowByDayAndTheBoardWithinTenBlocks()
        {
            using var s = new HostSession("011_evrevo");
            s.Run(FilledHive);
            // Four ticks pass after looking at the hive before the frame, and the board is drawn
            // at 365 by 110 pixels.
            var frame = s.Run("give game:flower-catmint-free", "use 2 1 -3", "look 2 1 -3", "tick 4", "frame");
            Assert.Contains("[client] particles", frame);
            Assert.Contains("[client] 2D texture #", frame);
            Assert.Contains("365x110 at ", frame);
            Assert.Contains(": Flower Type: Catmint | Minimum Grow Temp: 0c (32f) | Growable:  | Greenhouse: ", frame);
            // A filled hive 18 blocks farther along x draws no board.
            s.Run("break 2 1 -3", "place evrevo:prophivefilled-south 20 1 -3", "look 20 1 -3");
            Assert.DoesNotContain("2D texture", s.Run("frame"));
        }

        [Fact]
        public void TheBoardIsOnScreenAboveTheHiveLookedAt()
        {
            using var s = new HostSession("011_evrevo");
            s.Run(FilledHive);
            var frame = s.Run("look 2 1 -3", "frame");
            // Captures the top-left corner of the 365 by 110 board.
            var at = System.Text.RegularExpressions.Regex.Match(frame, @"2D texture #\d+ 365x110 at (-?\d+),(-?\d+)");
            Assert.True(at.Success, frame);
            int x = int.Parse(at.Groups[1].Value), y = int.Parse(at.Groups[2].Value);
            // 365 / 2 is 182 in integer division, so the board's centre must fall between 630 and
            // 650 pixels. Its top must stay between 0 and 250, so the whole board fits within the
            // top 360 pixels.
            Assert.InRange(x + 365 / 2, 630, 650);
            Assert.InRange(y, 0, 360 - 110);
        }
    }
}
