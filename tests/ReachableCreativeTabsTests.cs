/*
 * Tests paging of the creative inventory's vertical tab column: page one ends with a ">>" tab,
 * later pages begin with "<<", and the selected category survives page changes. Clicks are built
 * from frame dump text with GuiFrame.ClickOn, and results are read back from the next frame.
 */
using HarmonyLib;
using Vintagestory.Client.NoObf;
using Xunit;

namespace Tests
{
    public class ReachableCreativeTabsTests
    {
        /// <summary>
        /// Switches to creative and opens the inventory; frame holds the first frame dump for the
        /// caller to click on.
        /// </summary>
        static HostSession OpenCreative(out string frame)
        {
            var s = new HostSession("030_ReachableCreativeTabs");
            frame = s.Run("gamemode creative", "key inventorydialog", "frame");
            return s;
        }

        [Fact]
        public void OpeningShowsTheFirstPageWithANextTab()
        {
            using var s = OpenCreative(out var frame);
            Assert.Contains("verticalTabsR: tab 15 \"Ceramics\"", frame);
            Assert.Contains("verticalTabsR: tab 16 \">>\"", frame);
            Assert.DoesNotContain("Textiles", frame);
            Assert.DoesNotContain("\"<<\"", frame);
        }

        [Fact]
        public void NavigationTabsPage()
        {
            using var s = OpenCreative(out var frame);
            var page2 = s.Run(GuiFrame.ClickOn(frame, "\">>\""), "frame");
            Assert.Contains("verticalTabsR: tab 0 \"Textiles\"", page2);
            Assert.Contains("verticalTabsR: tab 4 \"<<\"", page2);
            Assert.DoesNotContain("\">>\"", page2);
            var page1 = s.Run(GuiFrame.ClickOn(page2, "\"<<\""), "frame");
            Assert.Contains("verticalTabsR: tab 0 \"Flora\"", page1);
        }

        [Fact]
        public void ATabOnTheSecondPageSelectsItsOwnCategory()
        {
            using var s = OpenCreative(out var frame);
            var page2 = s.Run(GuiFrame.ClickOn(frame, "\">>\""), "frame");
            var after = s.Run(GuiFrame.ClickOn(page2, "\"Weapons\""), "frame");
            Assert.Contains("item grid of tab \"Weapons\"", after);
            Assert.Contains("tab 2 \"Weapons\" at 800,200 130x30 (active)", after);
        }

        [Fact]
        public void OpeningOnATabOfTheSecondPageShowsThatPage()
        {
            using var s = new HostSession("030_ReachableCreativeTabs");
            s.Run("gamemode creative");
            var dialog = s.Host.Client.GuiImpl.LoadedGuis.OfType<GuiDialogInventory>().Single();
            // Sets the private current tab index to 20 before opening, which the assertions expect
            // to show page two with Weapons active as its tab 2.
            AccessTools.Field(typeof(GuiDialogInventory), "currentTabIndex").SetValue(dialog, 2 + 18);
            var frame = s.Run("key inventorydialog", "frame");
            Assert.Contains("tab 2 \"Weapons\" at 800,200 130x30 (active)", frame);
            Assert.Contains("\"<<\"", frame);
        }

        [Fact]
        public void TheCurrentTabIsNotMarkedOnAPageThatLacksIt()
        {
            using var s = OpenCreative(out var frame);
            // Both clicks come from page one's frame: Clothing is picked there, then >> moves to
            // page two.
            var page2 = s.Run(GuiFrame.ClickOn(frame, "\"Clothing\""), GuiFrame.ClickOn(frame, "\">>\""), "frame");
            Assert.Contains("item grid of tab \"Clothing\"", page2);
            Assert.Contains("verticalTabsR: tab 0 \"Textiles\"", page2);
            // Only tab column lines are searched, so the item grid line naming Clothing doesn't
            // count.
            Assert.DoesNotContain("(active)", string.Join("\n", page2.Split('\n').Where(l => l.Contains("verticalTabsR"))));
        }
    }
}
