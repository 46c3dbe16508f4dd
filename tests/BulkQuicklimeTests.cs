/*
 * Tests of a mod that keeps lime and other powders in placeable piles, each run in a hosted
 * session and checked through block info text and frame output. LimePile fills a pile by sneaking
 * right-clicks, and Info reads a block's description. The tests cover firing piles above a beehive
 * kiln into quicklime or another kiln output. They also cover the layer mesh that follows the pile
 * size, slumping when falling blocks are enabled, and merging a falling part into a pile below.
 */
using Vintagestory.API.MathTools;
using Xunit;

namespace Tests
{
    public class BulkQuicklimeTests
    {
        /// <summary>Places a lime pile and fills it by sneaking right-clicks with lime, 2 a click.</summary>
        static void LimePile(HostSession s, int x, int y, int z, int count)
        {
            // Sneak is turned on so each use adds to the pile instead of taking from it.
            s.Run("place bulkquicklime:limepile " + x + " " + y + " " + z, "give game:lime " + count, "shift on");
            // Each click adds 2, so count / 2 clicks; an odd count leaves one lime in hand.
            for (int i = 0; i < count / 2; i++) s.Run("use " + x + " " + y + " " + z);
            s.Run("shift off");
        }

        static string Info(HostSession s, int x, int y, int z) => s.Run("block " + x + " " + y + " " + z);

        [Fact]
        public void KilnFiresLimeIntoQuicklimeRestackedSixteenAPile()
        {
            using var s = new HostSession("012_bulkquicklime");
            s.Run("place game:beehivekiln 5 1 5");
            LimePile(s, 5, 2, 5, 10);
            LimePile(s, 5, 3, 5, 10);
            // The kiln under the two piles is lit by using it; after 5 hours both piles are still
            // lime, but the lower one already reports a temperature and its firing time.
            s.Run("use 5 1 5", "hours 5 once", "tick 1");
            var partway = Info(s, 5, 2, 5);
            Assert.Contains("Contents: 10x Lime", partway);
            Assert.Contains("Temperature: 1021.7°C", partway);
            Assert.Contains("Fired for 5.01 hours", partway);
            s.Run("hours 5 once", "tick 1");
            // After 10 hours in all, the 20 lime are 20 quicklime, restacked so the lower pile
            // holds a full 16 and the upper one keeps the 4 left over.
            Assert.Contains("Contents: 16x Quicklime", Info(s, 5, 2, 5));
            Assert.Contains("Contents: 4x Quicklime", Info(s, 5, 3, 5));
            Assert.DoesNotContain("Fired for", Info(s, 5, 3, 5));
        }

        [Fact]
        public void LimeBesideTheKilnFloorIsNotFired()
        {
            using var s = new HostSession("012_bulkquicklime");
            s.Run("place game:beehivekiln 5 1 5");
            // A pile at x 8, off the kiln's column, is neither fired nor heated after 20 hours.
            LimePile(s, 8, 2, 5, 4);
            s.Run("use 5 1 5", "hours 20", "tick 1");
            var info = Info(s, 8, 2, 5);
            Assert.Contains("Contents: 4x Lime", info);
            Assert.DoesNotContain("Temperature", info);
        }

        [Fact]
        public void PileIsDrawnWithALayerMeshForItsSize()
        {
            using var s = new HostSession("012_bulkquicklime");
            LimePile(s, 3, 1, 3, 10);
            var frame = s.Run("frame");
            // 10 lime give the 10-voxel layer mesh, whose top is 1 + 10/16 = 1.625, shown as 1.63.
            Assert.Contains("[frame] powderpile: mesh game:block/basic/layers/10voxel (24 vertices) from 3, 1, 3 to 4, 1.63, 4", frame);
            Assert.Contains("client shape limepile elements layer textures all=game:block/stone/lime", frame);
            Assert.Contains("[render] quad with texture #" + s.Host.Client.BlockTextureAtlas.AtlasTextures[0].TextureId + " at world 3,1,3", frame);
            // Uses without sneaking take 2 each, so four of them bring 10 down to 2 and the
            // 2-voxel mesh; one more empties the pile and it is no longer drawn.
            s.Run("use 3 1 3", "use 3 1 3", "use 3 1 3", "use 3 1 3");
            Assert.Contains("powderpile: mesh game:block/basic/layers/2voxel", s.Run("frame"));
            s.Run("use 3 1 3");
            Assert.DoesNotContain("powderpile", s.Run("frame"));
        }

