/*
 * Drives a hosted game session with text commands against the dorvetro mod, then checks block
 * codes, console text and saved block-entity attributes. A burlap sack block changes code as soil,
 * compost, bonemeal and a tree seed are used on it in turn. After enough in-game hours the sapling
 * sack is replaced by a pine trunk and leaves. PinePlanted is the shared setup that ends with a
 * planted pine, and CodeAt reads the server world at a position. Each test opens its own session
 * and disposes it at the end, except the config test, which starts a GameHost directly on a data
 * folder it prepared.
 */
using Host;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Xunit;

namespace Tests
{
    public class DorvetroTests
    {
        /// <summary>
        /// Mod folder name handed to both HostSession and GameHost.Start.
        /// </summary>
        const string Mod = "034_dorvetrosrctreegrowth";

        /// <summary>A pine sapling planted through the whole sack chain at 2 1 -3, in high fertility soil (5 days).</summary>
        static readonly string[] PinePlanted =
        {
            "place dorvetro:burlapsackempty-south 2 1 -3", "give game:soil-high-none", "use 2 1 -3", "give game:compost", "use 2 1 -3", "tick 1",
            "give game:bonemeal", "use 2 1 -3", "tick 1", "give game:treeseed-pine", "use 2 1 -3", "tick 2"
        };

        /// <summary>
        /// Reads the server world only, so a check that a change reached the client goes through
        /// Host.Client.WorldImpl instead.
        /// </summary>
        static string CodeAt(HostSession s, int x, int y, int z) => s.Host.Server.WorldImpl.GetBlock(new BlockPos(x, y, z)).Code.ToShortString();

