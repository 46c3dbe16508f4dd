/*
 * Checks that the EidolonUnchained mod registers an AI task type under the key breakobstacle,
 * implemented by a class named AiTaskBreakObstacle. It also checks how a spawned eidolon deals
 * with a two-block-high wall between itself and the origin. The mob breaks an oak-plank wall in
 * its path along either the z or the x axis, but leaves a granite wall standing and stays behind
 * it.
 */
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Tests
{
    public class EidolonUnchainedTests
    {
        [Fact]
        public void BreakObstacleTaskIsRegistered()
        {
            using var s = new HostSession("019_EidolonUnchained");
            Assert.Equal("AiTaskBreakObstacle", AiTaskRegistry.TaskTypes["breakobstacle"].Name);
        }

        [Fact]
        public void ChasingMobBreaksTheSoftBlockInItsWay()
        {
            using var s = new HostSession("019_EidolonUnchained");
            // The planks stand at y 1 and 2 on the line between the spawn at z 6.5 and the origin,
            // so the mob's path runs into them within three ticks.
            var output = s.Run("place game:planks-oak 0 1 3", "place game:planks-oak 0 2 3", "spawn eidolonunchained:eidolon 0.5 1 6.5", "tick 3");
            Assert.Contains("Dropped 1x Oak planks at 0, 1, 3", output);
            // Block id 0 is air, so the lower plank is gone from the server world.
            Assert.Equal(0, s.Host.Server.WorldImpl.GetBlockId(new BlockPos(0, 1, 3)));
        }

        [Fact]
        public void MobChasingAlongXBreaksTheBlockInItsWay()
        {
            using var s = new HostSession("019_EidolonUnchained");
            var output = s.Run("place game:planks-oak 3 1 0", "place game:planks-oak 3 2 0", "spawn eidolonunchained:eidolon 6.5 1 0.5", "tick 3");
            Assert.Contains("Dropped 1x Oak planks at 3, 1, 0", output);
        }

        [Fact]
        public void HardBlockIsLeftStanding()
        {
            using var s = new HostSession("019_EidolonUnchained");
            s.Run("place game:rock-granite 0 1 3", "place game:rock-granite 0 2 3", "spawn eidolonunchained:eidolon 0.5 1 6.5", "tick 5");
            Assert.Equal("rock-granite", s.Host.Server.WorldImpl.GetBlock(new BlockPos(0, 1, 3)).Code.Path);
            // Entities[0] is the only entity spawned, and its z stays above 4, on the spawn side
            // of the wall at z 3.
            Assert.True(s.Host.Server.WorldImpl.Entities[0].Pos.Z > 4, "the mob stays behind the wall");
        }
    }
}
