/*
 * Tests drive a HostSession loaded with the creative inventory tab mod through scripted commands
 * and check the text of the rendered frame. Each test starts from OpenCreative, which returns both
 * the live session and the first frame. Later clicks are found by GuiFrame.ClickOn in the text of
 * an earlier frame, so a frame has to be captured before anything in it can be clicked.
 */
using Xunit;

namespace Tests
{
    public class ScrollbarCreativeInventoryTabsTests
    {
        /// <summary>
        /// The game mode is switched before the dialog is opened, so the dialog is built in its
        /// creative form. The caller owns the returned session and disposes of it.
        /// </summary>
        static HostSession OpenCreative(out string frame)
        {
            var s = new HostSession("002_ScrollbarCreativeInventoryTabs");
            frame = s.Run("gamemode creative", "key inventorydialog", "frame");
            return s;
        }

        [Fact]
        public void CreativeViewGetsThePanelAndSurvivalViewDropsIt()
        {
            using var s = OpenCreative(out var frame);
            Assert.Contains("tablist: row 0 \"> General\"", frame);
            Assert.Contains("tablist: row 2 \"Flora\"", frame);
            Assert.Contains("tabsearch: text input \"Search Categories...\"", frame);
            // While the creative panel is shown, the frame must contain no verticalTabs element.
            Assert.DoesNotContain("verticalTabs", frame);
            // The first key closes the open dialog, and the game mode changes while it is closed.
            // The dialog is then reopened in survival, where the panel's element must be absent.
            var survival = s.Run("key inventorydialog", "gamemode survival", "key inventorydialog", "frame");
            Assert.DoesNotContain("scrollbarcreativeinventorytabs-panel", survival);
        }

        [Fact]
        public void SearchFiltersRowsAndAClickSelectsTheTab()
        {
            using var s = OpenCreative(out var frame);
            // Matching ignores case: "tE" matches "Terrain" and "Textiles" through their "te",
            // while "Flora" has no "te" and is filtered out.
            var filtered = s.Run(GuiFrame.ClickOn(frame, "tabsearch"), "type tE", "frame");
            Assert.Contains("row 0 \"Terrain\"", filtered);
            Assert.Contains("row 2 \"Textiles\"", filtered);
            Assert.DoesNotContain("Flora", filtered);
            // The click is located in the filtered frame, because filtering moves the rows. The
            // row that is then selected gains the "> " marker.
            var clicked = s.Run(GuiFrame.ClickOn(filtered, "\"Textiles\""), "frame");
            Assert.Contains("[sound] menubutton_press", clicked);
            Assert.Contains("item grid of tab \"Textiles\"", clicked);
            Assert.Contains("row 2 \"> Textiles\"", clicked);
        }

        [Fact]
        public void TheToggleKeyIsKeptWhileTheSearchHasFocus()
        {
            using var s = OpenCreative(out var frame);
            var typing = s.Run(GuiFrame.ClickOn(frame, "tabsearch"), "type e", "frame");
            Assert.Contains("text input \"e\"", typing);
            Assert.Contains("item grid", typing);
            // While the search has focus, the dialog captures all input, so typing "e" stays in
            // the text box and leaves the dialog open.
            Assert.True(s.Host.Client.GuiImpl.OpenedGuis.Single().CaptureAllInputs());
            // Clicking the item grid takes focus away from the search. The same keystroke then
            // closes the dialog, and the grid disappears from the frame.
            var unfocused = s.Run(GuiFrame.ClickOn(frame, "item grid"), "type e", "frame");
            Assert.DoesNotContain("item grid", unfocused);
        }

        [Fact]
        public void TheWheelOverThePanelScrollsTheList()
        {
            using var s = OpenCreative(out var frame);
            // The pointer at x=500 is outside the panel, so the wheel leaves the scrollbar at
            // 0/55. At x=850 the same wheel step moves it to 26/55, and the rows shift so that
            // "Terrain" is row 1 and the "> General" row is no longer drawn.
            var elsewhere = s.Run("mouse 500 300", "wheel -1", "frame");
            Assert.Contains("scrollbar 0/55", elsewhere);
            var scrolled = s.Run("mouse 850 300", "wheel -1", "frame");
            Assert.Contains("scrollbar 26/55", scrolled);
            Assert.Contains("row 1 \"Terrain\" at 822,129", scrolled);
            Assert.DoesNotContain("\"> General\"", scrolled);
        }
    }
}
