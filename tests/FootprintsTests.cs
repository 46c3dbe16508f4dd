/*
 * Checks the footprints mod by counting footprint meshes that the renderer reports in frame
 * output. Prints appear for player steps, harder landings and moving animals, but only on surface
 * materials, and they expire when their block breaks or when time passes. Other tests cover config
 * migration, server-to-client config sync and its refusal, the privilege check on edited server
 * configs, debug logging, textures added when a cats mod is present, and ConfigLib pages.
 * DataSession lets a test write config files before the host starts. Ground lays a soil track, and
 * WaitFrame polls while prints are removed in the background.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Host;
using Xunit;

namespace Tests
{
    public class FootprintsTests
    {
        const string Mod = "010_Footprints";

        /// <summary>A host whose data folder (and so its config files) the test fills before the start.</summary>
        sealed class DataSession : IDisposable
        {
            readonly StringWriter output = new();
            public readonly GameHost Host;
            public readonly string Startup;

            public DataSession(Dictionary<string, string> configs, params string[] mods)
            {
                // A unique temp folder per session keeps config files apart between tests.
                var data = Path.Combine(Path.GetTempPath(), "vshost-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
                foreach (var (file, json) in configs) File.WriteAllText(Path.Combine(data, "ModConfig", file), json);
                Host = new GameHost(output, data).Start(mods);
                // Running no lines just collects and clears whatever was written while the host
                // started.
                Startup = Run();
            }

            public string Run(params string[] lines)
            {
                foreach (var line in lines) Host.Execute(line);
                var text = output.ToString();
                output.GetStringBuilder().Clear();
                return text;
            }

            public void Dispose() => Host.Stop();
        }

        /// <summary>
        /// Each drawn print yields one mesh line from the renderer's AfterOIT pass, so the match
        /// count is the number of prints.
        /// </summary>
        static int Prints(string frame) => Regex.Matches(frame, @"FootprintRenderer \(AfterOIT\): mesh").Count;

        /// <summary>Soil at y 0 along z from 1 to 5 at x, the 2 s until the tracker attaches, and the player walking (over air) to x, 1, 0.</summary>
        static string[] Ground(int x) => Enumerable.Range(1, 5).Select(z => $"place game:soil-medium-normal {x} 0 {z}").Concat(new[] { "tick 2.5", $"walk {x} 1 0" }).ToArray();

        /// <summary>
        /// Calls frame up to 51 times, 100 ms apart, which is about 5 seconds. It returns the last
        /// text even if the condition never held, so the caller's assertion then reports the real
        /// count.
        /// </summary>
        static string WaitFrame(Func<string> frame, Func<string, bool> until)
        {
            var text = frame();
            for (int i = 0; i < 50 && !until(text); i++) { Thread.Sleep(100); text = frame(); }
            return text;
        }

        [Fact]
        public void PlayerLeavesPrintsOnStepsAndLandings()
        {
            using var s = new HostSession(Mod);
            s.Run(Ground(0));
            // Five steps over five soil blocks give five prints. A landing of 0.2 adds one more,
            // while a landing of 0.05 adds none.
            Assert.Contains("Walked to 0, 1, 5, 5 steps", s.Run("walk 0 1 5"));
            var frame = s.Run("frame");
            Assert.Equal(5, Prints(frame));
            Assert.Contains("shader footprintshader {alphaMul=1,", frame);
            Assert.Contains("texture footprints:textures/decals/high.png", frame);
            s.Run("land 0.2");
            Assert.Equal(6, Prints(s.Run("frame")));
            s.Run("land 0.05");
            Assert.Equal(6, Prints(s.Run("frame")));
        }

        [Fact]
        public void ANewWorldTakesPrintsWhereTheLastOneHadThem()
        {
            // The second world, on the same ground, draws exactly five prints again, neither none
            // nor five extra from the closed first world.
            using (var first = new HostSession(Mod))
            {
                first.Run(Ground(140));
                first.Run("walk 140 1 5");
                Assert.Equal(5, Prints(first.Run("frame")));
            }
            using var s = new HostSession(Mod);
            s.Run(Ground(140));
            s.Run("walk 140 1 5");
            Assert.Equal(5, Prints(s.Run("frame")));
        }

        [Fact]
        public void CustomPrintsAreDrawnAtLowResolution()
        {
            // The client config turns on custom player prints at low resolution, and the frame
            // then uses the custom decal texture.
            using var s = new DataSession(new() { ["Footprints-Client.json"] = "{ \"ConfigVersion\": 2, \"CustomPlayerPrints\": true, \"LowResolution\": true }" }, Mod);
            s.Run(Ground(160));
            s.Run("walk 160 1 5");
            var frame = s.Run("frame");
            Assert.Equal(5, Prints(frame));
            Assert.Contains("texture footprints:textures/decals/custom.png", frame);
        }

        [Fact]
        public void PrintsNeedASurfaceMaterialUnderfoot()
        {
            using var s = new HostSession(Mod);
            // Granite is not a surface material, so neither walking nor landing on it leaves a
            // print.
            s.Run(Enumerable.Range(1, 5).Select(z => $"place game:stone-granite 20 0 {z}").ToArray());
            s.Run("tick 2.5", "walk 20 1 0", "walk 20 1 5", "land 0.2");
            Assert.Equal(0, Prints(s.Run("frame")));
        }

        [Fact]
        public void MovingAnimalsLeavePrintsOnTheClient()
        {
            using var s = new HostSession(Mod);
            s.Run(Ground(40));
            s.Run("spawn game:wolf-male 40 1 0");
            // The wolf is the only client entity. Its watched footprintsIsMoving flag is true
            // while it walks and false again after eight more ticks.
            var wolf = s.Host.Client.WorldImpl.Entities.Single();
            Assert.False(wolf.WatchedAttributes.GetBool("footprintsIsMoving"));
            s.Run("walk 40 1 5 " + wolf.EntityId, "tick 2");
            Assert.True(wolf.WatchedAttributes.GetBool("footprintsIsMoving"));
            s.Run("tick 8");
            Assert.False(wolf.WatchedAttributes.GetBool("footprintsIsMoving"));
            var frame = s.Run("frame");
            // Animal prints vary in count, so only a range is asserted. Their texture region
            // starts at a different uvMin from the player's prints.
            Assert.InRange(Prints(frame), 2, 6);
            Assert.Contains("uvMin=(0, 0.278)", frame);
        }

        [Fact]
        public void PrintOnABrokenBlockExpiresAndOldPrintsAreRemovedInTheBackground()
        {
            using var s = new HostSession(Mod);
            s.Run(Ground(60));
            s.Run("walk 60 1 5");
            Assert.Equal(5, Prints(s.Run("frame")));
            // The print on the broken block is first drawn with alphaMul 0, then removed in the
            // background, leaving four. After seven hours every print is gone.
            s.Run("break 60 0 3");
            Assert.Equal(1, Regex.Matches(s.Run("frame"), "alphaMul=0,").Count);
            Assert.Equal(4, Prints(WaitFrame(() => s.Run("frame"), f => Prints(f) < 5)));
            s.Run("hours 7");
            Assert.Equal(0, Prints(WaitFrame(() => s.Run("frame"), f => Prints(f) == 0)));
        }

        [Fact]
        public void ConfigFilesAreMigratedAndTheServerConfigReachesTheClient()
        {
            // A version 1 server config is rewritten as version 2 with more surface materials, and
            // a version 2 client config is created. The client accepts the server settings, and
            // because AffectPlayer is false the player leaves no prints.
            var server = "{ \"ConfigVersion\": 1, \"BroadcastServerConfigs\": true, \"AffectPlayer\": false, \"PlayerFootprintLifespan\": 2, \"SurfaceMaterials\": [\"game:soil\"] }";
            using var s = new DataSession(new() { ["Footprints-Server.json"] = server }, Mod);
            var stored = File.ReadAllText(Path.Combine(s.Host.DataPath, "ModConfig", "Footprints-Server.json"));
            Assert.Contains("\"ConfigVersion\": 2", stored);
            Assert.Contains("\"game:flower\"", stored);
            Assert.Contains("\"game:tallgrass-\"", stored);
            Assert.Contains("\"ConfigVersion\": 2", File.ReadAllText(Path.Combine(s.Host.DataPath, "ModConfig", "Footprints-Client.json")));
            Assert.Contains("[Footprints->ServerConfigsSync] Configs synchronization status: accepted.", s.Startup);
            s.Run(Ground(80));
            s.Run("walk 80 1 5");
            Assert.Equal(0, Prints(s.Run("frame")));
        }

        [Fact]
        public void ClientRefusingServerConfigKeepsItsOwnSettings()
        {
            // The client refuses the server's config, so the server's sand-only materials and
            // lifespan of 1 do not apply. Five prints remain after two hours and a 1.5 second
            // wait.
            var server = "{ \"ConfigVersion\": 2, \"BroadcastServerConfigs\": true, \"PlayerFootprintLifespan\": 1, \"SurfaceMaterials\": [\"game:sand\"] }";
            var client = "{ \"ConfigVersion\": 2, \"AcceptServerConfig\": false }";
            using var s = new DataSession(new() { ["Footprints-Server.json"] = server, ["Footprints-Client.json"] = client }, Mod);
            Assert.Contains("Configs synchronization status: refused.", s.Startup);
            s.Run(Ground(100));
            s.Run("walk 100 1 5", "hours 2");
            Thread.Sleep(1500);
            Assert.Equal(5, Prints(s.Run("frame")));
        }

        [Fact]
        public void EditedServerConfigIsTakenOnlyFromAnOperator()
        {
            using var s = new HostSession(Mod);
            // Sends a config packet from the client, setting ConfigData on the message type named
            // by its full name.
            void Send() => Packets.SendFromClient(s.Host, "footprints_config", Mod, "Footprints.src.configs.ClientServerConfigSync+NetworkApiConfigClientServerSync",
                p => Packets.Set(p, "ConfigData", "{ \"ConfigVersion\": 2, \"AffectPlayer\": false, \"PlayerFootprintLifespan\": 3 }"));
            // Without controlserver the edit is refused with a chat message. With it the server
            // file is rewritten, and the new AffectPlayer false stops the player's prints.
            s.Host.Server.Player.PrivilegeSet.Remove("controlserver");
            Send();
            Assert.Contains("[chat] You need the controlserver privilege to change the footprints server settings.", s.Run());
            s.Host.Server.Player.PrivilegeSet.Add("controlserver");
            Send();
            Assert.Contains("\"PlayerFootprintLifespan\": 3", File.ReadAllText(Path.Combine(s.Host.DataPath, "ModConfig", "Footprints-Server.json")));
            s.Run(Ground(120));
            s.Run("walk 120 1 5");
            Assert.Equal(0, Prints(s.Run("frame")));
        }

        [Fact]
        public void DebugLoggingLaysTheGridAndLogsStats()
        {
            using var s = new DataSession(new() { ["Footprints-Client.json"] = "{ \"ConfigVersion\": 2, \"DebugLogging\": true }" }, Mod);
            // With debug logging on, 3.5 ticks are enough for the debug grid and its spawned
            // prints. Without the cats mod the cat texture atlas is reported missing. After a 5.2
            // second wait, the next tick logs level-of-detail totals against a maximum of 30000.
            var grid = s.Run("tick 3.5");
            Assert.Contains("[Footprints Debug] ===== GRID LEGEND =====", grid);
            Assert.Contains("[Footprints Debug] Missing texture atlas for [cat]", grid);
            Assert.Matches(@"\[Footprints Debug\] Spawned \d+ debug footprints\.", grid);
            Thread.Sleep(5200);
            Assert.Matches(@"\[FootprintsLOD\] total=\d+\(Max:30000\)", s.Run("tick 1.1"));
        }

        [Fact]
        public void AnotherModsPrintTexturesAreAddedWhenThatModIsThere()
        {
            // Builds a mods folder that adds a cats mod at 1.0.0. The host is started with that
            // folder instead of a mod list, and is stopped in finally because no session owns it.
            var mods = ModsFolder.With(new[] { Mod }, ("cats", "1.0.0"));
            var data = Path.Combine(Path.GetTempPath(), "vshost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
            File.WriteAllText(Path.Combine(data, "ModConfig", "Footprints-Client.json"), "{ \"ConfigVersion\": 2, \"DebugLogging\": true }");
            var output = new StringWriter();
            var host = new GameHost(output, data).Start(null, mods);
            try
            {
                host.Execute("place game:soil-medium-normal 200 0 0");
                host.Execute("tp 200.5 1 0.5");
                host.Execute("tick 3.5");
                var grid = output.ToString();
                Assert.Contains("[Footprints Debug] ===== GRID LEGEND =====", grid);
                // With cats present, no atlas is reported missing and prints use the cats decal
                // texture.
                Assert.DoesNotContain("Missing texture atlas for [cat]", grid);
                output.GetStringBuilder().Clear();
                host.Execute("frame");
                Assert.Contains("texture footprints:textures/decals/cats/high.png", output.ToString());
            }
            finally { host.Stop(); }
        }

        [Fact]
        public void ConfigLibPagesAreRegistered()
        {
            using var s = new HostSession(Mod, "ConfigLib");
            Assert.Contains("Pages: Footprints (server), Footprints (client)", s.Run(".configlib"));
            var drawn = s.Run(".configlib Footprints (client)");
            // On x64 the client page is drawn; on any other architecture the expected output is
            // the message that cimgui is not available.
            Assert.Contains(RuntimeInformation.ProcessArchitecture == Architecture.X64 ? "Drew page Footprints (client)" : "ImGui's native library (cimgui) is not available", drawn);
        }
    }
}
