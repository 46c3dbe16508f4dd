/*
 * Tests exercise the VaultAndRoll mod's vault hotkey and landing roll. They check client sounds
 * and notifications, the collision box, watched attributes, server animations, fall damage and the
 * syncing of the config. Most tests use a HostSession. The config test builds its own GameHost on
 * a new temporary data folder so that a prepared config file is read at startup, and it stops that
 * host itself. Health is read from the server player's watched "health" tree.
 */
using Host;
using Vintagestory.API.Common;
using Xunit;

namespace Tests
{
    public class VaultAndRollTests
    {
        const string Mod = "025_VaultAndRoll";

        /// <summary>Drops the player 8 blocks and, unless told not to, fires the hotkey in the air shortly before landing.</summary>
        static readonly string[] FallWithRoll = { "pos 0.5 9 0.5", "motion 0 0 0", "tick 0.8", "key vault", "tick 1" };
        /// <summary>
        /// This sequence drops the player from the same height with no key press. Its 1.8 of
        /// ticking equals the 0.8 plus 1 of FallWithRoll.
        /// </summary>
        static readonly string[] FallWithoutRoll = { "pos 0.5 9 0.5", "motion 0 0 0", "tick 1.8" };

        static float Health(GameHost host) => host.Server.Player.Entity.WatchedAttributes.GetTreeAttribute("health").GetFloat("currenthealth");

        [Fact]
        public void VaultOnTheGroundHopsRaisesTheBoxAndAnimatesOnBothSides()
        {
            using var s = new HostSession(Mod);
            var player = s.Host.Client.Player.Entity;
            var output = s.Run("key vault");
            Assert.Contains("[client] Sound game:sounds/player/strike2.ogg", output);
            // A vault on the ground lifts the bottom of the collision box to 0.7, sets both vault
            // attributes and gives the player upward motion.
            Assert.Equal(0.7f, player.CollisionBox.Y1, 3);
            Assert.True(player.WatchedAttributes.GetBool("vault:active") && player.WatchedAttributes.GetBool("vault:vaulting"));
            Assert.True(player.Pos.Motion.Y > 0.1);
            Assert.Contains("[server] Player animations: vault", s.Run("frame"));
            s.Run("tick 0.4");
            // After 0.4 of ticking the box is back at 0, the active flag has been removed and the
            // player is moving forward along z.
            Assert.Equal(0f, player.CollisionBox.Y1);
            Assert.False(player.WatchedAttributes.HasAttribute("vault:active"));
            Assert.True(player.Pos.Motion.Z > 0.05);
        }

        [Fact]
        public void VaultIsRefusedSneakingInWaterAndMounted()
        {
            using var s = new HostSession(Mod);
            Assert.Contains("[error] You can't do this sneaking.", s.Run("key sneak down", "key vault", "key sneak up"));
            // Water is placed in the player's block and a tick passes before the vault. The water
            // is then broken so the player is dry for the mounted check.
            Assert.Contains("[error] You can't do this in water.", s.Run("place game:water-still-7 0 1 0", "tick 0.1", "key vault", "break 0 1 0", "tick 0.1"));
            s.Host.Client.Player.Entity.MountedOn = new Seat();
            Assert.Contains("[error] You can't do this mounted.", s.Run("key vault"));
            // A refused vault leaves the collision box at 0.
            Assert.Equal(0f, s.Host.Client.Player.Entity.CollisionBox.Y1);
        }

        /// <summary>
        /// This empty seat is only needed to give MountedOn a non-null value.
        /// </summary>
        class Seat : IMountableSeat { }

        [Fact]
        public void AirRollThenLandingRollRelaysToTheServerAndHalvesFallDamage()
        {
            using var s = new HostSession(Mod);
            var output = s.Run(FallWithRoll);
            Assert.Contains("[client] Notification: Camera shake 0.4", output);
            Assert.Contains("[client] Sound game:sounds/thud.ogg", output);
            Assert.Equal(new[] { "airroll", "roll" }, s.Host.Server.Player.Entity.StartedAnimations);
            // Health is taken to start at 15.
            float rolled = 15 - Health(s.Host);
            s.Run("tick 1");
            float before = Health(s.Host);
            s.Run(FallWithoutRoll);
            // An unrolled fall from the same height does twice the rolled damage, which matches
            // the default RollDamageScale of 0.5 written below.
            Assert.Equal((before - Health(s.Host)) / 2, rolled, 3);
        }

        [Fact]
        public void RollArmedTooEarlyDoesNotCutTheDamage()
        {
            using var s = new HostSession(Mod);
            // The key is pressed 0.5 into a 30-block fall, well before landing. Only the air roll
            // starts, the prep activity has lapsed, the damage is in the twenties and health drops
            // to 0.
            var output = s.Run("pos 0.5 30 0.5", "motion 0 0 0", "tick 0.5", "key vault", "tick 3");
            Assert.DoesNotContain("thud", output);
            var server = s.Host.Server.Player.Entity;
            Assert.Equal(new[] { "airroll" }, server.StartedAnimations);
            Assert.False(server.IsActivityRunning("vaultroll:prep"));
            Assert.Matches(@"Player takes 2\d\.\d+ Gravity damage", output);
            Assert.Equal(0, Health(s.Host));
        }

        [Fact]
        public void ConfigFileSetsDamageScaleAndCooldownAndIsSentToTheClient()
        {
            // Each run gets its own data folder, so the config file written here cannot clash with
            // another run.
            var data = Path.Combine(Path.GetTempPath(), "vault-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
            File.WriteAllText(Path.Combine(data, "ModConfig", "VaultAndRoll.json"), "{ \"RollDamageScale\": 0.25, \"VaultCooldownMs\": 5000 }");
            var output = new StringWriter();
            var host = new GameHost(output, data).Start(new[] { Mod });
            // The synced config packet sent to the client is picked out by its channel. Its fields
            // are read by reflection.
            var sync = host.Hub.Delivered.Single(d => d.target == host.Client.NetworkImpl.GetChannel("vaultroll:cfgsync")).packet;
            Assert.Equal(0.25f, (float)sync.GetType().GetField("RollDamageScale").GetValue(sync));
            Assert.Equal(5000, (int)sync.GetType().GetField("VaultCooldownMs").GetValue(sync));

            foreach (var line in FallWithRoll) host.Execute(line);
            // With a damage scale of 0.25, the rolled 8-block fall leaves health between 13.8 and
            // 13.9.
            Assert.InRange(Health(host), 13.8f, 13.9f);
            foreach (var line in new[] { "key vault", "tick 3", "key vault" }) host.Execute(line);
            // One "tick 3" does not outlast the 5000 ms cooldown, so only the first vault sounds.
            // After a second "tick 3" the next vault plays.
            Assert.Single(host.PlayedSounds, p => p.Location.Path == "sounds/player/strike2.ogg");
            foreach (var line in new[] { "tick 3", "key vault" }) host.Execute(line);
            Assert.Equal(2, host.PlayedSounds.Count(p => p.Location.Path == "sounds/player/strike2.ogg"));
            host.Stop();
        }

        [Fact]
        public void DefaultConfigIsWrittenWhenMissing()
        {
            using var s = new HostSession(Mod);
            // Without a config file, the mod writes one with the defaults into the session's data
            // path.
            var text = File.ReadAllText(Path.Combine(s.Host.DataPath, "ModConfig", "VaultAndRoll.json"));
            Assert.Contains("\"RollDamageScale\": 0.5", text);
            Assert.Contains("\"VaultCooldownMs\": 1000", text);
        }
    }
}
