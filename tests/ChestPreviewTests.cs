/*
 * Runs the chest preview mod with configlib in a scripted host session and checks the text each
 * frame prints. The checks cover a card of a chest's stacks drawn under the cursor while the
 * preview key is held, and billboards over chests in reach while the nearby toggle is on. They
 * also cover which containers the config lists admit, and how the config and toggle-state files in
 * ModConfig are read, corrected, left alone when broken and changed live. Each test builds a
 * session, runs console lines and matches "[render]" lines in the returned text.
 */
using Xunit;

namespace Tests
{
    public class ChestPreviewTests
    {
        /// <summary>
        /// Both mods are loaded in every session; configlib backs the settings page used in the
        /// last test.
        /// </summary>
        static readonly string[] Mods = { "007_ChestPreview", "configlib" };
        /// <summary>
        /// Code of the hotkey that shows the preview while held; the nearby toggle's code is this
        /// plus "-nearby-toggle".
        /// </summary>
        const string Hold = "chestpreview-preview-containers";

        /// <summary>
        /// A new temporary data folder holding an empty ModConfig folder; with null no
        /// chestpreview.json is written, so the mod starts from its defaults.
        /// </summary>
        static DirectoryInfo DataWith(string configJson)
        {
            var data = Directory.CreateTempSubdirectory("vshost-");
            Directory.CreateDirectory(Path.Combine(data.FullName, "ModConfig"));
            if (configJson != null) File.WriteAllText(Path.Combine(data.FullName, "ModConfig", "chestpreview.json"), configJson);
            return data;
        }

        static HostSession WithChest(HostSession s, int x, int z)
        {
            // Places an east-facing chest at height 1 and fills it by using it with each stack in
            // hand: 5 oak planks, 3 sticks, then 2 more planks, so its card shows two stacks, 5 +
            // 2 = 7 planks and 3 sticks.
            s.Run($"place game:chest-east {x} 1 {z}", "give game:planks-oak 5", $"use {x} 1 {z}", "give game:stick 3", $"use {x} 1 {z}", "give game:planks-oak 2", $"use {x} 1 {z}");
            return s;
        }

        [Fact]
        public void HoldingThePreviewKeyShowsTheLookedAtChestUnderTheCursor()
        {
            using var s = WithChest(new HostSession(Mods), 2, 2);
            // Looking and moving the mouse alone draws nothing; the card appears only while the
            // key is down and is gone again after release.
            Assert.DoesNotContain("[render]", s.Run("look 2 1 2", "mouse 400 300", "frame"));
            var card = s.Run($"key {Hold} down", "frame");
            Assert.Contains("[render] texture #", card);
            // With the mouse at 400,300 the 170-pixel-wide card starts at x 315, which equals 400
            // minus 170 / 2.
            Assert.Contains("170x106 at 315,324: icon Oak planks at 14,11; icon Stick at 92,11; text \"7\"", card);
            Assert.Contains("text \"3\"", card);
            Assert.DoesNotContain("[render]", s.Run($"key {Hold} up", "frame"));
        }

        [Fact]
        public void ACardTallerThanTheWindowIsDrawnAtItsTop()
        {
            using var s = WithChest(new HostSession(Mods), 2, 2);
            // A frame 100 pixels high is shorter than the 106-pixel card, so the card's top is
            // expected at y 0.
            s.Host.Client.RenderImpl.FrameHeight = 100;
            Assert.Contains("170x106 at 315,0", s.Run("look 2 1 2", "mouse 400 300", $"key {Hold} down", "frame"));
        }

        [Fact]
        public void TheNearbyToggleShowsBillboardsOverChestsInReach()
        {
            // Chests at 2,2 and 5,1 are in reach and the one at 20,20 is not; each billboard sits
            // one block over in x and half a block in z from its chest, so none may start at x 21.
            using var s = WithChest(WithChest(WithChest(new HostSession(Mods), 2, 2), 5, 1), 20, 20);
            var frame = s.Run("key chestpreview-preview-containers-nearby-toggle", "frame");
            Assert.Contains("[render] quad with texture", frame);
            Assert.Contains("at world 3,2.49,2.5", frame);
            Assert.Contains("at world 6,2.49,1.5", frame);
            Assert.DoesNotContain("at world 21", frame);
        }

        [Fact]
        public void GroundStorageShowsABagsContentsAndIsOtherwiseHidden()
        {
            using var s = new HostSession(Mods);
            s.Run("place game:groundstorage 3 1 3", "give game:stick", "use 3 1 3", "look 3 1 3", $"key {Hold} down");
            Assert.DoesNotContain("[render]", s.Run("frame"));
            // The backpack goes into bag slot 0 and the 12 arrows into backpack slot 4; the filled
            // backpack is then picked back up into hotbar slot 0, so the next use puts it on the
            // second ground storage.
            s.Run("place game:groundstorage 4 1 4", "give game:backpack", "click hotbar 0", "click backpack 0", "give game:arrow-flint 12", "click hotbar 0",
                "click backpack 4", "click backpack 0", "click hotbar 0");
            var frame = s.Run("use 4 1 4", "look 4 1 4", "frame");
            Assert.Contains("icon Flint arrow", frame);
            Assert.Contains("text \"12\"", frame);
        }

