/*
 * Checks a compass strip HUD: each test starts a session with the mod, scripts waypoints, keys and
 * commands, then reads the "[frame]" render log for the text, textures and rectangles drawn.
 * WriteConfig puts JSON into the session's ModConfig folder, and a following reload command picks
 * it up. Client settings in minimalcompass-client.json shape the drawing. Server settings in
 * minimalcompass-server.json can require an item for the compass, and they take effect only for an
 * operator's update and a matching mod version. In Vintage Story, commands starting with "." run
 * on the client and those with "/" run on the server.
 */
using System.Runtime.InteropServices;
using Xunit;

namespace Tests
{
    public class MinimalCompassTests
    {
        const string Mod = "001_MinimalCompass";

        /// <summary>
        /// Creates ModConfig under the session's data path before writing. The mod only sees the
        /// file after a reload, such as the mmcreloadconfig key or /mmc load.
        /// </summary>
        static void WriteConfig(HostSession s, string file, string json)
        {
            Directory.CreateDirectory(Path.Combine(s.Host.DataPath, "ModConfig"));
            File.WriteAllText(Path.Combine(s.Host.DataPath, "ModConfig", file), json);
        }

        [Fact]
        public void HudShowsDirectionsAndWaypointsOnceTheMapWarmedUp()
        {
            using var s = new HostSession(Mod);
            // Home lies 50 blocks north (negative z), Mine 60 east and Behind 30 south. Behind is
            // unpinned yet counted among the three waypoints once the tick has run.
            var before = s.Run("waypoint 0 1 -50 pinned Home", "waypoint 60 1 0 pinned Mine", "waypoint 0 1 30 unpinned Behind", "frame");
            // N and E sit 320 px apart, so a quarter turn spans 320 px of the strip.
            Assert.Contains("[frame] HudRenderer (Ortho): text 'N' at 635.5, 0", before);
            Assert.Contains("text 'E' at 955.5, 0", before);
            Assert.DoesNotContain("worldmap/circle.png", before);
            // Direction letters are drawn before any tick, but waypoint icons appear only after
            // "tick 1" reports the waypoints taken in.
            Assert.Contains("[minimalcompass] 3 waypoints on the compass", s.Run("tick 1"));
            var after = s.Run("frame");
            // Home's red circle lands near N and Mine's near E. The 2-pixel rectangle at x 639
            // marks the centre of the strip, and the text line at y 24 names Home with its
            // distance.
            Assert.Contains("texture game:textures/icons/worldmap/circle.png at 628.98, 0 (18x18) color 1, 0, 0, 1", after);
            Assert.Contains("texture game:textures/icons/worldmap/circle.png at 949.29, 0", after);
            Assert.Contains("[frame] CompassText: text 'Home 51m' at 0, 24", after);
            Assert.Contains("rectangle at 639, 0 (2x24)", after);
        }

        [Fact]
        public void BlockInfoHudMovesBelowTheCompassAndFollowsTheSettings()
        {
            using var s = new HostSession(Mod);
            var shown = s.Run("place game:stone-granite 3 1 3", "look 3 1 3", "frame");
            // Granite text at y 53.25 shows the block info HUD shifted down from the top to clear
            // the compass.
            Assert.Contains("[frame] HudElementBlockAndEntityInfo: text 'Granite' at 0, 53.25 (500x24, CenterTop)", shown);
            WriteConfig(s, "minimalcompass-client.json", "{ \"verticalOffset\": 100, \"iconScale\": 2.0 }");
            // After the reload, CompassText moves from y 24 to 148, which is the 100 offset plus
            // 24 doubled by iconScale 2.0, and the block info follows to 206.5. A second granite
            // block is looked at after the reload, so the info HUD is shown for a new target.
            var moved = s.Run("key mmcreloadconfig", "place game:stone-granite 4 1 3", "look 4 1 3", "frame");
            Assert.Contains("HudElementBlockAndEntityInfo: text 'Granite' at 0, 206.5", moved);
            Assert.Contains("CompassText: text '' at 0, 148", moved);
        }

        [Fact]
        public void HotkeysAndCommandsToggleTheCompassAndWaypoints()
        {
            using var s = new HostSession(Mod);
            s.Run("waypoint 0 1 -50 pinned Home", "tick 1");
            // The key hides the whole HUD renderer, and the client command flips it back.
            Assert.DoesNotContain("HudRenderer", s.Run("key togglecompass", "frame"));
            Assert.Contains("[minimal compass] compass shown", s.Run(".mmc togglecompass"));
            // Hiding waypoints keeps the direction letters but drops the circle icons until the
            // second toggle.
            var noWaypoints = s.Run("key togglewaypoints", "frame");
            Assert.Contains("text 'N'", noWaypoints);
            Assert.DoesNotContain("circle.png", noWaypoints);
            Assert.Contains("[minimal compass] waypoints shown", s.Run(".mmc togglewaypoints"));
            Assert.Contains("circle.png", s.Run("frame"));
        }

        [Fact]
        public void CompassNeedsAListedItemInTheHotbarWhenTheServerSaysSo()
        {
            using var s = new HostSession(Mod);
            // The server settings require a game:stick. Until one is given, the HUD is not drawn
            // at all.
            WriteConfig(s, "minimalcompass-server.json", "{ \"requiresItem\": true, \"requiredItems\": [\"game:stick\"] }");
            Assert.Contains("[minimal compass] server settings loaded", s.Run("/mmc load"));
            Assert.DoesNotContain("HudRenderer", s.Run("tick 1", "frame"));
            Assert.Contains("text 'N'", s.Run("give game:stick", "tick 1", "frame"));
        }

