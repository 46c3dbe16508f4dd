/*
 * Tests load the SoundsOfNature mod into a fresh HostSession each time and drive it with commands
 * for time, climate, weather, placed blocks, spawned entities and the mod's own ".son" chat
 * commands. Most assertions match asset paths or messages in the text log returned by Run. One
 * test reads Host.PlayedSounds directly to check volumes. Because every test builds its own
 * session, blocks, time, volume and the on/off state never carry over between tests.
 */
using Xunit;

namespace Tests
{
    public class SoundsOfNatureTests
    {
        const string Mod = "023_SoundsOfNature";

        [Fact]
        public void ConfigGroupsAreLoadedAndReloaded()
        {
            using var s = new HostSession(Mod);
            Assert.Contains("[SoundsOfNature] Loaded 8 sound groups.", s.Startup);
            // Run with no group name, ".son play" lists every loaded group, in alphabetical order.
            Assert.Contains("Groups: birds-day, cave-drips, crickets, gnats, hens, owls-night, storm, waves", s.Run(".son play"));
            Assert.Contains("[SoundsOfNature] Reloaded 8 sound groups.", s.Run(".son reload"));
        }

        [Fact]
        public void AmbientTickFollowsTimeOfDayAndSeason()
        {
            using var s = new HostSession(Mod);
            // The session starts in the morning at 11.0h (see the status check below), so
            // songbirds can play and owls cannot.
            var morning = s.Run("tick 60");
            Assert.Contains("sounds/birds/songbird", morning);
            Assert.DoesNotContain("owl", morning);
            // 11h plus 12 hours is 23h, which lets owls through and shuts songbirds out. Crickets
            // are still missing at that point.
            s.Run("hours 12");
            var night = s.Run("tick 60");
            Assert.Contains("sounds/birds/owl", night);
            Assert.DoesNotContain("songbird", night);
            Assert.DoesNotContain("cricket", night);
            // Moving the clock a further 216 hours lets crickets through, where they were silent
            // at the earlier night.
            Assert.Contains("sounds/insects/cricket", s.Run("hours 216", "tick 60"));
        }

        [Fact]
        public void ClimateGatesGroups()
        {
            using var s = new HostSession(Mod);
            // A first climate value of -5 silences songbirds. With the first value at 15,
            // songbirds then depend on the third value: they are silent at 0.1 and play at 0.8.
            var cold = s.Run("climate -5 0.5 0.5", "tick 60");
            Assert.DoesNotContain("songbird", cold);
            var treeless = s.Run("climate 15 0.5 0.1", "tick 60");
            Assert.DoesNotContain("songbird", treeless);
            Assert.Contains("songbird", s.Run("climate 15 0.5 0.8", "tick 60"));
        }

        [Fact]
        public void NearbyBlocksAndEntitiesTriggerTheirGroups()
        {
            using var s = new HostSession(Mod);
            // Baseline without water: no waves play.
            Assert.DoesNotContain("waves", s.Run("tick 60"));
            // Three saltwater blocks are placed 8 apart along x, and together they are enough to
            // start the ocean group.
            s.Run("place game:saltwater-still-7 0 0 0", "place game:saltwater-still-7 8 0 0", "place game:saltwater-still-7 16 0 0");
            Assert.Contains("sounds/ocean/waves", s.Run("tick 60"));
            var hens = s.Run("spawn game:chicken-hen 5 1 5", "tick 60");
            // The hen spawned at 5 1 5 produces its cluck at 5.5, 1.5, 5.5, which is half a block
            // further along each axis.
            Assert.Contains("sounds/animals/cluck.ogg at 5.5, 1.5, 5.5", hens);
        }

