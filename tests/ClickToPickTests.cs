/*
 * Checks that a pickup mod loaded alongside combatoverhaul lets the player pick up dropped items
 * and arrows with an interact command. It also covers when passive pickup happens and how the
 * server config changes these rules. WithConfig writes ClickToPickServer.json into a fresh data
 * directory before the session starts; other tests run with the mod's defaults. Results are read
 * from command output, the server entity list, the inventory and entity attributes.
 */
using Xunit;

namespace Tests
{
    public class ClickToPickTests
    {
        /// <summary>
        /// Both mod folders are loaded in every session, so arrows from either mod exist.
        /// </summary>
        static readonly string[] Mods = { "020_ClickToPick", "combatoverhaul" };

        static HostSession WithConfig(string json)
        {
            // Each configured session gets its own directory, so one test's config never reaches
            // another.
            var data = Directory.CreateTempSubdirectory("vshost-");
            Directory.CreateDirectory(Path.Combine(data.FullName, "ModConfig"));
            // The file is written before the HostSession is built, so it is already present when
            // the mods load.
            File.WriteAllText(Path.Combine(data.FullName, "ModConfig", "ClickToPickServer.json"), json);
            return new HostSession(data, Mods);
        }

        [Fact]
        public void RightClickPicksUpAFreshDrop()
        {
            using var s = new HostSession(Mods);
            s.Run("place game:planks-oak 3 1 3", "break 3 1 3");
            var output = s.Run("interact 3.5 1.5 3.5");
            Assert.Contains("Interacting with Oak planks", output);
            Assert.Contains("Picked up Oak planks", output);
            Assert.Contains("hotbar 0 (active): 1x Oak planks", s.Run("inv"));
            // The picked-up drop entity is removed from the world, not only copied into the
            // inventory.
            Assert.Empty(s.Host.Server.WorldImpl.Entities);
        }

        [Fact]
        public void RightClickPicksUpProjectilesOfBothKinds()
        {
            // The empty-hand rule is turned off because after the first pickup the hand holds
            // arrows; with defaults, a non-empty hand is refused (see
            // DropsCannotBeAimedAtWithoutTheButtonOrWithAFullHand).
            using var s = WithConfig("{ \"RequireEmptyHand\": false }");
            // A vanilla arrow entity carrying a stack of 2 flint arrows, and a combatoverhaul
            // arrow carrying 1.
            s.Run("spawn game:arrow 2.5 1.2 2.5 game:arrow-flint 2", "spawn combatoverhaul:arrow 1.5 1.2 3.5 game:arrow-flint");
            Assert.Contains("Picked up Flint arrow", s.Run("interact 2.5 1.2 2.5"));
            Assert.Contains("Picked up combatoverhaul", s.Run("interact 1.5 1.2 3.5"));
            // 2 + 1 = 3 flint arrows merge in the active slot, whichever kind of arrow entity they
            // came from.
            Assert.Contains("hotbar 0 (active): 3x Flint arrow", s.Run("inv"));
        }

        [Fact]
        public void PassivePickupWaitsForInstantPickup()
        {
            using var s = new HostSession(Mods);
            s.Run("place game:planks-oak 0 1 1", "break 0 1 1");
            // With defaults, three seconds of ticks do not pick the drop up passively.
            Assert.DoesNotContain("Picked up", s.Run("tick 3"));
            // Setting this watched attribute on the player entity turns passive pickup back on
            // within one tick.
            s.Host.Server.Player.Entity.WatchedAttributes.SetBool("instantpickup:on", true);
            Assert.Contains("Picked up Oak planks", s.Run("tick 1"));
        }

        [Fact]
        public void PassivePickupStaysWhenTheSwitchIsOff()
        {
            using var s = WithConfig("{ \"RemoveSneakRequirement\": false }");
            s.Run("place game:planks-oak 0 1 1", "break 0 1 1");
            // With RemoveSneakRequirement off, no pickup happens in the first 0.5 s, but one does
            // happen within the next second.
            Assert.DoesNotContain("Picked up", s.Run("tick 0.5"));
            Assert.Contains("Picked up Oak planks", s.Run("tick 1"));
        }

        [Fact]
        public void DropsCannotBeAimedAtWithoutTheButtonOrWithAFullHand()
        {
            using var s = new HostSession(Mods);
            s.Run("place game:planks-oak 3 1 3", "break 3 1 3");
            // The aim command alone does not target the drop.
            Assert.Contains("Aiming at nothing", s.Run("aim 3.5 1.5 3.5"));
            s.Run("give game:stick");
            // Holding a stick blocks the interaction under the default empty-hand rule.
            Assert.Contains("Nothing to interact with", s.Run("interact 3.5 1.5 3.5"));
            // The drop is still in the world.
            Assert.Single(s.Host.Server.WorldImpl.Entities);
        }

        [Fact]
        public void DropsAndProjectilesAreNamedAfterTheirStack()
        {
            using var s = new HostSession(Mods);
            Assert.Contains("Spawned Flint arrow", s.Run("spawn game:arrow 2.5 1.2 2.5 game:arrow-flint"));
            s.Run("place game:planks-oak 3 1 3", "break 3 1 3");
            var drop = s.Host.Server.WorldImpl.Entities.OfType<Vintagestory.API.Common.Entities.EntityItem>().Single();
            // The display name is cached in a watched attribute under ctpLastDisplayName.
            Assert.Equal("Oak planks", drop.WatchedAttributes.GetString("ctpLastDisplayName"));
            drop.Itemstack.StackSize = 0;
            // With the stack size at zero, GetName still returns the cached name.
            Assert.Equal("Oak planks", drop.GetName());
        }

        [Fact]
        public void ConfigIsWrittenAndSentToTheClient()
        {
            using var s = WithConfig("{ \"RequireEmptyHand\": false }");
            var file = File.ReadAllText(Path.Combine(s.Host.DataPath, "ModConfig", "ClickToPickServer.json"));
            Assert.Contains("\"RequireEmptyHand\": false", file);
            // The rewritten file contains comment keys beside the values, so the mod writes the
            // file back out with its full set of keys.
            Assert.Contains("\"RemoveSneakRequirementComment\"", file);
            s.Run("place game:planks-oak 3 1 3", "break 3 1 3", "give game:stick");
            // Picking up with a stick in hand shows that the empty-hand setting of false reached
            // the interaction.
            Assert.Contains("Picked up Oak planks", s.Run("interact 3.5 1.5 3.5"));
        }
    }
}
