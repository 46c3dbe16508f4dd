/*
 * Checks a mechanical panning machine mod through console commands and direct reads of server and
 * client state. Setup places a chest, water and the machine, which turns to face west so the chest
 * at 4 1 3 lies in front. Input goes in through the top block at 5 2 3; the machine at 5 1 3 is
 * powered and time ticked, and results land in the chest or wait inside the machine. Other tests
 * cover the config file and its sharing through the world config, placement and gear rules,
 * rendering and saving across a restart.
 */
using Host;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;
using Xunit;

namespace Tests
{
    public class PanningMachineTests
    {
        const string Mod = "033_PanningMachine";
        /// <summary>
        /// Lower block; the top part sits one block above and points back to it as its principal.
        /// </summary>
        static readonly BlockPos Machine = new BlockPos(5, 1, 3);
        static readonly BlockPos Chest = new BlockPos(4, 1, 3);

        /// <summary>A chest, water beside, and the machine between them; it faces the player, west, so the chest is in front.</summary>
        static readonly string[] Setup = { "place game:chest 4 1 3", "place game:water-still-7 5 1 4", "place panningmachine:panningmachine-north 5 1 3" };

        /// <summary>
        /// Only occupied slots, so counts and code checks ignore empty ones.
        /// </summary>
        static ItemSlot[] ChestSlots(HostSession s) => s.Host.Server.World.BlockAccessor.GetBlockEntity<BlockEntityContainer>(Chest).Inventory.Where(slot => !slot.Empty).ToArray();

        static int Count(IEnumerable<ItemSlot> slots) => slots.Sum(slot => slot.StackSize);

