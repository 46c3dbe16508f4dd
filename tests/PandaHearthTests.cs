/*
 * Exercises a baking rack mod through console commands. Hearth builds a firepit, a heat
 * distributor on top and a rack beside it; tests then light the fire, place sheets and dough with
 * use clicks and tick time forward. Results are read from the rack's block info text and the
 * client frame dump, with inventory counts to check that items move between hand and shelf without
 * loss.
 */
using System.Text;
using Vintagestory.API.MathTools;
using Xunit;

namespace Tests
{
    public class PandaHearthTests
    {
        /// <summary>
        /// Both click the rack at 4 1 3; the height inside the block (0.1 or 0.4) picks the bottom
        /// or middle shelf.
        /// </summary>
        const string Bottom = "use 4 1 3 0.5 0.1 0.5", Middle = "use 4 1 3 0.5 0.4 0.5";

        /// <summary>A rack at 4 1 3 beside a heat distributor standing on a firepit; the fire is not lit.</summary>
        static HostSession Hearth(string[] mods = null, string dataPath = null)
        {
            // Defaults to the hearth mod alone; dataPath, when given, selects the saved world and
            // config folder.
            mods ??= new[] { "031_PandaHearth" };
            var s = dataPath == null ? new HostSession(mods) : new HostSession(mods, dataPath);
            s.Run("place game:firepit 3 0 3", "place pandahearth:pandahearthheatdistributor 3 1 3", "place pandahearth:pandahearthbakingrack 4 1 3");
            return s;
        }

        static string Info(HostSession s) => s.Run("block 4 1 3");

        [Fact]
        public void RackTakesTheHeatOfTheDistributorBesideIt()
        {
            using var s = Hearth();
            // Unlit, the rack stays cold; using the firepit lights it, and a shift-use brings it
            // back to cold.
            s.Run("tick 4");
            Assert.Contains("Temperature: Cold", Info(s));
            s.Run("use 3 0 3", "tick 4");
            Assert.Contains("Temperature: 282°C", Info(s));
            s.Run("shift on", "use 3 0 3", "shift off", "tick 4");
            Assert.Contains("Temperature: Cold", Info(s));
        }

        [Fact]
        public void AFireBesideTheRackIsNoHeatDistributor()
        {
            // A firepit directly beside the rack, with no distributor, gives the rack no heat.
            using var s = new HostSession("031_PandaHearth");
            s.Run("place game:firepit 5 1 3", "place pandahearth:pandahearthbakingrack 4 1 3", "use 5 1 3", "tick 8");
            Assert.Contains("Temperature: Cold", Info(s));
        }

        [Fact]
        public void DoughWarmsThenBakesThroughItsStagesAndRises()
        {
            using var s = Hearth();
            // Sheet first, then dough on it, both on the bottom shelf, then the fire is lit.
            s.Run("give pandahearth:pandahearthbakingtop-copper", Bottom, "give game:dough-spelt 1", Bottom, "use 3 0 3", "tick 8");
            Assert.Contains("Spelt dough (54°C) - 0%", Info(s));
            s.Run("tick 20");
            var baking = Info(s);
            Assert.Matches(@"Spelt dough \(\d+°C\) - [1-9]\d?%", baking);
            // Only the start of the top height is matched, since the rising dough changes it; the
            // partbaked mesh reaches 0.2.
            Assert.Contains("mesh game:dough-spelt (24 vertices) from 0.26, 0.06, 0.23 to 0.49, 0.", s.Run("frame"));
            s.Run("tick 20");
            Assert.Contains("Partbaked spelt bread", Info(s));
            Assert.Contains("mesh game:bread-spelt-partbaked (24 vertices) from 0.26, 0.06, 0.23 to 0.49, 0.2, 0.46", s.Run("frame"));
            s.Run("tick 60");
            Assert.Contains("Charred spelt bread (282°C)", Info(s));
        }