        [Fact]
        public void TallPileSlumpsOnlyWhenTheWorldAllowsFallingBlocks()
        {
            using var s = new HostSession("012_bulkquicklime");
            LimePile(s, 5, 1, 5, 16);
            // With falling blocks off, the use only takes 2 (16 to 14) and nothing slumps.
            Assert.DoesNotContain("Spawned", s.Run("use 5 1 5", "tick 1"));
            Assert.Contains("Contents: 14x Lime", Info(s, 5, 1, 5));
            s.Run("worldconfig allowFallingBlocks true");
            // Now the use takes 2 more (14 to 12) and a falling block is spawned; after a tick 2
            // have moved to exactly one of the four side neighbours, leaving 10.
            Assert.Contains("Spawned game:blockfalling", s.Run("use 5 1 5"));
            s.Run("tick 1");
            Assert.Contains("Contents: 10x Lime", Info(s, 5, 1, 5));
            var around = new[] { (5, 4), (6, 5), (5, 6), (4, 5) }.Select(p => Info(s, p.Item1, 1, p.Item2)).ToList();
            Assert.Single(around, i => i.Contains("Contents: 2x Lime"));
        }

        [Fact]
        public void FallingPileMergesIntoThePileItLandsOn()
        {
            using var s = new HostSession("012_bulkquicklime");
            LimePile(s, 5, 1, 4, 2);
            LimePile(s, 5, 1, 5, 16);
            LimePile(s, 5, 2, 5, 16);
            // The top pile is cut to 14; the slump toward z 4 does not stay at 5 2 4 (which stays
            // air) but lands on the 2-lime pile below, making 4, and leaves 12 on top.
            s.Run("worldconfig allowFallingBlocks true", "use 5 2 5", "tick 1");
            Assert.Contains("Contents: 4x Lime", Info(s, 5, 1, 4));
            Assert.Contains("Contents: 12x Lime", Info(s, 5, 2, 5));
            Assert.Contains("Block game:air", Info(s, 5, 2, 4));
        }

        [Fact]
        public void AnItemWithKilnOutputsIsFiredIntoTheOutputForTheOpenDoors()
        {
            using var s = new HostSession("012_bulkquicklime");
            // Four crushed quartz go into a pile over the kiln, which is then used once sneaking
            // and once not.
            s.Run("place game:beehivekiln 5 1 5", "place bulkquicklime:limepile 5 2 5", "give game:crushed-quartz 4", "shift on", "use 5 2 5", "use 5 2 5", "use 5 1 5", "shift off", "use 5 1 5");
            Assert.Contains("client shape limepile elements layer textures all=game:item/resource/crushed-quartz", s.Run("frame"));
            // Without a resolvable output the mod only logs, and the pile keeps its 4 crushed
            // quartz.
            Assert.Contains("[bulkquicklime] Item 'game:crushed-quartz' is beehive-kiln cookable but has no resolvable output", s.Run("hours 10 once", "tick 1"));
            Assert.Contains("Contents: 4x Crushed quartz", Info(s, 5, 2, 5));
            // After one more sneaking use of the kiln, the same pile fires into plain glass, and
            // the drawn texture follows the new contents.
            s.Run("shift on", "use 5 1 5", "shift off", "tick 1");
            Assert.Contains("Contents: 4x Plain glass", Info(s, 5, 2, 5));
            Assert.Contains("client shape limepile elements layer textures all=game:block/glass/plain", s.Run("frame"));
        }
    }
}