        [Fact]
        public void ForgeAndBloomeryAreReadFromTheirSavedTree()
        {
            // WhitelistedContainersOnly set to false lets the forge and bloomery show; the next
            // test's forge stays hidden under the default.
            using var s = new HostSession(DataWith("{ \"WhitelistedContainersOnly\": false }"), Mods);
            s.Run("place game:forge 2 1 2", "give game:stick", "use 2 1 2", "place game:bloomery 4 1 4", "give game:planks-oak 4", "use 4 1 4", $"key {Hold} down");
            Assert.Contains("icon Stick", s.Run("look 2 1 2", "frame"));
            var bloomery = s.Run("look 4 1 4", "frame");
            Assert.Contains("icon Oak planks", bloomery);
            Assert.Contains("text \"4\"", bloomery);
        }

        [Fact]
        public void ListsFilterTheContainers()
        {
            // The pattern "chest-*" is expected to cover game:chest-east, and the forge stays
            // hidden under the default lists, so neither look draws a card.
            using var s = WithChest(new HostSession(DataWith("{ \"BlacklistedContainers\": \"chest-*\" }"), Mods), 2, 2);
            s.Run("place game:forge 4 1 4", "give game:stick", "use 4 1 4");
            Assert.DoesNotContain("[render]", s.Run("look 2 1 2", $"key {Hold} down", "frame", "look 4 1 4", "frame"));
        }

        [Fact]
        public void ToggleStateIsSavedAndKept()
        {
            var data = DataWith(null);
            using (var s = WithChest(new HostSession(data, Mods), 2, 2))
                s.Run("key chestpreview-preview-containers-nearby-toggle");
            Assert.Contains("\"PreviewNearbyToggleActive\": true", File.ReadAllText(Path.Combine(data.FullName, "ModConfig", "chestpreview-state.json")));
            using var again = WithChest(new HostSession(data, Mods), 2, 2);
            Assert.Contains("[render] quad with texture", again.Run("frame"));
        }

        [Fact]
        public void TheConfigFileIsCorrectedAndHoveredModeDrawsOverTheChest()
        {
            // Both values are out of range: the unknown mode becomes OnHoveredContainer, a column
            // count of 0 becomes 10, and the file is rewritten with them.
            var data = DataWith("{ \"Mode\": \"Sideways\", \"ColumnsUnderCursor\": 0 }");
            using var s = WithChest(new HostSession(data, Mods), 2, 2);
            var file = File.ReadAllText(Path.Combine(data.FullName, "ModConfig", "chestpreview.json"));
            Assert.Contains("\"Mode\": \"OnHoveredContainer\"", file);
            Assert.Contains("\"ColumnsUnderCursor\": 10", file);
            var frame = s.Run("look 2 1 2", $"key {Hold} down", "frame");
            Assert.Contains("[render] quad with texture", frame);
            Assert.DoesNotContain("[render] texture", frame);
        }

        [Fact]
        public void ABrokenConfigFileIsLeftAsItIsAndABrokenStateFileKeepsTheConfig()
        {
            // Truncated JSON stays untouched; the check runs while the session is still open.
            var broken = DataWith("{ \"ColumnsUnderCursor\": 1, ");
            using (new HostSession(broken, Mods))
                Assert.Equal("{ \"ColumnsUnderCursor\": 1, ", File.ReadAllText(Path.Combine(broken.FullName, "ModConfig", "chestpreview.json")));
            var data = DataWith("{ \"ColumnsUnderCursor\": 1 }");
            File.WriteAllText(Path.Combine(data.FullName, "ModConfig", "chestpreview-state.json"), "{ \"PreviewToggleActive\": tru");
            using var s = WithChest(new HostSession(data, Mods), 2, 2);
            // The broken state file does not reset the config: with one column the card is 92x198,
            // narrower and taller than the 10-column 170x106.
            Assert.Contains("92x198", s.Run("look 2 1 2", "mouse 400 300", $"key {Hold} down", "frame"));
        }

        [Fact]
        public void TheConfigLibPageChangesSettingsLive()
        {
            using var s = WithChest(new HostSession(Mods), 2, 2);
            Assert.Contains("ColumnsUnderCursor: 10", s.Run(".configlib chestpreview"));
            // Setting the value through the page changes the next frame's card and writes the
            // value to chestpreview.json.
            s.Run(".configlib chestpreview ColumnsUnderCursor 1");
            var frame = s.Run("look 2 1 2", "mouse 400 300", $"key {Hold} down", "frame");
            Assert.Contains("92x198", frame);
            Assert.Contains("\"ColumnsUnderCursor\": 1", File.ReadAllText(Path.Combine(s.Host.DataPath, "ModConfig", "chestpreview.json")));
        }
    }
}