        [Fact]
        public void SheetsItemsAndPickupsFollowTheShelfAndTheHand()
        {
            using var s = Hearth();
            // Dough on a shelf with no sheet is refused.
            Assert.Contains("Nothing happened", s.Run("give game:dough-spelt 2", Middle));
            s.Run("slot 2", "give pandahearth:pandahearthbakingtop-copper", Middle, "slot 1");
            Assert.Contains("Middle shelf - Copper baking sheet", Info(s));
            Assert.Contains("mesh pandahearth:pandahearthbakingtop-copper (24 vertices) from 0, 0.31, 0 to 1, 1.31, 1", s.Run("frame"));
            // Slot 1 holds 2 dough and slot 3 holds 3: with ctrl, 4 land on the sheet and 1 stays
            // in the third hotbar slot (index 2).
            s.Run("slot 3", "give game:dough-spelt 3", "slot 1", "ctrl on", Middle, "ctrl off");
            Assert.Equal(4, Regex(Info(s), "• Spelt dough"));
            Assert.Equal(1, s.Host.Server.Player.InventoryManager.GetHotbarInventory()[2].StackSize);
            s.Run("slot 4", "give game:stick 1");
            // A stick is not accepted.
            Assert.Contains("Nothing happened", s.Run(Middle));
            // An empty hand takes one dough back; with ctrl it takes all, and with the sheet empty
            // a plain use takes the sheet itself.
            s.Run("slot 5", Middle);
            Assert.Equal(3, Regex(Info(s), "• Spelt dough"));
            s.Run("ctrl on", "slot 6", Middle, "ctrl off");
            Assert.Equal(0, Regex(Info(s), "• Spelt dough"));
            s.Run(Middle);
            Assert.Contains("Middle shelf - no baking sheet", Info(s));
            // Nothing is lost: the one sheet and all 5 dough are back in the player's inventories.
            Assert.Equal(1, Count(s, "pandahearth:pandahearthbakingtop-copper"));
            Assert.Equal(5, Count(s, "game:dough-spelt"));
        }

        /// <summary>
        /// Adds stack sizes of matching slots across every player inventory; empty slots compare as
        /// null and are skipped.
        /// </summary>
        static int Count(HostSession s, string code)
            => s.Host.Server.Player.InventoryManager.Inventories.Values.SelectMany(inv => inv).Where(slot => slot.Itemstack?.Collectible.Code.ToString() == code).Sum(slot => slot.StackSize);

        [Fact]
        public void ClientCopyKeepsTheSavedBakeState()
        {
            using var s = Hearth();
            s.Run("give pandahearth:pandahearthbakingtop-copper", Bottom, "give game:dough-spelt 1", Bottom, "use 3 0 3", "tick 24");
            var pos = new BlockPos(4, 1, 3);
            var server = new StringBuilder();
            // Server-side block info, compared with the client text that Info returns.
            s.Host.Server.World.BlockAccessor.GetBlockEntity(pos).GetBlockInfo(s.Host.Server.Player, server);
            Assert.Matches(@"Spelt dough \(\d+°C\) - [1-9]", server.ToString());
            // Info indents continuation lines by four spaces; the Replace strips that so the
            // server text can be found verbatim in the client's copy.
            Assert.Contains(server.ToString().Trim(), Info(s).Replace("\n    ", "\n"));
        }

        [Fact]
        public void ConfigOverridesTheSheetCookSpeed()
        {
            var dir = Path.Combine(Path.GetTempPath(), "pandahearth-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "ModConfig"));
            // A multiplier of 0.1 for the copper sheet, read at startup from the data path.
            File.WriteAllText(Path.Combine(dir, "ModConfig", "pandahearth.json"), "{ \"CookSpeedMultipliers\": { \"pandahearthbakingtop-copper\": 0.1 } }");
            string[] run = { "give pandahearth:pandahearthbakingtop-copper", Bottom, "give game:dough-spelt 1", Bottom, "use 3 0 3", "tick 48" };
            // Same commands twice: with defaults the dough is partbaked after 48 ticks, with the
            // config it is still dough.
            using (var fast = Hearth())
            {
                fast.Run(run);
                Assert.Contains("Partbaked spelt bread", Info(fast));
            }
            using var slow = Hearth(dataPath: dir);
            slow.Run(run);
            Assert.Contains("Spelt dough", Info(slow));
        }

        static int Regex(string text, string pattern) => System.Text.RegularExpressions.Regex.Matches(text, pattern).Count;

        [Fact]
        public void RackKeepsItsSheetsAndDoughAcrossARestart()
        {
            var data = Directory.CreateTempSubdirectory().FullName;
            // quit ends the session so the rack is saved into data before a second session loads
            // it.
            using (var s = Hearth(dataPath: data)) s.Run("give pandahearth:pandahearthbakingtop-copper", Bottom, "give game:dough-spelt 1", Bottom, "quit");
            using var again = new HostSession(new[] { "031_PandaHearth" }, data);
            var info = Info(again);
            Assert.Contains("Bottom shelf - Copper baking sheet", info);
            Assert.Contains("• Spelt dough", info);
        }
    }
}
