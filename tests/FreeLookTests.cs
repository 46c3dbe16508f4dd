/*
 * Checks the camera offset of 013_FreeLookMod: while the freeLook key is held, mouse movement
 * turns the camera offset instead of the player, and after release the offset decays back to zero.
 * The mod keeps its offsets in statics, so each test starts through Fresh, which lets any offset
 * left by an earlier test relax first. Other tests check the clamp on the offset, the head and
 * neck pose that follows it, and the hold or toggle mode read from FreeLookConfig.json.
 */
using Host;
using Xunit;

namespace Tests
{
    public class FreeLookTests
    {
        const string Mod = "013_FreeLookMod";

        /// <summary>The mod keeps its offsets in statics: a new session first lets any earlier offset relax.</summary>
        static HostSession Fresh()
        {
            var s = new HostSession(Mod);
            // A zero mouse move is followed by 70 frames, which is enough for even the clamped
            // maximum offset to reach zero, as OffsetRelaxesAfterReleaseAndIsClamped shows.
            s.Run("mouse 0 0");
            for (int i = 0; i < 70; i++) s.Run("frame");
            return s;
        }

        static float OffsetYaw(HostSession s) => s.Host.Camera.CameraOffset.Rotation.Y;

        [Fact]
        public void HeldKeyTurnsTheCameraNotThePlayer()
        {
            using var s = Fresh();
            float yaw = s.Host.Client.Player.Entity.Pos.Yaw;
            s.Run("key freeLook down", "mouse 100 0", "mouse 100 0", "frame");
            Assert.Equal(yaw, s.Host.Client.Player.Entity.Pos.Yaw);
            // With default mouse smoothing, two moves of 100 end at 0.125 rad, and the camera yaw
            // is the player yaw plus this offset.
            Assert.Equal(0.125f, OffsetYaw(s), 4);
            Assert.Equal(yaw + 0.125, s.Host.Camera.Yaw, 4);
            s.Run("key freeLook up", "mouse 100 0");
            // Once the key is up, mouse movement turns the player again.
            Assert.True(s.Host.Client.Player.Entity.Pos.Yaw > yaw);
        }

        [Fact]
        public void WithoutMouseSmoothingTheCameraFollowsTheMouseAtOnce()
        {
            using var s = Fresh();
            s.Host.Client.SettingsImpl.Int.Set("mouseSmoothing", 0, false);
            s.Run("key freeLook down", "mouse 100 0", "frame");
            // With smoothing turned off, a single move of 100 gives 0.1 rad after one frame.
            Assert.Equal(0.1f, OffsetYaw(s), 4);
        }

        [Fact]
        public void OffsetRelaxesAfterReleaseAndIsClamped()
        {
            using var s = Fresh();
            s.Run("key freeLook down", "mouse 5000 0", "frame");
            // A move of 5000 is clamped to pi/2.
            Assert.Equal((float)(Math.PI / 2), OffsetYaw(s), 4);
            s.Run("key freeLook up", "frame");
            // One frame after release, the offset is multiplied by 0.85.
            Assert.Equal((float)(Math.PI / 2 * 0.85), OffsetYaw(s), 4);
            for (int i = 0; i < 70; i++) s.Run("frame");
            Assert.Equal(0f, OffsetYaw(s));
        }

        [Fact]
        public void HeadAndNeckFollowTheOffset()
        {
            using var s = Fresh();
            var output = s.Run("key freeLook down", "mouse 100 0", "mouse 100 0", "frame");
            float deg = -0.125f * 180 / (float)Math.PI;
            // The pose line is in degrees with the sign flipped, and the head gets 0.45 and the
            // neck 0.35 of the offset; here -0.125 rad is about -7.16 degrees before each factor
            // is applied.
            Assert.Contains($"[client] Player pose: head 0, {deg * 0.45f:0.##}, 0, neck 0, {deg * 0.35f:0.##}, 0", output);
            s.Run("key freeLook up");
            for (int i = 0; i < 70; i++) s.Run("frame");
            s.Host.HeadController.YawOffset = 0.5f;
            // After the camera offset has relaxed, a YawOffset set on the head controller shows up
            // in the head yaw only, and the neck stays at 0.
            Assert.Contains($"head 0, {-0.5f * 180 / Math.PI:0.##}, 0, neck 0, 0, 0", s.Run("frame"));
        }

        [Fact]
        public void ToggleModeFromTheConfigFile()
        {
            var data = Path.Combine(Path.GetTempPath(), "freelook-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
            File.WriteAllText(Path.Combine(data, "ModConfig", "FreeLookConfig.json"), "{ \"ToggleMode\": true }");
            var host = new GameHost(new StringWriter(), data).Start(new[] { Mod });
            float yaw = host.Client.Player.Entity.Pos.Yaw;
            // In toggle mode the first press turns free look on, so the mouse move leaves the
            // player's yaw unchanged; the second press turns it off, and the player turns again.
            foreach (var line in new[] { "key freeLook", "mouse 100 0" }) host.Execute(line);
            Assert.Equal(yaw, host.Client.Player.Entity.Pos.Yaw);
            foreach (var line in new[] { "key freeLook", "mouse 100 0" }) host.Execute(line);
            Assert.True(host.Client.Player.Entity.Pos.Yaw > yaw);
            host.Stop();
        }

        [Fact]
        public void DefaultConfigIsHoldMode()
        {
            using var s = new HostSession(Mod);
            Assert.Contains("\"ToggleMode\": false", File.ReadAllText(Path.Combine(s.Host.DataPath, "ModConfig", "FreeLookConfig.json")));
            // In hold mode the freeLook hotkey is expected to have no handler.
            Assert.Null(s.Host.Client.InputImpl.HotKeys["freeLook"].Handler);
        }
    }
}
