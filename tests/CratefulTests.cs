/*
 * Checks a crate mod, alone or together with CarryOn, in which shift and ctrl with an empty hand
 * moves matching hotbar stacks into a crate. CrateAndStacks builds one fixed layout for every
 * test, and the tests read the results back through the block info text and the server hotbar. The
 * hotbar indexes used in asserts start at 0, while the "slot" commands start at 1.
 */
using Xunit;

namespace Tests
{
    public class CratefulTests
    {
        /// <summary>
        /// Block info text for the crate at 2 1 2, which includes its contents.
        /// </summary>
        static string CrateInfo(HostSession s) => s.Run("block 2 1 2");

        /// <summary>A crate holding sticks, and sticks in hotbar slots 1 to 3; the hand (slot 4) is empty.</summary>
        static HostSession CrateAndStacks(params string[] mods)
        {
            var s = new HostSession(mods);
            // The 5 sticks given first are put into the crate by "use". "slot 5" then selects
            // hotbar index 4, which stays empty.
            s.Run("place game:crate 2 1 2", "give game:stick 5", "use 2 1 2",
                "slot 2", "give game:stick 10", "slot 3", "give game:stick 20", "slot 4", "give game:stick 30", "slot 5");
            return s;
        }

        [Fact]
        public void ShiftCtrlClickMovesOneMatchingStackIntoTheCrate()
        {
            using var s = CrateAndStacks("006_Crateful");
            var output = s.Run("shift on", "ctrl on", "use 2 1 2");
            // Only the 10 sticks from hotbar index 1 move: 5 + 10 = 15 in the crate.
            Assert.Contains("[server] Audit: Player Put 10xgame:stick into Crate at 2, 1, 2.", output);
            Assert.Contains("Contents: 15x Stick", CrateInfo(s));
            var hotbar = s.Host.Server.Player.InventoryManager.GetHotbarInventory();
            Assert.True(hotbar[1].Empty);
            // The 20-stick stack at index 2 is untouched, so exactly one stack moves per click.
            Assert.Equal(20, hotbar[2].StackSize);
        }

        [Fact]
        public void BulkHotkeyTellsTheServerAndMovesEveryMatchingStack()
        {
            using var s = CrateAndStacks("006_Crateful");
            // The key toggle is reported in chat and switches the mode for later clicks.
            Assert.Contains("[chat] Crate bulk insertion: on", s.Run("key cratefulBulkToggle"));
            s.Run("shift on", "ctrl on", "use 2 1 2");
            // 5 + 10 + 20 + 30 = 65 sticks, and every hotbar slot is emptied.
            Assert.Contains("Contents: 65x Stick", CrateInfo(s));
            Assert.All(s.Host.Server.Player.InventoryManager.GetHotbarInventory(), slot => Assert.True(slot.Empty));
            Assert.Contains("[chat] Crate bulk insertion: off", s.Run("key cratefulBulkToggle"));
        }

        [Fact]
        public void WithoutCtrlOrOnAnEmptyCrateTheCrateWorksAsUsual()
        {
            using var s = CrateAndStacks("006_Crateful");
            // Shift without ctrl takes the crate's 5 sticks out, and they join index 1: 10 + 5 =
            // 15.
            s.Run("shift on", "use 2 1 2");
            Assert.Contains("Empty", CrateInfo(s));
            Assert.Equal(15, s.Host.Server.Player.InventoryManager.GetHotbarInventory()[1].StackSize);
            s.Run("place game:crate 3 1 3", "ctrl on");
            // With ctrl held, a use on an empty crate does nothing, because there is nothing to
            // match against.
            Assert.Contains("Nothing happened", s.Run("use 3 1 3"));
        }

        [Fact]
        public void CarryOnIsKeptOffCratesButStillPicksUpOtherBlocks()
        {
            using var s = CrateAndStacks("006_Crateful", "CarryOn");
            // Startup holds the log from session start, where the crate mod reports that it took
            // over CarryOn's input.
            Assert.Contains("[Crateful] Hijacked CarryOn input", s.Startup);
            var onCrate = s.Run("shift on", "ctrl on", "use 2 1 2");
            Assert.DoesNotContain("Picking up", onCrate);
            Assert.Contains("Contents: 15x Stick", CrateInfo(s));
            // With ctrl released, CarryOn picks up the crate as usual.
            Assert.Contains("Picking up game:crate", s.Run("ctrl off", "use 2 1 2"));
            Assert.Contains("Picking up game:planks-oak", s.Run("place game:planks-oak 4 1 4", "ctrl on", "use 4 1 4"));
        }
    }
}
