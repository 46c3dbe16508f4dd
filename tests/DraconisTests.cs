/*
 * Checks the Draconis mod's dragon radar and its lightning-spawned nests. Held for long enough,
 * the radar reports the distance to a nest entity as an error-channel message plus a client sound.
 * With no nest in range it plays a different sound and gives no message. Lightning strikes
 * sometimes spawn weaver nests, and the chance for that comes from an asset whose loaded value
 * appears in the startup log.
 */
using Xunit;

namespace Tests
{
    public class DraconisTests
    {
        [Fact]
        public void RadarReportsTheNestDistance()
        {
            using var s = new HostSession("015_Draconis");
            // A nest 40 blocks away is reported as close, with a drip sound played at the player's
            // position.
            var output = s.Run("give draconis:dragonradar", "spawn draconis:dragon-nest 40 1 0", "hold 2.5", "frame");
            Assert.Contains("[error] The dragon nest is close", output);
            Assert.Contains("[client] sound game:sounds/environment/drip1 at 0, 1, 0 range 8 volume 0.87", output);
        }

        [Fact]
        public void RadarSaysWhenThereIsNoNestInRange()
        {
            using var s = new HostSession("015_Draconis");
            // At 400 blocks the radar gives no distance message and plays the seal sound instead.
            var output = s.Run("give draconis:dragonradar", "spawn draconis:dragon-nest 400 1 0", "hold 2.5", "frame");
            Assert.DoesNotContain("dragon nest is", output);
            Assert.Contains("[client] sound game:sounds/player/seal", output);
        }

        [Fact]
        public void RadarScansOnlyAfterTwoSeconds()
        {
            using var s = new HostSession("015_Draconis");
            // Holding for 1.9 seconds gives no scan, and a following hold of 2 seconds reports a
            // nest 10 blocks away as right here.
            var output = s.Run("give draconis:dragonradar", "spawn draconis:dragon-nest 10 1 0", "hold 1.9", "frame");
            Assert.DoesNotContain("drip1", output);
            Assert.Contains("[error] The dragon nest is right here", s.Run("hold 2"));
        }

        [Fact]
        public void LightningSpawnsWeaversOnSomeFourthStrikes()
        {
            using var s = new HostSession("015_Draconis");
            // Three strikes give no spawn. Over 400 strikes the weaver count only has to fall
            // between 1 and 15, and each spawn logged must also exist as an entity in the client
            // world.
            Assert.DoesNotContain("Spawned", s.Run("lightning 10 5 10", "lightning 10 5 10", "lightning 10 5 10"));
            var output = s.Run(Enumerable.Repeat("lightning 10 5 -4", 400).ToArray());
            int weavers = output.Split('\n').Count(l => l.StartsWith("Spawned draconis:dragon-nest-weaver at 10.5, 6, -2.5"));
            Assert.InRange(weavers, 1, 15);
            Assert.Equal(weavers, s.Host.Client.WorldImpl.Entities.Count(e => e.Code.Path == "dragon-nest-weaver"));
        }

        [Fact]
        public void SpawnChanceComesFromTheConfigAsset()
        {
            using var s = new HostSession("015_Draconis");
            // The chance is read from the startup output rather than from a command.
            Assert.Contains("[server] Debug: [Draconis] Loaded weaver nest spawn chance: 0.06", s.Startup);
        }
    }
}
