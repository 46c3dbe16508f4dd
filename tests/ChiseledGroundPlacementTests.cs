/*
 * Checks, on a headless game host driven by text commands, that objects placed onto a granite
 * block whose top or bottom half was chiseled away are set half a block into that recess. Each
 * test opens its own HostSession with the mod and builds the recess with CarveHalf. It then places
 * or uses something there and checks command output, block ids in the server world, or per-chunk
 * mod data under DataKey. A plain full block reports the box 0,0,0 -> 1,1,1, while a recessed one
 * reports 0,-0.5,0 -> 1,0.5,1, which is half a block lower. Two tests build their own data
 * directory so that a config file or a saved world carries across host starts.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace Tests
{
    public class ChiseledGroundPlacementTests
    {
        /// <summary>
        /// Mod folder name passed to each HostSession these tests open.
        /// </summary>
        const string Mod = "022_ChiseledGroundPlacement";
        /// <summary>
        /// Chunk mod data key that holds the placement records; the tests check it on both the
        /// server chunk and the client chunk.
        /// </summary>
        const string DataKey = "chiseledgroundplacement:placements-v1";

        /// <summary>Turns granite at the position into a chiseled block and carves away its half on the given face (up or down).</summary>
        static void CarveHalf(HostSession s, string pos, string face)
        {
            // A right click with the chisel on the granite turns it into a chiseled block. The
            // four left clicks below rely on the tool mode set by the last command here.
            s.Run("give game:chisel-copper", "place game:rock-granite " + pos, "click right " + pos + " up", "toolmode 3");
            // One left click at each quarter point of the face covers all four quadrants.
            // GroundStorageNeedsTheRecessToBeCarriedOnAChiseledTop uses a single click to leave
            // the recess unfinished.
            foreach (var at in new[] { "0.25 0.25", "0.75 0.25", "0.25 0.75", "0.75 0.75" }) s.Run("click left " + pos + " " + face + " " + at);
        }

        [Fact]
        public void BlockPlacedOnARecessedFloorStandsLowered()
        {
            using var s = new HostSession(Mod);
            CarveHalf(s, "5 1 5", "up");
            // The chest goes into the air block above the carved granite, at y 2, and not into the
            // granite itself.
            Assert.Contains("Placed game:chest-east at 5, 2, 5", s.Run("give game:chest-east", "click right 5 1 5 up"));
            // The box bottom at -0.5 relative to y 2 sits at absolute 1.5, which is the carved
            // floor inside 5 1 5.
            Assert.Contains("Selection boxes of game:chest-east at 5, 2, 5: 0,-0.5,0 -> 1,0.5,1", s.Run("boxes 5 2 5"));
            // The record is written to the chunk that holds the lowered block, not to the chunk of
            // its support.
            Assert.NotNull(s.Host.Server.World.BlockAccessor.GetChunkAtBlockPos(new BlockPos(5, 2, 5)).GetModdata(DataKey));
        }

        [Fact]
        public void OilLampUnderARecessedCeilingHangsAsItsDownVariant()
        {
            using var s = new HostSession(Mod);
            // Carving the bottom half of 5 3 5 turns its underside into a recess, so a click on
            // its down face places into 5 2 5.
            CarveHalf(s, "5 3 5", "down");
            // The held up variant is swapped for the down variant when it is hung from the
            // recessed ceiling.
            Assert.Contains("Placed game:oillamp-down at 5, 2, 5", s.Run("give game:oillamp-up", "click right 5 3 5 down"));
            // Relative y 1.1..1.5 at block y 2 is absolute 3.1..3.5, inside the carved lower half
            // of 5 3 5 (3.0..3.5).
            Assert.Contains("Collision boxes of game:oillamp-down at 5, 2, 5: 0.3,1.1,0.3 -> 0.7,1.5,0.7", s.Run("boxes 5 2 5"));
        }

        [Fact]
        public void PlacementIsRefusedWhereTheFootprintDoesNotFitTheRecess()
        {
            using var s = new HostSession(Mod);
            CarveHalf(s, "5 1 5", "up");
            // The chiseled granite block entity is fetched on the server so that a voxel can be
            // written directly.
            var be = s.Host.Server.World.BlockAccessor.GetBlockEntity<Vintagestory.GameContent.BlockEntityMicroBlock>(new BlockPos(5, 1, 5));
            // The chisel grid has 16 voxels per axis, so y 8 is the lowest layer of the
            // carved-away top half. Setting the voxel at x 0, z 0 fills in one corner of the
            // recess.
            be.SetVoxel(new Vec3i(0, 8, 0), true, 0, 2);
            // The click at 0.75 0.75 is away from the filled corner, yet the chest is still
            // refused, because its footprint covers the whole recess.
            Assert.Contains("Cannot place game:chest-east: chiseledgroundplacement-recessedobjectobstructed", s.Run("give game:chest-east", "click right 5 1 5 up 0.75 0.75"));
        }

        [Fact]
        public void CarvingAwayTheSupportBreaksTheObjectAndDropsItsRecord()
        {
            using var s = new HostSession(Mod);
            CarveHalf(s, "5 1 5", "up");
            // After the chest is placed, the chisel and tool mode are selected again so that the
            // next left click carves the support.
            s.Run("give game:chest-east", "click right 5 1 5 up", "give game:chisel-copper", "toolmode 3");
            // Carving a quarter of the north face of the support breaks the chest standing in it,
            // and the chest drops as an item.
            Assert.Contains("Dropped 1x game:block-chest-east", s.Run("click left 5 1 5 north 0.25 0.25"));
            // Block id 0 (air) at the chest's former position.
            Assert.Equal(0, s.Host.Server.World.BlockAccessor.GetBlockId(new BlockPos(5, 2, 5)));
            // The support's extra box tagged "above" is gone, which shows the placement record was
            // removed along with the chest.
            Assert.DoesNotContain("above", s.Run("boxes 5 1 5"));
        }

        [Fact]
        public void DroppedItemsOfARecessedObjectFallFromItsLoweredPlace()
        {
            using var s = new HostSession(Mod);
            CarveHalf(s, "5 1 5", "up");
            s.Run("give game:chest-east", "click right 5 1 5 up", "break 5 2 5");
            // Single() requires exactly one item entity, so breaking the chest must drop only the
            // chest itself.
            var drop = s.Host.Server.WorldImpl.Entities.OfType<Vintagestory.API.Common.Entities.EntityItem>().Single();
            // The drop's Y is compared to three decimal places.
            Assert.Equal(2.0, drop.Pos.Y, 3);
        }

        [Fact]
        public void TheCarvedBlockAimsAndCollidesWithTheObjectStandingInIt()
        {
            using var s = new HostSession(Mod);
            CarveHalf(s, "5 1 5", "up");
            s.Run("give game:chest-east", "click right 5 1 5 up");
            // The support at y 1 reports the chest's box in its own coordinates: -0.5..0.5 at y 2
            // equals 0.5..1.5 at y 1.
            Assert.Contains("0,0.5,0 -> 1,1.5,1 (chiseledgroundplacement:above:0)", s.Run("boxes 5 1 5"));
            // A click on the support's top face reaches the chest at 5 2 5, with hit height 0.5 in
            // the chest's frame.
            Assert.Contains("Clicked right on 5, 2, 5 up at height 0.5", s.Run("give game:firewood", "click right 5 1 5 up"));
        }

        [Fact]
        public void SneakPlacedGroundStorageSitsInTheRecessAndStacksInheritIt()
        {
            using var s = new HostSession(Mod);
            CarveHalf(s, "8 1 8", "up");
            // Shift with ingots in hand creates ground storage rather than placing a block, and
            // the output reports the use as taken by the item.
            Assert.Contains("taken by item", s.Run("give game:ingot-copper 4", "shift on", "click right 8 1 8 up"));
            Assert.Contains("Selection boxes of game:groundstorage at 8, 2, 8: 0,-0.5,0 -> 1,0.5,1", s.Run("boxes 8 2 8"));
            // A click on the pile's top creates a stack block at 8 3 8, and the notification shows
            // that it copied the pile's -0.5 offset.
            Assert.Contains("[server] Notification: [ChiseledGroundPlacement/Stack] Restored inherited offset -0.5 at 8, 3, 8", s.Run("click right 8 2 8 up"));
        }

        [Fact]
        public void GroundStorageNeedsTheRecessToBeCarriedOnAChiseledTop()
        {
            using var s = new HostSession(Mod);
            // Only the quadrant at 0.25 0.25 is carved, so the top of the block is chiseled but no
            // full recess exists.
            s.Run("give game:chisel-copper", "place game:rock-granite 8 1 8", "click right 8 1 8 up", "toolmode 3", "click left 8 1 8 up 0.25 0.25");
            // The click lands on the uncarved quadrant; nothing takes the use, and the check below
            // confirms that no block appears above.
            Assert.Contains("taken by nothing", s.Run("give game:ingot-copper 4", "shift on", "click right 8 1 8 up 0.75 0.75"));
            Assert.Equal(0, s.Host.Server.World.BlockAccessor.GetBlockId(new BlockPos(8, 2, 8)));
        }

        [Fact]
        public void FirepitIsStartedInTheRecessAndKeepsItsPlaceThroughItsStages()
        {
            using var s = new HostSession(Mod);
            CarveHalf(s, "11 1 11", "up");
            // Shift with dry grass starts a firepit construct in the recess. Shift is then
            // released so the firewood click is handled by the block.
            s.Run("give game:drygrass 2", "shift on", "click right 11 1 11 up", "shift off", "give game:firewood 3");
            // Adding firewood moves construct1 on to construct2, and the next line checks that the
            // new stage keeps the -0.5 offset.
            Assert.Contains("Used game:firewood on game:firepit-construct1 at 11, 2, 11: taken by block", s.Run("click right 11 2 11 up"));
            Assert.Contains("Selection boxes of game:firepit-construct2 at 11, 2, 11: 0,-0.5,0 -> 1,0.5,1", s.Run("boxes 11 2 11"));
        }

        [Fact]
        public void ParticlesOfARecessedFirepitRiseFromItsLoweredPlace()
        {
            using var s = new HostSession(Mod);
            CarveHalf(s, "11 1 11", "up");
            s.Run("give game:drygrass 2", "shift on", "click right 11 1 11 up", "shift off", "give game:firewood 4");
            // Four uses with the four firewood carry the firepit through its build stages.
            for (int i = 0; i < 4; i++) s.Run("use 11 2 11");
            // A reference firepit on plain ground at 3 1 3 sits in the same frame for comparison.
            var frame = s.Run("place game:firepit 3 1 3", "frame");
            Assert.Contains("Particles of game:firepit at 3, 1, 3 spawned at 3.5, 1.5, 3.5", frame);
            // The reference spawns at y + 0.5 (1.5). The recessed pit at y 2 spawns at 2.0 rather
            // than 2.5, half a block lower.
            Assert.Contains("Particles of game:firepit at 11, 2, 11 spawned at 11.5, 2, 11.5", frame);
        }

        [Fact]
        public void RecordsReachTheClientAndStayInChunkData()
        {
            using var s = new HostSession(Mod);
            CarveHalf(s, "5 1 5", "up");
            s.Run("give game:chest-east", "click right 5 1 5 up");
            // The record is read from the client world's chunk, so the test shows it reached the
            // client.
            var clientChunk = s.Host.Client.World.BlockAccessor.GetChunkAtBlockPos(new BlockPos(5, 2, 5));
            Assert.NotNull(clientChunk.GetModdata(DataKey));
            s.Run("break 5 2 5");
            // After the break, the position reads as air.
            Assert.Contains("Selection boxes of game:air", s.Run("boxes 5 2 5"));
            Assert.DoesNotContain("above", s.Run("boxes 5 1 5"));
            // A new plank block in the freed spot gets a full unshifted box, so no stale offset
            // was left behind.
            Assert.Contains("Selection boxes of game:planks-oak at 5, 2, 5: 0,0,0 -> 1,1,1", s.Run("place game:planks-oak 5 2 5", "boxes 5 2 5"));
        }

        [Fact]
        public void LooseItemPileIsSetInTheRecess()
        {
            using var s = new HostSession(Mod);
            CarveHalf(s, "8 1 8", "up");
            s.Run("give game:peatbrick 5", "shift on", "click right 8 1 8 up");
            Assert.Contains("Selection boxes of game:peatpile at 8, 2, 8: 0,-0.5,0 -> 1,0.5,1", s.Run("boxes 8 2 8"));
        }

        [Fact]
        public void GroundStorageIsDrawnLowered()
        {
            using var s = new HostSession(Mod);
            CarveHalf(s, "8 1 8", "up");
            s.Run("give game:ingot-copper 4", "shift on", "click right 8 1 8 up");
            // The mesh stays keyed to block 8 2 8, but its model origin is y 1.5 = 2 - 0.5.
            Assert.Contains("mesh 24 vertices at 8, 2, 8 (model at 8, 1.5, 8)", s.Run("frame"));
        }

        [Fact]
        public void BedSpansTwoRecessesAndItsSleeperGetsUpOntoItsLoweredTop()
        {
            using var s = new HostSession(Mod);
            CarveHalf(s, "5 1 5", "up");
            // The bed's head goes into the block north of its feet, so that neighbour needs a
            // recess as well.
            CarveHalf(s, "5 1 4", "up");
            Assert.Contains("Placed game:bed-wood-feet-south at 5, 2, 5", s.Run("give game:bed-wood-feet-south", "click right 5 1 5 up"));
            // The head is lowered by the same 0.5; its box top of 0.063 is the bed's low height,
            // rounded in output.
            Assert.Contains("Selection boxes of game:bed-wood-head-south at 5, 2, 4: 0,-0.5,0 -> 1,0.063,1", s.Run("boxes 5 2 4"));
            // Two uses of the feet end with the player out of the bed again, judging by the
            // position checked next.
            s.Run("use 5 2 5", "use 5 2 5");
            // 2.0625 = block y 2 + lowered box top 0.0625, so the player stands on the lowered bed
            // rather than at 2.5625.
            Assert.Equal(2.0625, s.Host.Server.Player.Entity.Pos.Y, 3);
        }

        [Fact]
        public void ChunkMeshOfARecessedBlockIsPlacedLowered()
        {
            using var s = new HostSession(Mod);
            CarveHalf(s, "5 1 5", "up");
            // One frame is drawn before the chest exists, so the frame asserted next is the first
            // one after placement.
            s.Run("frame", "give game:chest-east", "click right 5 1 5 up");
            // The chunk mesh height is 1.5 = block y 2 - 0.5.
            Assert.Contains("Block mesh of game:chest-east at 5, 2, 5 placed at height 1.5", s.Run("frame"));
        }

        [Fact]
        public void RecessedGroundStorageStaysWhenANeighbourChanges()
        {
            using var s = new HostSession(Mod);
            CarveHalf(s, "8 1 8", "up");
            // Placing planks at 9 2 8 changes a neighbour of the pile; the pile must survive as
            // groundstorage.
            s.Run("give game:ingot-copper 4", "shift on", "click right 8 1 8 up", "place game:planks-oak 9 2 8");
            Assert.Equal("game:groundstorage", s.Host.Server.World.BlockAccessor.GetBlock(new BlockPos(8, 2, 8)).Code.ToString());
        }

        [Fact]
        public void AnimatedModelOfARecessedObjectIsDrawnLowered()
        {
            using var s = new HostSession(Mod);
            CarveHalf(s, "5 1 5", "up");
            s.Run("give game:quern-granite", "click right 5 1 5 up");
            // The animated quern's model is centred at x + 0.5 and z + 0.5 and lowered to y 1.5,
            // while the renderer stays keyed to 5 1 5.
            Assert.Contains("AnimatableRenderer (Opaque): mesh 48 vertices at 5, 1, 5 (model at 5.5, 1.5, 5.5)", s.Run("frame"));
        }

        [Fact]
        public void BlacklistedBlocksArePlacedTheVanillaWay()
        {
            // A fresh data directory lets a config be written before the host starts, which
            // HostSession(Mod) alone does not offer.
            var data = Path.Combine(Path.GetTempPath(), "cgp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
            // The blacklist entry pattern-matches chest codes for floor placement, so the chest
            // below must ignore the recess.
            File.WriteAllText(Path.Combine(data, "ModConfig", "chiseledgroundplacement.json"), "{ \"Blacklist\": [ \"floor:game:chest*\" ] }");
            var output = new StringWriter();
            // The host is started directly with a StringWriter so all command output collects in
            // one buffer for the assert.
            var host = new global::Host.GameHost(output, data).Start(new[] { Mod });
            try
            {
                host.Execute("give game:chisel-copper");
                host.Execute("place game:rock-granite 5 1 5");
                host.Execute("click right 5 1 5 up");
                host.Execute("toolmode 3");
                // Same carve as CarveHalf, inlined because that helper takes a HostSession.
                foreach (var at in new[] { "0.25 0.25", "0.75 0.25", "0.25 0.75", "0.75 0.75" }) host.Execute("click left 5 1 5 up " + at);
                host.Execute("give game:chest-east");
                host.Execute("click right 5 1 5 up");
                host.Execute("boxes 5 2 5");
                // A full 0..1 box at y 2 shows that the chest was placed without any offset.
                Assert.Contains("Selection boxes of game:chest-east at 5, 2, 5: 0,0,0 -> 1,1,1", output.ToString());
            }
            finally { host.Stop(); }
        }

        [Fact]
        public void RecessedPlacementIsKeptAcrossARestart()
        {
            // Both sessions share one directory, so the second one loads the world saved by the
            // first.
            var data = Directory.CreateTempSubdirectory();
            using (var s = new HostSession(data, Mod))
            {
                CarveHalf(s, "5 1 5", "up");
                CarveHalf(s, "8 1 8", "up");
                // "quit" ends the first session so that its world is on disk before the second one
                // opens.
                s.Run("give game:chest-east", "click right 5 1 5 up", "give game:ingot-copper 4", "shift on", "click right 8 1 8 up", "quit");
            }
            using var again = new HostSession(data, Mod);
            Assert.Contains("Selection boxes of game:chest-east at 5, 2, 5: 0,-0.5,0 -> 1,0.5,1", again.Run("boxes 5 2 5"));
            // The support's "above" box is present again after loading, so records load back from
            // chunk data.
            Assert.Contains("(chiseledgroundplacement:above:0)", again.Run("boxes 5 1 5"));
        }
    }
}