        [Fact]
        public void OperatorsSettingsUpdateIsBroadcastOthersAreRefused()
        {
            using var s = new HostSession(Mod);
            // Fills the UpdateServerConfig packet by reflection. It creates an instance of its
            // settings field's type, sets requiresItem, adds game:stick to that instance's
            // requiredItems set, and stores the settings back in the packet.
            void Send() => Packets.SendFromClient(s.Host, "minimalcompass", Mod, "MinimalCompass.UpdateServerConfig", p =>
            {
                var settings = Activator.CreateInstance(p.GetType().GetField("settings").FieldType);
                Packets.Set(settings, "requiresItem", true);
                ((HashSet<string>)settings.GetType().GetField("requiredItems").GetValue(settings)).Add("game:stick");
                Packets.Set(p, "settings", settings);
            });
            // Without controlserver, the sent settings change nothing and the compass stays. With
            // it, the same packet hides the compass until a stick is given.
            s.Host.Server.Player.PrivilegeSet.Remove("controlserver");
            Send();
            Assert.Contains("text 'N'", s.Run("tick 1", "frame"));
            s.Host.Server.Player.PrivilegeSet.Add("controlserver");
            Send();
            Assert.DoesNotContain("HudRenderer", s.Run("tick 1", "frame"));
            Assert.Contains("text 'N'", s.Run("give game:stick", "tick 1", "frame"));
        }

        [Fact]
        public void ServerSettingsOfAnotherModVersionAreNotAdopted()
        {
            using var s = new HostSession(Mod);
            // Only the client's copy of the mod info is changed, so the versions differ and the
            // server settings are refused. The compass still draws with no stick in the hotbar.
            s.Host.Client.ModLoaderImpl.GetMod("minimalcompass").Info.Version = "0.9.0";
            WriteConfig(s, "minimalcompass-server.json", "{ \"requiresItem\": true, \"requiredItems\": [\"game:stick\"] }");
            Assert.Contains("[notification] server has mod, but on different version, client: 0.9.0, server: 1.0.0", s.Run("/mmc load"));
            Assert.Contains("text 'N'", s.Run("tick 1", "frame"));
        }

        [Fact]
        public void SettingsFilesAreWrittenAndServerSaveNeedsAnOperator()
        {
            using var s = new HostSession(Mod);
            var config = Path.Combine(s.Host.DataPath, "ModConfig");
            // Client settings are written at startup. After the server file is deleted, ".mmc
            // server save" recreates it with requiresItem false. Once controlserver is removed,
            // the client command answers with a chat refusal and the server command fails its
            // privilege check.
            Assert.Contains("\"showDirections\": true", File.ReadAllText(Path.Combine(config, "minimalcompass-client.json")));
            File.Delete(Path.Combine(config, "minimalcompass-server.json"));
            s.Run(".mmc server save");
            Assert.Contains("\"requiresItem\": false", File.ReadAllText(Path.Combine(config, "minimalcompass-server.json")));
            s.Host.Server.Player.PrivilegeSet.Remove("controlserver");
            Assert.Contains("you're not a server operator, you can't do that!", s.Run(".mmc server load"));
            Assert.Contains("[error] You don't have the privilege", s.Run("/mmc save"));
        }

        [Fact]
        public void CartographerIsUsedFromItsMinimumVersion()
        {
            // Each case starts and stops its own GameHost, with a content-only nbcartographer
            // beside the mod. Version 2.0.3 is below the required 2.0.11 and draws a warning,
            // while 2.1.0 is found. Output goes to a StringWriter that is read after Stop.
            foreach (var (version, expected) in new[] { ("2.0.3", "[chat] Player: [minimalcompass] Cartographer mod has to be at least v2.0.11 to be compatible"), ("2.1.0", "[minimalcompass] Cartographer found") })
            {
                var output = new StringWriter();
                var host = new Host.GameHost(output).Start(null, ModsFolder.With(new[] { Mod }, ("nbcartographer", version)));
                host.Stop();
                Assert.Contains(expected, output.ToString());
            }
        }

        [Fact]
        public void ConfigLibPageIsRegistered()
        {
            using var s = new HostSession(Mod, "ConfigLib");
            Assert.Contains("Pages: minimalcompass", s.Run(".configlib"));
            var drawn = s.Run(".configlib minimalcompass save");
            // Drawing the page needs ImGui's native library. The test expects a drawn page only in
            // x64 processes and otherwise the message that cimgui is unavailable.
            if (RuntimeInformation.ProcessArchitecture == Architecture.X64) Assert.Contains("Drew page minimalcompass", drawn);
            else Assert.Contains("ImGui's native library (cimgui) is not available", drawn);
        }

        [Fact]
        public void AJoinedPlayerIsRefusedTheServerSettings()
        {
            using var s = new HostSession(Mod);
            // Bob joins without the controlserver privilege the host player holds. Both the client
            // and the server forms of the server-settings commands refuse him.
            s.Run("join Bob");
            Assert.Contains("[chat] you're not a server operator, you can't do that!", s.Run("as Bob .mmc server load"));
            Assert.Contains("[error] You don't have the privilege", s.Run("as Bob /mmc save"));
        }
    }
}
