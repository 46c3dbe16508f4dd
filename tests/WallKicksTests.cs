/*
 * Drives the wall-kick mod through scripted host commands: each test builds a granite wall, places
 * and launches the player beside it, presses jump, then checks the player's motion or the logged
 * output. KickAt supplies the shared script and Motion reads the client player's motion afterward.
 * Later Run calls on one session continue from the state the earlier ones left. The config test
 * starts a GameHost on its own temp data folder instead of a HostSession.
 */
using Host;
using Xunit;

namespace Tests
{
    public class WallKicksTests
    {
        /// <summary>
        /// Mod id that every host in these tests loads.
        /// </summary>
        const string Mod = "016_WallKicksWillWork";

        /// <summary>A wall at x = 3; the player lands once (kicks refill), then flies at it and presses jump beside it.</summary>
        static string[] KickAt(double yawDeg, double motionX = 0.1, double fromX = 2.2) => new[]
        {
            "place game:rock-granite 3 1 0", "place game:rock-granite 3 2 0", "place game:rock-granite 3 3 0",
            "tick 0.1", $"pos {fromX} 2 0.5 {yawDeg} 180", $"motion {motionX} 0.03 0", "tick 0.1", "key jump down", "tick 0.05"
        };

        /// <summary>
        /// Read after Run returns, so it reflects motion at the end of the script's last tick.
        /// </summary>
        static Vintagestory.API.MathTools.Vec3d Motion(HostSession s) => s.Host.Client.Player.Entity.Pos.Motion;

        [Fact]
        public void FacingTheWallKicksStraightUp()
        {
            using var s = new HostSession(Mod);
            var output = s.Run(KickAt(90));
            Assert.Contains("[client] Sound game:sounds/walk/stone", output);
            // Facing the wall (yaw 90) must cancel all horizontal motion.
            Assert.Equal(0, Motion(s).X);
            Assert.InRange(Motion(s).Y, 0.14, 0.15);
        }

        [Fact]
        public void LookingAwayReflectsOffTheWallTowardTheLook()
        {
            using var s = new HostSession(Mod);
            s.Run(KickAt(0));
            Assert.True(Motion(s).X < -0.05);
            Assert.True(Motion(s).Z > 0.05);
        }

        [Fact]
        public void OneKickPerJumpUntilLanding()
        {
            using var s = new HostSession(Mod);
            s.Run(KickAt(90));
            // Jump is released first so the next press counts as new; there is no landing in
            // between, so no kick should fire.
            s.Run("key jump up", "pos 2.6 3 0.5 90 180", "motion 0.1 0.03 0", "tick 0.1", "key jump down", "tick 0.05");
            Assert.True(Motion(s).Y < 0.05);
            // Touching down at 1 1 0.5 before the second approach is what allows a kick again.
            s.Run("key jump up", "pos 1 1 0.5", "motion 0 0 0", "tick 0.1", "pos 2.6 2 0.5 90 180", "motion 0.1 0.03 0", "tick 0.1", "key jump down", "tick 0.05");
            Assert.InRange(Motion(s).Y, 0.14, 0.15);
        }

        [Fact]
        public void TooSlowOrFallingTooFastGivesNoKick()
        {
            using var s = new HostSession(Mod);
            // Starting at 2.69 with motion 0.01 keeps speed below the kick threshold.
            s.Run(KickAt(90, motionX: 0.01, fromX: 2.69));
            Assert.True(Motion(s).Y < 0.01);
            s.Run("key jump up", "pos 1 1 0.5", "tick 0.1", "pos 2.6 3 0.5 90 180", "motion 0.1 -0.2 0", "tick 0.05", "key jump down", "tick 0.05");
            Assert.True(Motion(s).Y < 0);
        }

        [Fact]
        public void ConfigFileIsReadAndTheServerSendsItToTheClient()
        {
            // A fresh folder per run keeps config files from leaking between runs.
            var data = Path.Combine(Path.GetTempPath(), "wallkick-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
            File.WriteAllText(Path.Combine(data, "ModConfig", "WallKickConfig.json"), "{ \"verticalMult\": 2.5 }");
            var output = new StringWriter();
            var host = new GameHost(output, data).Start(new[] { Mod });
            Assert.Contains("[client] Chat: Hello world", output.ToString());
            var sent = host.Hub.Delivered.Single(d => d.target == host.Client.NetworkImpl.GetChannel("wallkick_config")).packet;
            Assert.Equal(2.5, (double)sent.GetType().GetField("verticalMult").GetValue(sent));
            // The file is written back with keys it lacked, such as maxKicks.
            Assert.Contains("\"maxKicks\": 1", File.ReadAllText(Path.Combine(data, "ModConfig", "WallKickConfig.json")));
            foreach (var line in KickAt(90)) host.Execute(line);
            // With verticalMult 2.5 the upward kick lands higher than the 0.14 to 0.15 range in
            // the default tests.
            Assert.InRange(host.Client.Player.Entity.Pos.Motion.Y, 0.24, 0.25);
            host.Stop();
        }
    }
}