        [Fact]
        public void RoofMufflesAndUndergroundSwitchesToCaveSounds()
        {
            using var s = new HostSession(Mod);
            // Granite at heights 3 and 4 above the origin covers the player, which lowers the
            // songbird volume to between 0.12 and 0.24. A third block at height 5 switches the
            // sounds to cave drips and stops songbirds altogether.
            s.Run("place game:stone-granite 0 3 0", "place game:stone-granite 0 4 0");
            // The log is cleared so that the filter below sees only the sounds of the next tick.
            s.Host.PlayedSounds.Clear();
            s.Run("tick 60");
            var birds = s.Host.PlayedSounds.Where(p => p.Params.Location.Path.Contains("songbird")).ToList();
            Assert.NotEmpty(birds);
            Assert.All(birds, p => Assert.InRange(p.Params.Volume, 0.12f, 0.24f));
            var cave = s.Run("place game:stone-granite 0 5 0", "tick 60");
            Assert.Contains("sounds/cave/drip", cave);
            Assert.DoesNotContain("songbird", cave);
        }

        [Fact]
        public void CommandsSwitchVolumeAndReport()
        {
            using var s = new HostSession(Mod);
            Assert.Contains("[SoundsOfNature] Disabled.", s.Run(".son off"));
            // While the mod is disabled, even 120 ticks produce no sound lines.
            Assert.DoesNotContain("[sound]", s.Run("tick 120"));
            Assert.Contains("[SoundsOfNature] Enabled.", s.Run(".son on"));
            // 2.5 is above the 0.0 to 2.0 range, so it is rejected with the usage message. The
            // longer "volume" form is accepted with 0.5.
            Assert.Contains("[error] [SoundsOfNature] Usage: .son vol <0.0 to 2.0>", s.Run(".son vol 2.5"));
            Assert.Contains("Master volume set to 0.5", s.Run(".son volume 0.5"));
            var status = s.Run(".son status");
            Assert.Contains("ON | Vol: 0.5x", status);
            Assert.Contains("Time: morning (11.0h)  Season: spring  Location: outdoors (sky 24)  Ocean: no", status);
            Assert.Contains("Eligible: Songbirds, Clucking hens", status);
            // A hen at 3 1 3 is reported 4.2 m from the player, so a search radius of 2 finds no
            // entities.
            Assert.Contains("game:chicken-hen ×1 (nearest 4.2m)", s.Run("spawn game:chicken-hen 3 1 3", ".son nearby"));
            Assert.Contains("No entities within 2 blocks.", s.Run(".son nearby 2"));
        }

        [Fact]
        public void PlayForcesAGroupOrRefusesAnUnknownOne()
        {
            using var s = new HostSession(Mod);
            // A forced play ignores time and climate. An immediate second play of the same group
            // emits no sound, while 7 ticks later it plays again.
            var played = s.Run(".son play cave-drips");
            Assert.Contains("[sound] soundsofnature:sounds/cave/drip.ogg", played);
            Assert.Contains("Playing 'cave-drips' — Cave drips (1 clips, random pick).", played);
            Assert.DoesNotContain("[sound]", s.Run(".son play cave-drips"));
            Assert.Contains("[sound]", s.Run("tick 7", ".son play cave-drips"));
            Assert.Contains("[error] [SoundsOfNature] Unknown group 'nosuch'", s.Run(".son play nosuch"));
        }

        [Fact]
        public void RainWindStormAndInsectParticlesGateTheirGroups()
        {
            using var s = new HostSession(Mod);
            // Rain at 0.6 is reported as muting, and the next tick plays nothing.
            Assert.Contains("Precip: 0.60  Wind: 0.00 (MUTED: rain)", s.Run("weather rain 0.6", ".son status"));
            Assert.DoesNotContain("[sound]", s.Run("tick 60"));
            // With the rain cleared and the wind raised to 2, waves still play but songbirds do
            // not.
            s.Run("weather rain 0", "weather wind 2", "place game:saltwater-still-7 0 0 0", "place game:saltwater-still-7 8 0 0", "place game:saltwater-still-7 16 0 0");
            var windy = s.Run("tick 60");
            Assert.Contains("sounds/ocean/waves", windy);
            Assert.DoesNotContain("songbird", windy);
            var storm = s.Run("weather wind 0", "weather storm on", "tick 60");
            Assert.Contains("sounds/storm/rumble", storm);
            Assert.DoesNotContain("songbird", storm);
            // A particle at 3 1 3 brings the insect buzz, positioned exactly at that point.
            Assert.Contains("sounds/insects/buzz.ogg at 3, 1, 3", s.Run("weather storm off", "particle 3 1 3", "tick 60"));
        }
    }
}