        [Fact]
        public void ConfigIsWrittenAndSharedThroughTheWorldConfig()
        {
            using var s = new HostSession(Mod);
            var config = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(s.Host.DataPath, "ModConfig", "PanningMachineConfigData.json")));
            Assert.Equal(6, (int)config["MaxPanningProcesses"]);
            Assert.Equal(0.085f, (float)config["MechanicalResistance"]);
            // Config values are mirrored into the world config under panningmachine: keys, which
            // the client reads.
            Assert.Equal(6, s.Host.Client.World.Config.GetInt("panningmachine:maxPanningProcesses"));
            Assert.True(s.Host.Client.World.Config.GetBool("panningmachine:requiresWater"));
        }

        [Fact]
        public void PlacingBuildsTheMachineFacingThePlayerWithItsTopAbove()
        {
            using var s = new HostSession(Mod);
            s.Run(Setup);
            // The -north variant asked for becomes -west, facing the player.
            Assert.Equal("panningmachine:panningmachine-west", s.Host.Server.World.BlockAccessor.GetBlock(Machine).Code.ToString());
            var top = s.Host.Server.World.BlockAccessor.GetBlockEntity<BEMPMultiblock>(Machine.UpCopy());
            Assert.Equal(Machine, top.Principal);
            // With a chest at 8 3 8 above the spot, placing the machine at 8 1 8 is refused.
            Assert.Contains("[error] Cannot place panningmachine:panningmachine-north", s.Run("place game:chest 8 3 8", "place panningmachine:panningmachine-north 8 1 8"));
        }

        [Fact]
        public void MachineNextToAGearTurnsItsConnectorToIt()
        {
            using var s = new HostSession(Mod);
            // A gear to the east keeps the -north variant instead of the -west one Setup gets.
            s.Run("place game:angledgears-w 6 1 3", "place panningmachine:panningmachine-north 5 1 3");
            Assert.Equal("panningmachine:panningmachine-north", s.Host.Server.World.BlockAccessor.GetBlock(Machine).Code.ToString());
        }

        [Fact]
        public void GearDanglingInFrontOfTheMachineBreaks()
        {
            using var s = new HostSession(Mod);
            s.Run("place panningmachine:panningmachine-north 5 1 3");
            // An angled gear placed in front of the machine is dropped as an item, leaving the
            // spot empty (block ID 0).
            Assert.Contains("Dropped 1x Angled gears at 4, 1, 3", s.Run("place game:angledgears-e 4 1 3"));
            Assert.Equal(0, s.Host.Server.World.BlockAccessor.GetBlockId(Chest));
        }

        [Fact]
        public void HandFeedsPannableStacksAndTakesThemBack()
        {
            using var s = new HostSession(Mod);
            s.Run(Setup);
            Assert.Contains("Input: 4 x Sand (granite)", s.Run("give game:sand-granite 4", "use 5 2 3", "block 5 1 3"));
            // The top takes pannable stacks only; the stick stays out of the input.
            Assert.DoesNotContain("Stick", s.Run("give game:stick", "use 5 2 3", "block 5 1 3"));
            // The stick went to slot 1, so slot 2 is empty; an empty-handed use takes the 4 sand
            // back into hotbar index 1.
            s.Run("slot 2", "use 5 2 3");
            Assert.Equal(4, s.Host.Server.Player.InventoryManager.GetHotbarInventory()[1].StackSize);
            Assert.Contains("Nothing", s.Run("block 5 1 3"));
        }

        [Fact]
        public void PoweredMachinePansIntoTheChestInFront()
        {
            using var s = new HostSession(Mod);
            // Setup plus one sand fed and full power; 45 ticks is enough for the whole job.
            s.Run(Setup.Concat(new[] { "give game:sand-granite", "use 5 2 3", "power 5 1 3 1" }).ToArray());
            s.Run("tick 45");
            var slots = ChestSlots(s);
            // One sand gives six items, one per process; the configured test gives 2 sand × 2
            // processes = 4.
            Assert.Equal(6, Count(slots));
            Assert.All(slots, slot => Assert.Contains(slot.Itemstack.Collectible.Code.Path, new[] { "nugget-nativecopper", "stone-granite" }));
            Assert.Contains("Nothing", s.Run("block 5 1 3"));
            Assert.Contains(s.Host.Effects, e => e.StartsWith("server sound game:sounds/player/panning.ogg"));
        }

        [Fact]
        public void WithoutPowerNothingIsPannedAndFastNetworksAreSlowed()
        {
            using var s = new HostSession(Mod);
            s.Run(Setup.Concat(new[] { "give game:sand-granite", "use 5 2 3" }).ToArray());
            Assert.Contains("Input: 1 x Sand (granite)", s.Run("tick 60", "block 5 1 3"));
            // Speed 1 is slowed to 0.625, while 0.5 passes unchanged.
            Assert.Contains("turns at speed 0.625", s.Run("power 5 1 3 1"));
            Assert.Contains("turns at speed 0.5", s.Run("power 5 1 3 0.5"));
            // At zero power the input still sits there after 60 ticks.
            Assert.Contains("Input: 1 x Sand (granite)", s.Run("power 5 1 3 0", "tick 60", "block 5 1 3"));
        }

        [Fact]
        public void DryMachineWaitsForWater()
        {
            using var s = new HostSession(Mod);
            // No water is placed, so the powered machine holds its input.
            s.Run("place game:chest 4 1 3", "place panningmachine:panningmachine-north 5 1 3", "give game:sand-granite", "use 5 2 3", "power 5 1 3 1", "tick 30");
            var info = s.Run("block 5 1 3");
            Assert.Contains("Input: 1 x Sand (granite)", info);
            Assert.Contains("Water: required", info);
            // Water on the other side, at 5 1 2, is enough to start.
            Assert.Contains("Panning: 1 x Sand (granite)", s.Run("place game:water-still-7 5 1 2", "tick 15", "block 5 1 3"));
        }

        [Fact]
        public void ItemsLandingOnTheTopAreTakenIn()
        {
            using var s = new HostSession(Mod);
            s.Run(Setup);
            // Items tossed from above at 5 5 3 fall onto the top; pannable gravel is taken in, a
            // stick stays lying there.
            Assert.Contains("landed on panningmachine:panningmachinetop and was taken in", s.Run("give game:gravel-granite 3", "toss 5 5 3 3"));
            Assert.Contains("Input: 3 x Gravel (granite)", s.Run("block 5 1 3"));
            Assert.Contains("1x Stick lies on panningmachine:panningmachinetop", s.Run("give game:stick", "toss 5 5 3"));
        }

        [Fact]
        public void WithoutAContainerTheResultWaitsInTheMachine()
        {
            using var s = new HostSession(Mod);
            // No chest: after 45 ticks the first result sits in Output and panning is still at
            // process 1 of 6, where a chest lets the same ticks finish all six.
            s.Run("place game:water-still-7 5 1 4", "place panningmachine:panningmachine-north 5 1 3", "give game:sand-granite", "use 5 2 3", "power 5 1 3 1", "tick 45");
            var info = s.Run("block 5 1 3");
            Assert.Contains("Panning: 1 x Sand (granite) (1/6 processes)", info);
            Assert.Contains("Output: 1 x ", info);
        }

        [Fact]
        public void FrameDrawsTheMachineTurnedToItsFacing()
        {
            using var s = new HostSession(Mod);
            s.Run(Setup);
            var frame = s.Run("frame");
            // The mesh is built for the turned variant and spans 1.75 blocks high across both
            // block spaces.
            Assert.Contains("Mesh panningmachine:panningmachine-west at 5, 1, 3: 72 vertices, y 0..1.75", frame);
            Assert.Contains("client shape panningmachine:panningmachine-west elements frame+pan+hopper", frame);
        }

        [Fact]
        public void ClientCopyReadsBackTheSavedInventories()
        {
            using var s = new HostSession(Mod);
            // 15 ticks starts one of three sand; the client's block info shows the split across
            // input and panning slots.
            s.Run(Setup.Concat(new[] { "give game:sand-granite 3", "use 5 2 3", "power 5 1 3 1", "tick 15" }).ToArray());
            var info = s.Run("block 5 1 3");
            Assert.Contains("Input: 2 x Sand (granite)", info);
            Assert.Contains("Panning: 1 x Sand (granite) (1/6 processes)", info);
        }

        [Fact]
        public void BreakingTheTopBreaksTheMachineAndDropsItsInput()
        {
            using var s = new HostSession(Mod);
            // Breaking the top, not the lower block, removes both and drops the input along with
            // the machine.
            var output = s.Run(Setup.Concat(new[] { "give game:sand-granite 2", "use 5 2 3", "break 5 2 3" }).ToArray());
            Assert.Contains("Dropped 2x Sand (granite)", output);
            Assert.Contains("Dropped 1x Panning machine", output);
            Assert.Equal(0, s.Host.Server.World.BlockAccessor.GetBlockId(Machine));
            Assert.Equal(0, s.Host.Server.World.BlockAccessor.GetBlockId(Machine.UpCopy()));
        }

        [Fact]
        public void ConfiguredProcessCountAndWaterRuleApply()
        {
            // Uses GameHost directly with its log written to a StringWriter, so lines run through
            // Execute and the host is stopped in finally.
            var data = Path.Combine(Path.GetTempPath(), "vshost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
            // Two processes per stack and no water needed; no water is placed below.
            File.WriteAllText(Path.Combine(data, "ModConfig", "PanningMachineConfigData.json"), "{ \"MaxPanningProcesses\": 2, \"RequiresWater\": false }");
            var host = new GameHost(new StringWriter(), data).Start(new[] { Mod });
            try
            {
                foreach (var line in new[] { "place game:chest 4 1 3", "place panningmachine:panningmachine-north 5 1 3", "give game:sand-granite 2", "use 5 2 3", "power 5 1 3 1", "tick 45" }) host.Execute(line);
                var chest = host.Server.World.BlockAccessor.GetBlockEntity<BlockEntityContainer>(Chest).Inventory;
                // 2 sand × 2 processes = 4 items in the chest.
                Assert.Equal(4, chest.Sum(slot => slot.StackSize));
            }
            finally { host.Stop(); }
        }

        [Fact]
        public void MachineKeepsItsInputPanningAndOutputAcrossARestart()
        {
            var data = Directory.CreateTempSubdirectory();
            // quit ends the first session so its world is saved before the second loads the same
            // data folder.
            using (var s = new HostSession(data, Mod))
                s.Run("place game:water-still-7 5 1 4", "place panningmachine:panningmachine-north 5 1 3", "give game:sand-granite 3", "use 5 2 3", "power 5 1 3 1", "tick 45", "quit");
            using var again = new HostSession(data, Mod);
            var info = again.Run("block 5 1 3");
            Assert.Contains("Input: 2 x Sand (granite)", info);
            Assert.Contains("Panning: 1 x Sand (granite) (1/6 processes)", info);
            Assert.Contains("Output: 1 x ", info);
        }
    }
}
