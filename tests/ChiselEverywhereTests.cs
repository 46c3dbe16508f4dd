/*
 * Tests of a mod that lays chiseled overlays over ordinary blocks, driven by a chisel whose item
 * attribute switches overlay mode. Each test starts a hosted session, clicks, presses keys and
 * runs dot commands, and then checks the output as well as the mod's own state. The client's
 * overlay table and the server's collision table are private, so they are reached by reflection
 * under fixed field names. Start leaves a chiseled granite block to copy from and a plank block to
 * paste onto. Pause keeps two clicks of the same button from being merged by the mod.
 */
using System.Collections;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Tests
{
    public class ChiselEverywhereTests
    {
        /// <summary>
        /// Mod name given to HostSession, and the assembly name that Type.GetType loads from.
        /// </summary>
        const string Mod = "026_ChiselEverywhere";

        /// <summary>An overlay-mode chisel in hand, granite turned into a chiseled block at 3 1 3, planks at 6 1 3.</summary>
        static HostSession Start()
        {
            // The first craft turns on overlay mode for the chisel; the right-click on the top of
            // the granite makes it a chiseled block. The caller disposes the session.
            var s = new HostSession(Mod);
            s.Run("give game:chisel-copper", "craft", "place game:rock-granite 3 1 3", "place game:planks-oak 6 1 3", "click right 3 1 3 up");
            return s;
        }

        static IDictionary ClientOverlays(HostSession s)
        {
            // Reads the public ClientOverlays field of the client mod system by name, so renaming
            // that field breaks these tests; its keys are block positions.
            var system = s.Host.Client.ModLoaderImpl.GetModSystem("ChiselEverywhere.ChiselEverywhereModSystem");
            return (IDictionary)system.GetType().GetField("ClientOverlays").GetValue(system);
        }

        static void Pause() => Thread.Sleep(260); // the mod ignores a second click of a button within 250 ms

        [Fact]
        public void CraftingTogglesOverlayMode()
        {
            using var s = new HostSession(Mod);
            Assert.Contains("1x game:item-chisel-copper", s.Run("give game:chisel-copper", "inv"));
            // The first craft marks the chisel [CE] and sets ceenabled true; the second takes the
            // attribute away entirely rather than setting it false.
            Assert.Contains("1x [CE] game:item-chisel-copper", s.Run("craft", "inv"));
            Assert.True(s.Host.Server.Player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.GetBool("ceenabled"));
            s.Run("craft");
            Assert.False(s.Host.Server.Player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.HasAttribute("ceenabled"));
        }

        [Fact]
        public void CopyAChiseledShapeAndPasteItForItsMaterial()
        {
            using var s = Start();
            Assert.Contains("Copied chiseled shape (1 cuboids)", s.Run("key chiseleverywhere_copy"));
            // A sneaking right-click on the planks pastes, but needs one granite block in the
            // inventory for the copied shape's material.
            Assert.Contains("[error] Missing material blocks: game:rock-granite", s.Run("shift on", "click right 6 1 3 up"));
            var backpack = s.Host.Server.Player.InventoryManager.GetOwnInventory("backpack");
            // Two granite blocks are put straight into backpack slot 0, not the hotbar, and the
            // paste still finds them.
            backpack[0].Itemstack = new ItemStack(s.Host.Server.World.GetBlock(new AssetLocation("game:rock-granite")), 2);
            Pause();
            Assert.Contains("pasted overlay at 6, 1, 3 (1 cuboids)", s.Run("click right 6 1 3 up"));
            // The paste used one of the two blocks.
            Assert.Equal(1, backpack[0].StackSize);
            Assert.True(ClientOverlays(s).Contains(new BlockPos(6, 1, 3)));
            Assert.Contains("Copied overlay (1 cuboids)", s.Run("look 6 1 3", "key chiseleverywhere_copy"));
        }

        [Fact]
        public void PastingOnACarveTargetIsLeftToTheChisel()
        {
            using var s = Start();
            s.Run("key chiseleverywhere_copy", "place game:rock-granite 8 1 3", "shift on");
            // Granite can be carved by the chisel itself, so the click is left to the item, which
            // turns it into a chiseled block rather than an overlay.
            var output = s.Run("click right 8 1 3 up");
            Assert.DoesNotContain("taken by input handler", output);
            Assert.Contains("taken by item", output);
            Assert.Equal("game:chiseledblock", s.Host.Server.World.BlockAccessor.GetBlock(new BlockPos(8, 1, 3)).Code.ToString());
        }

        [Fact]
        public void TestStampAndClear()
        {
            using var s = Start();
            // .chiseltest stamps the copied shape for a creative player standing near the planks;
            // stamping drops the chunk's rooms so they are worked out again.
            var stamped = s.Run("gamemode creative", "pos 6.5 1 1.5", "look 6 1 3", ".chiseltest");
            Assert.Contains("stamped overlay at 6, 1, 3 material=game:rock-granite", stamped);
            Assert.Contains("Rooms of chunk 0, 0, 0 dropped (MarkedDirty)", stamped);
            Assert.Single(ClientOverlays(s));
            Assert.Contains("cleared overlay at 6, 1, 3", s.Run(".chiseltest clear"));
            Assert.Empty(ClientOverlays(s));
            // Once glass has been given, a new stamp takes glass as its material.
            Assert.Contains("stamped overlay at 6, 1, 3 material=game:glass-plain", s.Run("give game:glass-plain", ".chiseltest"));
        }

        [Fact]
        public void TheServerStampsOnlyForACreativePlayerInReach()
        {
            using var s = Start();
            // The first try fails on game mode; the second is creative but stands at 0.5, 0.5, out
            // of reach.
            Assert.DoesNotContain("stamped overlay", s.Run("pos 6.5 1 1.5", "look 6 1 3", ".chiseltest"));
            Assert.DoesNotContain("stamped overlay", s.Run("gamemode creative", "pos 0.5 1 0.5", "look 6 1 3", ".chiseltest"));
            Assert.Empty(ClientOverlays(s));
        }

        [Fact]
        public void SneakLeftClickClearsTheOverlay()
        {
            using var s = Start();
            s.Run("gamemode creative", "pos 6.5 1 1.5", "look 6 1 3", ".chiseltest", "shift on");
            Assert.Contains("cleared overlay at 6, 1, 3", s.Run("click left 6 1 3 up"));
            Assert.Empty(ClientOverlays(s));
        }

        [Fact]
        public void CarveAndAddVoxelsWithTheToolModeSize()
        {
            using var s = Start();
            s.Run("gamemode creative", "pos 6.5 1 1.5", "look 6 1 3", ".chiseltest");
            // Vertex counts after each step: 48 after the stamp, 144 after a left click carves, 72
            // after a right click at mode 1, which is 2size in the mode list.
            Assert.Contains("mesh 48 vertices at 6, 1, 3", s.Run("frame"));
            Assert.Contains("Tool modes: 1size, 2size, 4size, 8size", s.Run("toolmode"));
            s.Run("click left 6 1 3 up");
            Assert.Contains("mesh 144 vertices at 6, 1, 3", s.Run("frame"));
            Pause();
            s.Run("toolmode 1", "click right 6 1 3 up");
            Assert.Contains("mesh 72 vertices at 6, 1, 3", s.Run("frame"));
        }

        [Fact]
        public void CarvingTheLastVoxelDeletesTheOverlay()
        {
            using var s = Start();
            // The granite block is cut down to a single 8 by 8 by 8 voxel cuboid, so the copied
            // shape is that one cuboid.
            var be = s.Host.Server.World.BlockAccessor.GetBlockEntity<BlockEntityMicroBlock>(new BlockPos(3, 1, 3));
            be.VoxelCuboids = new List<uint> { BlockEntityMicroBlock.ToUint(8, 0, 0, 16, 8, 8, 0) };
            be.MarkDirty(true);
            // Creative is set on the server player directly instead of by command.
            s.Host.Server.Player.WorldData.CurrentGameMode = EnumGameMode.Creative;
            // Mode 3 is 8size, so one carve removes the whole 8-voxel cuboid.
            s.Run("look 3 1 3", "key chiseleverywhere_copy", "shift on", "click right 6 1 3 up", "shift off", "toolmode 3");
            Assert.Single(ClientOverlays(s));
            Assert.Contains("carved away last voxel at 6, 1, 3", s.Run("click left 6 1 3 up"));
            Assert.Empty(ClientOverlays(s));
        }

        [Fact]
        public void AimAndDebugCommandsReport()
        {
            using var s = Start();
            s.Run("gamemode creative", "pos 6.5 1 1.5", "look 6 1 3", ".chiseltest", "click left 6 1 3 north");
            Assert.Contains("aim overlays=1 sel=6, 1, 3 face=north", s.Run(".chiselaim"));
            Assert.Contains("Chisel Everywhere debug ON", s.Run(".chiseldebug on"));
            Assert.Contains("debug off", s.Run(".chiseldebug off").ToLowerInvariant());
        }

        [Fact]
        public void OverlaysAreSolidAndSealRooms()
        {
            using var s = Start();
            var pos = new BlockPos(6, 1, 3);
            var planks = s.Host.Server.World.BlockAccessor.GetBlock(pos);
            // Without an overlay the planks give one collision box and heat retention 1; with one,
            // 3 boxes, heat retention -1 and sound retention 10. Air has no collision boxes.
            Assert.Single(planks.GetCollisionBoxes(s.Host.Server.World.BlockAccessor, pos));
            Assert.Equal(1, planks.GetRetention(pos, BlockFacing.UP, EnumRetentionType.Heat));
            s.Run("gamemode creative", "pos 6.5 1 1.5", "look 6 1 3", ".chiseltest");
            Assert.Equal(3, planks.GetCollisionBoxes(s.Host.Server.World.BlockAccessor, pos).Length);
            Assert.Equal(-1, planks.GetRetention(pos, BlockFacing.UP, EnumRetentionType.Heat));
            Assert.Equal(10, planks.GetRetention(pos, BlockFacing.UP, EnumRetentionType.Sound));
            var air = s.Host.Server.World.BlockAccessor.GetBlock(new BlockPos(9, 1, 9));
            Assert.Null(air.GetCollisionBoxes(s.Host.Server.World.BlockAccessor, new BlockPos(9, 1, 9)));
        }

        [Fact]
        public void OverlaysAreKeptInChunkDataAndReachANewlyLoadedClient()
        {
            using var s = Start();
            s.Run("gamemode creative", "pos 6.5 1 1.5", "look 6 1 3", ".chiseltest");
            // The overlay is stored on the chunk as mod data under "chiseleverywhere"; after the
            // client table is cleared, reloading the column brings it back from there.
            Assert.NotNull(s.Host.Server.World.BlockAccessor.GetChunk(0, 0, 0).GetModdata("chiseleverywhere"));
            ClientOverlays(s).Clear();
            s.Run("chunk load 0 0");
            Assert.True(ClientOverlays(s).Contains(new BlockPos(6, 1, 3)));
        }

        [Fact]
        public void ServerCollisionTableFollowsChunkColumns()
        {
            using var s = Start();
            s.Run("gamemode creative", "pos 6.5 1 1.5", "look 6 1 3", ".chiseltest");
            // Static non-public field "server" of OverlayCollision, read by reflection; it holds
            // one entry after the stamp, is emptied when the chunk unloads and is filled again on
            // load.
            var table = Type.GetType("ChiselEverywhere.OverlayCollision, 026_ChiselEverywhere")
                .GetField("server", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            Assert.Single((IDictionary)table.GetValue(null));
            s.Run("chunk unload 0 0 0");
            Assert.Empty((IDictionary)table.GetValue(null));
            s.Run("chunk load 0 0");
            Assert.Single((IDictionary)table.GetValue(null));
        }

        [Fact]
        public void OverlaysAreKeptAcrossARestart()
        {
            var data = Directory.CreateTempSubdirectory();
            // The first session quits in its shared data folder; the second one must load the
            // overlay from the save and draw it in the opaque pass.
            using (var s = new HostSession(data, Mod))
                s.Run("give game:chisel-copper", "craft", "place game:planks-oak 6 1 3", "gamemode creative", "pos 6.5 1 1.5", "look 6 1 3", ".chiseltest", "quit");
            using var again = new HostSession(data, Mod);
            Assert.True(ClientOverlays(again).Contains(new BlockPos(6, 1, 3)));
            Assert.Contains("ChiselOverlayRenderer (Opaque): mesh 48 vertices at 6, 1, 3", again.Run("frame"));
        }

        [Fact]
        public void AClickOnASideFaceAimsAtTheOverlay()
        {
            using var s = Start();
            s.Run("gamemode creative", "pos 6.5 1 1.5", "look 6 1 3", ".chiseltest");
            // A left click on the north face, at face point 0.5, 0.1, is taken as aimed at the
            // overlay.
            Assert.Contains("aim=hit pos=6, 1, 3", s.Run("click left 6 1 3 north 0.5 0.1", ".chiselaim"));
        }

        [Fact]
        public void TheAimRayStartsAtTheEyesOfThePlayerWhereHeStandsNow()
        {
            using var s = Start();
            // Standing at x 9 with eyes at 9, 2.6, 3.5 and aiming at 6.5, 1.1, 3.5 gives a step of
            // -2.5, -1.5, 0 with length about 2.915, so the direction is -0.857, -0.514, 0.
            // Standing at x 4 gives +0.857. The ray starts where the player stands now, not where
            // he stood when stamping.
            s.Run("gamemode creative", "pos 6.5 1 1.5", "look 6 1 3", ".chiseltest", "pos 9 1 3.5 90 0", "aim 6.5 1.1 3.5");
            Assert.Contains("cam[snap]=9,2.6,3.5 dir=-0.857,-0.514,-0 aim=hit pos=6, 1, 3 hit=10, 2, 7", s.Run(".chiselaim"));
            s.Run("pos 4 1 3.5 -90 0", "aim 6.5 1.1 3.5");
            Assert.Contains("cam[snap]=4,2.6,3.5 dir=0.857,-0.514,-0 aim=hit pos=6, 1, 3 hit=5, 2, 7", s.Run(".chiselaim"));
        }
    }
}