        [Fact]
        public void ConfigFileSwitchesTheBoards()
        {
            // The first session only generates the default config in its own data path, and the
            // assertion checks that the board defaults to on.
            using (var s = new HostSession(Mod))
                Assert.Contains("\"BurlapSackGUI\": true", File.ReadAllText(Path.Combine(s.Host.DataPath, "ModConfig", "SellaZa", "TreeGrowthModule", "dorvetro")));
            // A second host runs on a fresh temp folder whose config says false, written before
            // Start so the mod reads it while loading; GameHost is used directly because
            // HostSession is not given a data folder here.
            var data = Path.Combine(Path.GetTempPath(), "dorvetro-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "ModConfig", "SellaZa", "TreeGrowthModule"));
            File.WriteAllText(Path.Combine(data, "ModConfig", "SellaZa", "TreeGrowthModule", "dorvetro"), "{ \"BurlapSackGUI\": false }");
            var output = new StringWriter();
            var host = new GameHost(output, data).Start(new[] { Mod });
            foreach (var line in new[] { "place dorvetro:burlapsackempty-south 2 1 -3", "look 2 1 -3", "frame" }) host.Execute(line);
            host.Stop();
            // With the board off, looking at the sack and drawing a frame draws no 2D texture.
            Assert.DoesNotContain("2D texture", output.ToString());
        }

        [Fact]
        public void SoilCompostBonemealAndSeedFillTheSackInTurn()
        {
            using var s = new HostSession(Mod);
            // Compost used on an empty sack is refused, so the sack stays empty until soil goes in
            // first.
            s.Run("place dorvetro:burlapsackempty-south 2 1 -3", "give game:compost", "use 2 1 -3");
            Assert.Equal("dorvetro:burlapsackempty-south", CodeAt(s, 2, 1, -3));
            s.Run("give game:soil-high-none", "use 2 1 -3");
            Assert.Equal("dorvetro:burlapsackdirt-south", CodeAt(s, 2, 1, -3));
            Assert.Contains("Soil: Terra Fertility Soil", s.Run("block 2 1 -3"));
            // Compost, bonemeal and seed are each followed by one tick before the block code is
            // read.
            s.Run("give game:compost", "use 2 1 -3", "tick 1");
            Assert.Equal("dorvetro:burlapsackdirtfert-south", CodeAt(s, 2, 1, -3));
            s.Run("give game:bonemeal", "use 2 1 -3", "tick 1");
            Assert.Equal("dorvetro:burlapsackdirtfertbone-south", CodeAt(s, 2, 1, -3));
            s.Run("give game:treeseed-crimsonkingmaple", "use 2 1 -3", "tick 1");
            Assert.Equal("dorvetro:crimsonkingmaplesack-south", CodeAt(s, 2, 1, -3));
            // The seed is taken from the held slot, leaving it empty.
            Assert.True(s.Host.Server.Player.InventoryManager.ActiveHotbarSlot.Empty);
            // A freshly planted sapling starts at stage 0 of 5.
            Assert.Contains("Growth Stage: 0/5", s.Run("block 2 1 -3"));
        }

        [Fact]
        public void SackKeepsItsGrowthDaysWhenReloaded()
        {
            using var s = new HostSession(Mod);
            // Low-fertility soil is expected to store 15 growth days, against the 5 days for
            // high-fertility soil noted on PinePlanted.
            s.Run("place dorvetro:burlapsackempty-south 2 1 -3", "give game:soil-low-none", "use 2 1 -3");
            var be = s.Host.Server.World.BlockAccessor.GetBlockEntity(new BlockPos(2, 1, -3));
            var saved = new TreeAttribute();
            be.ToTreeAttributes(saved);
            // A new instance of the same block-entity type is filled only from the saved tree, so
            // the value checked must have been written and read back, not kept in memory.
            var loaded = (Vintagestory.API.Common.BlockEntity)Activator.CreateInstance(be.GetType());
            loaded.FromTreeAttributes(saved, s.Host.Server.World);
            var again = new TreeAttribute();
            loaded.ToTreeAttributes(again);
            Assert.Equal(15, again.GetInt("growthDays"));
        }

        [Fact]
        public void BreakingASackGivesBackItsSoil()
        {
            using var s = new HostSession(Mod);
            // Breaking a sack that holds soil drops that soil block at the sack's position.
            var output = s.Run("place dorvetro:burlapsackempty-south 2 1 -3", "give game:soil-medium-none", "use 2 1 -3", "break 2 1 -3");
            Assert.Contains("Dropped 1x game:block-soil-medium-none at 2, 1, -3", output);
        }

        [Fact]
        public void SaplingGrowsIntoATreeAfterItsDays()
        {
            using var s = new HostSession(Mod);
            s.Run(PinePlanted);
            // After 100 hours the sapling is still a sack at stage 4 of 5, and after 30 more hours
            // it has become a tree.
            s.Run("hours 100");
            Assert.Equal("dorvetro:pinesack-south", CodeAt(s, 2, 1, -3));
            Assert.Contains("Growth Stage: 4/5", s.Run("block 2 1 -3"));
            s.Run("hours 30");
            Assert.Equal("log-pine-ud", CodeAt(s, 2, 1, -3));
            // The trunk reaches y 5 and leaves sit at y 7; the client-world read of a leaf beside
            // the trunk shows the new blocks were sent to the client.
            Assert.Equal("log-pine-ud", CodeAt(s, 2, 5, -3));
            Assert.Equal("leaves-pine", CodeAt(s, 2, 7, -3));
            Assert.Equal("leaves-pine", s.Host.Client.WorldImpl.GetBlock(new BlockPos(3, 6, -3)).Code.ToShortString());
        }

        [Fact]
        public void ASaplingWithoutSoilDoesNotGrow()
        {
            using var s = new HostSession(Mod);
            // A sapling sack placed directly, with no soil ever added, keeps its code after two
            // ticks.
            s.Run("place dorvetro:redwoodsack-north 2 1 -3", "tick 2");
            Assert.Equal("dorvetro:redwoodsack-north", CodeAt(s, 2, 1, -3));
        }

        [Fact]
        public void TooWarmASaplingDoesNotGrow()
        {
            using var s = new HostSession(Mod);
            // The temperature is set before planting, so the sapling is too warm for all 140
            // hours, which is longer than the 130 that grow it at normal temperature.
            s.Host.Temperature = 30;
            s.Run(PinePlanted);
            s.Run("hours 140");
            Assert.Equal("dorvetro:pinesack-south", CodeAt(s, 2, 1, -3));
            Assert.Contains("Growable Temp: False", s.Run("give game:soil-high-none", "block 2 1 -3"));
            // Back at 20 degrees, two ticks are enough to grow the tree, so the hours spent too
            // warm still counted toward its days.
            s.Host.Temperature = 20;
            s.Run("tick 2");
            Assert.Equal("log-pine-ud", CodeAt(s, 2, 1, -3));
        }

        [Fact]
        public void BreakingASaplingGivesBackSeedAndSoil()
        {
            using var s = new HostSession(Mod);
            s.Run(PinePlanted);
            var output = s.Run("break 2 1 -3");
            // Breaking a planted sack returns both the seed item and the soil block.
            Assert.Contains("Dropped 1x game:item-treeseed-pine at 2, 1, -3", output);
            Assert.Contains("Dropped 1x game:block-soil-high-none at 2, 1, -3", output);
        }

        /// <summary>
        /// For each sack type, the board drawn while looking at it contains the given text. The
        /// same type placed six blocks farther along z draws no board.
        /// </summary>
        [Theory]
        [InlineData("burlapsackempty", "Burlap Sack Type: Empty | Insert Soil Type!")]
        [InlineData("oaksack", "Sapling Type: Oak | Growth Stage: 0 / -1 | Temp Range: -8c (18f) - 32c (90f)")]
        [InlineData("walnutsack", "Sapling Type: Walnut")]
        [InlineData("purpleheartsack", "Sapling Type: PUrpleHeart")]
        [InlineData("kapoksack", "Sapling Type: Kapok")]
        [InlineData("maplesack", "Sapling Type: Maple")]
        [InlineData("ebonysack", "Sapling Type: Ebony")]
        [InlineData("crimsonkingmaplesack", "Sapling Type: Crimson Maple")]
        [InlineData("larchsack", "Temp Range: -27c (-16f) - 6c (43f)")]
        [InlineData("pinesack", "Sapling Type: Pine")]
        [InlineData("redwoodsack", "Sapling Type: Redwood")]
        [InlineData("acaciasack", "Sapling Type: Acacia")]
        [InlineData("baldcypresssack", "Temp Range: 5c (41f) - 34c (93f)")]
        public void FloatingBoardShowsAboveEachSackWithinFiveBlocks(string block, string text)
        {
            using var s = new HostSession(Mod);
            var frame = s.Run("place dorvetro:" + block + "-north 2 1 -3", "look 2 1 -3", "frame");
            Assert.Contains("[client] 2D texture #", frame);
            Assert.Contains(text, frame);
            // The first sack is broken before the farther one is placed, so any 2D texture could
            // only belong to the farther sack.
            Assert.DoesNotContain("2D texture", s.Run("break 2 1 -3", "place dorvetro:" + block + "-north 2 1 -9", "look 2 1 -9", "frame"));
        }

        [Fact]
        public void SaplingKeepsItsGrowthDaysAcrossARestart()
        {
            // Both sessions share one data folder, and the first ends with quit, so the second
            // loads the world the first one saved.
            var data = Directory.CreateTempSubdirectory();
            using (var s = new HostSession(data, Mod)) s.Run(PinePlanted.Append("hours 100").Append("quit").ToArray());
            using var again = new HostSession(data, Mod);
            // The reloaded sapling still reports stage 4 of 5, and 30 more hours grow it, so its
            // accumulated growth survived the restart.
            Assert.Contains("Growth Stage: 4/5", again.Run("tick 5", "block 2 1 -3"));
            Assert.Equal("dorvetro:pinesack-south", CodeAt(again, 2, 1, -3));
            again.Run("hours 30");
            Assert.Equal("log-pine-ud", CodeAt(again, 2, 1, -3));
        }
    }
}
