/*
 * Checks a crucible furnace mod through the whole steel chain. A fired crucible on ground storage
 * is filled with metal and flux, turning it into an assembly, and a lid then seals it. Coke added
 * to sealed crucibles inside a refractory brick shell builds the furnace, a torch ignites it, and
 * it fires for four in-game hours. Collecting at the end returns hot steel crucibles. The helpers
 * return command arrays that are meant to run in order: Shell, then SealedCrucibleAt, then
 * LoadedFurnace, then LitFurnace, each building on the one before. The asserts read block info
 * text, the host's effect log, inventories, and fields of block entities on both the server and
 * the client.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Tests
{
    public class CrucibleFurnaceTests
    {
        /// <summary>
        /// Mod folder name passed to each HostSession these tests open.
        /// </summary>
        const string Mod = "014_CrucibleFurnace";

        /// <summary>The 3x3x3 shell around 5 1 5: refractory bricks, the grating below the centre, the door above it.</summary>
        static IEnumerable<string> Shell()
        {
            // Every layer y 0..2 gets the eight bricks around column x 5, z 5, which is 24 bricks.
            // The centre column is left for the grating, the crucible and the door.
            for (int y = 0; y <= 2; y++)
                for (int x = 4; x <= 6; x++)
                    for (int z = 4; z <= 6; z++)
                        if (x != 5 || z != 5) yield return $"place game:refractorybricks-fire {x} {y} {z}";
            yield return "place game:refractorybrickgrating-fire 5 0 5";
            yield return "place cruciblefurnace:cruciblefurnacedoor-closed 5 2 5";
        }

        /// <summary>A crucible set down, filled with six steel ingots and sealed with a lid.</summary>
        static string[] SealedCrucibleAt(string pos) => new[]
        {
            "place game:groundstorage " + pos, "give game:crucible-fire-fired", "use " + pos,
            "give game:ingot-steel 6", "use " + pos, "shift on", "use " + pos, "shift off",
            "give cruciblefurnace:cruciblelid", "use " + pos
        };

        /// <summary>
        /// Four shift uses at 2 coke each fill the furnace to 8 of 8.
        /// </summary>
        static string[] LoadedFurnace() => Shell().Concat(SealedCrucibleAt("5 1 5"))
            .Concat(new[] { "give game:coke 8", "shift on", "use 5 1 5", "use 5 1 5", "use 5 1 5", "use 5 1 5", "shift off" }).ToArray();

        /// <summary>
        /// A shift use with a lit torch on the door at 5 2 5 ignites the furnace.
        /// </summary>
        static string[] LitFurnace() => LoadedFurnace().Concat(new[] { "give game:torch-lit", "shift on", "use 5 2 5", "shift off" }).ToArray();

        /// <summary>
        /// Centre of the shell, where the crucible and later the furnace block stand.
        /// </summary>
        static readonly BlockPos Centre = new BlockPos(5, 1, 5);

        static BlockEntityGroundStorage Storage(HostSession s, BlockPos pos) => s.Host.Server.World.BlockAccessor.GetBlockEntity<BlockEntityGroundStorage>(pos);

        static ItemSlot Hotbar(HostSession s, int slot) => s.Host.Server.Player.InventoryManager.GetHotbarInventory()[slot];

        [Fact]
        public void MetalOnAFiredCrucibleStartsAnAssembly()
        {
            using var s = new HostSession(Mod);
            var info = s.Run("place game:groundstorage 10 1 10", "give game:crucible-fire-fired", "use 10 1 10", "give game:metalbit-steel 3", "use 10 1 10", "block 10 1 10");
            Assert.Contains("Block cruciblefurnace:crucibleassembly at 10, 1, 10", info);
            // One metal bit adds 5 units, and the other two bits stay in hand.
            Assert.Contains("5 units of Steel", info);
            Assert.Equal(2, Hotbar(s, 0).StackSize);
        }

        [Fact]
        public void MetalIsAddedOneOrFiveAtATimeUpToSixHundredUnits()
        {
            using var s = new HostSession(Mod);
            s.Run("place game:groundstorage 10 1 10", "give game:crucible-fire-fired", "use 10 1 10", "give game:ingot-steel 9", "use 10 1 10", "shift on", "use 10 1 10", "use 10 1 10");
            // 1 + 5 = 6 ingots reach 600; the second shift use takes nothing more, leaving 9 - 6 =
            // 3.
            Assert.Contains("600 units of Steel", s.Run("block 10 1 10"));
            Assert.Equal(3, Hotbar(s, 0).StackSize);
            Assert.DoesNotContain("Add steel", s.Run("block 10 1 10"));
            // The sound plays at the block's horizontal centre, 10.5, 10.5.
            Assert.Contains(s.Host.Effects, e => e == "server sound game:sounds/block/loosestone at 10.5, 1, 10.5");
        }

        [Fact]
        public void BlisterSteelTakesOneKindOfFlux()
        {
            using var s = new HostSession(Mod);
            s.Run("place game:groundstorage 10 1 10", "give game:crucible-fire-fired", "use 10 1 10", "give game:ingot-blistersteel", "use 10 1 10");
            // Blister steel needs flux, chosen from three kinds with a different amount of each.
            Assert.Contains("Needs flux: 1 borax, 3 crushed quartz, or 6 lime", s.Run("block 10 1 10"));
            // Lime is offered after crushed quartz has already been added, and only quartz is
            // counted.
            var info = s.Run("give game:crushed-quartz 5", "use 10 1 10", "give game:lime 6", "use 10 1 10", "give game:crushed-quartz 5", "shift on", "use 10 1 10", "block 10 1 10");
            Assert.Contains("3/3 Crushed quartz", info);
            // Once the flux reaches 3 of 3, the assembly can be sealed.
            Assert.Contains("Ready to seal with a crucible lid", info);
            Assert.Equal(3, Hotbar(s, 0).StackSize);
        }

        [Fact]
        public void LidSealsTheAssemblyIntoASealedCrucibleOnTheGround()
        {
            using var s = new HostSession(Mod);
            s.Run(SealedCrucibleAt("10 1 10"));
            var storage = Storage(s, new BlockPos(10, 1, 10));
            // The lid turns the assembly into a sealed crucible item that keeps its 600 units
            // under the steelUnits attribute.
            Assert.Equal("cruciblefurnace:cruciblesealed-fire-fired", storage.Inventory[0].Itemstack.Collectible.Code.ToString());
            Assert.Equal(600, storage.Inventory[0].Itemstack.Attributes.GetInt("steelUnits"));
            // The sealed crucible sits alone in the centre layout of the ground storage.
            Assert.Equal(EnumGroundStorageLayout.SingleCenter, storage.StorageProps.Layout);
            var info = s.Run("block 10 1 10");
            Assert.Contains("1x Sealed Crucible (600 units of Steel)", info);
            Assert.Contains("600 units of Steel sealed inside", info);
            Assert.True(Hotbar(s, 0).Empty);
        }

        [Fact]
        public void ShiftCokeOnSealedCruciblesInsideTheShellBuildsTheFurnace()
        {
            using var s = new HostSession(Mod);
            s.Run(Shell().Concat(SealedCrucibleAt("5 1 5")).ToArray());
            var info = s.Run("give game:coke 3", "shift on", "use 5 1 5", "block 5 1 5");
            // Coke replaces the ground storage with the furnace block at the centre.
            Assert.Contains("Block cruciblefurnace:cruciblefurnaceblock at 5, 1, 5", info);
            Assert.Contains("1x Sealed Crucible", info);
            // One shift use takes 2 of the 3 coke, which leaves 1 in hand.
            Assert.Contains("Coke: 2 / 8", info);
            Assert.Equal(1, Hotbar(s, 0).StackSize);
        }

        [Fact]
        public void FurnaceNeedsTheWholeShellAndOnlySealedCrucibles()
        {
            using var s = new HostSession(Mod);
            s.Run(SealedCrucibleAt("10 1 10"));
            // Without the shell, coke is refused with an error.
            Assert.Contains("[error] The crucible furnace multiblock structure is not complete.", s.Run("give game:coke 2", "shift on", "use 10 1 10"));
            s.Run("shift off", "slot 3", "use 10 1 10", "place game:groundstorage 12 1 12", "give game:crucible-fire-fired", "use 12 1 12", "slot 2", "use 12 1 12");
            // The second ground storage holds two items, one of them an unsealed crucible.
            Assert.Equal(2, Storage(s, new BlockPos(12, 1, 12)).Inventory.Count(slot => !slot.Empty));
            Assert.Contains("[error] Can only be fired with sealed crucibles.", s.Run("slot 1", "shift on", "use 12 1 12"));
            // The refusal leaves the ground storage in place and does not turn it into a furnace.
            Assert.Equal("game:groundstorage", s.Host.Server.World.BlockAccessor.GetBlock(new BlockPos(12, 1, 12)).Code.ToString());
            // The 2 coke are still in hand after both refusals.
            Assert.Equal(2, Hotbar(s, 0).StackSize);
        }

        [Fact]
        public void CokeIsAddedTwoAtATimeUpToEight()
        {
            using var s = new HostSession(Mod);
            s.Run(LoadedFurnace());
            var info = s.Run("give game:coke 2", "shift on", "use 5 1 5", "block 5 1 5");
            // Coke is already at 8 of 8, so the 2 extra coke stay in hand.
            Assert.Contains("Coke: 8 / 8", info);
            Assert.Contains("Hint: shift + Right click: Ignite with 1x game:torch-lit", info);
            Assert.Equal(2, Hotbar(s, 0).StackSize);
            // Four sounds, one for each shift use in LoadedFurnace; the refused extra use makes
            // none.
            Assert.Equal(4, s.Host.Effects.Count(e => e.StartsWith("server sound game:sounds/block/charcoal")));
        }

        [Fact]
        public void TorchOnTheClosedDoorIgnitesTheFurnaceForFourHours()
        {
            using var s = new HostSession(Mod);
            s.Run(LitFurnace());
            Assert.Contains("Firing: 4 hours remaining", s.Run("block 5 1 5"));
            // The door stays closed while it is lit.
            Assert.Equal("cruciblefurnace:cruciblefurnacedoor-closed", s.Host.Server.World.BlockAccessor.GetBlock(new BlockPos(5, 2, 5)).Code.ToString());
        }

        [Fact]
        public void TorchHeldAgainstTheFurnaceForOverFourSecondsIgnitesIt()
        {
            using var s = new HostSession(Mod);
            s.Run(LoadedFurnace());
            // 4 s of holding the torch is not enough, while 4.5 s in total ignites the furnace.
            Assert.DoesNotContain("Firing:", s.Run("give game:torch-lit", "look 5 1 5", "hold 4", "block 5 1 5"));
            Assert.Contains("Firing: 4 hours remaining", s.Run("hold 4.5", "block 5 1 5"));
        }

        [Fact]
        public void LitFurnaceGivesLightUntilTheFiringEnds()
        {
            using var s = new HostSession(Mod);
            s.Run(LitFurnace());
            Assert.Contains("Light: 4,7,14", s.Run("block 5 1 5"));
            // Every "hours" jump in these tests is followed by "tick 1" before a reading is taken.
            Assert.DoesNotContain("Light:", s.Run("hours 4", "tick 1", "block 5 1 5"));
            // The light that is removed is the same triple reported while the furnace was lit.
            Assert.Contains("server light removed 4,7,14 at 5, 1, 5", s.Host.Effects);
        }

        [Fact]
        public void FiringTurnsSealedCruciblesIntoHotSteelCrucibles()
        {
            using var s = new HostSession(Mod);
            s.Run(LitFurnace());
            // Halfway through the firing, 4 - 2 = 2 hours remain.
            Assert.Contains("Firing: 2 hours remaining", s.Run("hours 2", "tick 1", "block 5 1 5"));
            var info = s.Run("hours 2", "tick 1", "block 5 1 5");
            Assert.Contains("1x Steel Crucible", info);
            Assert.Contains("Firing complete! Right-click to collect.", info);
            Assert.Contains(s.Host.Effects, e => e.StartsWith("server sound game:sounds/effect/metalbreak"));
        }

        [Fact]
        public void CollectingGivesTheSteelCruciblesAndClearsTheFurnace()
        {
            using var s = new HostSession(Mod);
            s.Run(LitFurnace());
            s.Run("hours 4", "tick 1", "use 5 1 5");
            var crucible = Hotbar(s, 1).Itemstack;
            Assert.Equal("game:crucible-fire-smelted", crucible.Collectible.Code.ToString());
            Assert.Equal(600, crucible.Attributes.GetInt("units"));
            // The crucible's output attribute holds an ItemStack of steel ingots.
            Assert.Equal("game:ingot-steel", ((ItemStack)crucible.Attributes["output"].GetValue()).Collectible.Code.ToString());
            // The collected crucible comes out hot, at 1650.
            Assert.Equal(1650f, crucible.Collectible.GetTemperature(s.Host.Server.World, crucible));
            // Collecting removes the furnace block and leaves air at the centre.
            Assert.Equal(0, s.Host.Server.World.BlockAccessor.GetBlockId(Centre));
        }

        [Fact]
        public void ShiftLidSealsASmeltedSteelCrucibleInPlace()
        {
            using var s = new HostSession(Mod);
            s.Run(LitFurnace());
            // The collected crucible is in hotbar index 1. "slot 2" selects it, puts it into a new
            // ground storage, and a shift use with the lid seals it.
            s.Run("hours 4", "tick 1", "use 5 1 5", "slot 2", "place game:groundstorage 10 1 10", "use 10 1 10", "give cruciblefurnace:cruciblelid", "shift on", "use 10 1 10");
            var sealedStack = Storage(s, new BlockPos(10, 1, 10)).Inventory[0].Itemstack;
            Assert.Equal("cruciblefurnace:cruciblesealed-fire-fired", sealedStack.Collectible.Code.ToString());
            // The crucible's 600 units carry over into steelUnits on the sealed item.
            Assert.Equal(600, sealedStack.Attributes.GetInt("steelUnits"));
            Assert.True(Hotbar(s, 1).Empty);
        }

        [Fact]
        public void BreakingTheShellWhileFiringPutsTheFireOut()
        {
            using var s = new HostSession(Mod);
            s.Run(LitFurnace());
            var output = s.Run("break 4 1 5", "block 5 1 5");
            // Removing a shell brick during firing puts the fire out.
            Assert.Contains("[server] Debug: [CrucibleFurnace] Extinguished", output);
            Assert.DoesNotContain("Firing:", output);
            // Even 5 hours later the coke is still 8 of 8, so an extinguished furnace does not use
            // it up.
            Assert.Contains("Coke: 8 / 8", s.Run("hours 5", "tick 1", "block 5 1 5"));
        }

        [Fact]
        public void WhileBurningTheClientShowsFireSmokeAndEmberCoke()
        {
            using var s = new HostSession(Mod);
            s.Run(LitFurnace());
            var frame = s.Run("tick 1", "frame");
            Assert.Contains("client sound start game:sounds/environment/fire (loop)", frame);
            Assert.Contains("client particles Quad at", frame);
            // While it burns, all four coke layers use the ember texture.
            Assert.Contains("client shape cruciblefurnace-cokelayers elements cokelayer1+cokelayer2+cokelayer3+cokelayer4 textures coke=game:block/coal/ember,ember=game:block/coal/ember", frame);
            Assert.Contains("playing game:sounds/environment/fire (loop)", frame);
            // The fire sound stops once the firing ends.
            Assert.Contains("client sound stop game:sounds/environment/fire", s.Run("hours 4", "tick 1", "frame"));
        }

        [Fact]
        public void CokeLayersShowTheBuildStage()
        {
            using var s = new HostSession(Mod);
            s.Run(Shell().Concat(SealedCrucibleAt("5 1 5")).ToArray());
            var frame = s.Run("give game:coke 4", "shift on", "use 5 1 5", "use 5 1 5", "frame");
            // 4 coke show two layers with the plain coke texture, so each layer stands for 2 coke.
            Assert.Contains("client shape cruciblefurnace-cokelayers elements cokelayer1+cokelayer2 textures coke=game:item/resource/coke,ember=game:block/coal/ember", frame);
            Assert.Contains("Mesh cruciblefurnace:cruciblefurnaceblock at 5, 1, 5: 24 vertices, y 0..1, rgba 255,255,255,255, 48 vertices, y 0.438..0.688", frame);
        }

        [Fact]
        public void TheFurnaceBlockIsDrawnUnderItsCruciblesAndCoke()
        {
            using var s = new HostSession(Mod);
            s.Run(LoadedFurnace());
            // The regex requires the text "+ block" after the furnace mesh entry.
            Assert.Matches(@"Mesh cruciblefurnace:cruciblefurnaceblock at 5, 1, 5: .* \+ block", s.Run("frame"));
        }

        [Fact]
        public void BrokenAssemblyGivesBackCrucibleMetalAndFlux()
        {
            using var s = new HostSession(Mod);
            s.Run("place game:groundstorage 10 1 10", "give game:crucible-fire-fired", "use 10 1 10", "give game:ingot-blistersteel", "use 10 1 10", "give game:powder-borax", "use 10 1 10");
            var output = s.Run("break 10 1 10");
            Assert.Contains("Dropped 1x Fired crucible", output);
            // The blister steel ingot's 100 units come back as 100 / 5 = 20 bits.
            Assert.Contains("Dropped 20x Blister steel bits", output);
            Assert.Contains("Dropped 1x Borax powder", output);
            // No assembly item drops, only its parts.
            Assert.DoesNotContain("Crucible assembly", output);
        }

        [Fact]
        public void BrokenFurnaceGivesBackCruciblesAndAllCoke()
        {
            using var s = new HostSession(Mod);
            s.Run(LitFurnace());
            var output = s.Run("break 5 1 5");
            Assert.Contains("Dropped 1x Sealed Crucible (600 units of Steel)", output);
            Assert.Contains("Dropped 8x Coke", output);
            Assert.Contains("client sound stop game:sounds/environment/fire", s.Run("frame"));
        }

        [Fact]
        public void ClientCopiesReadBackWhatTheServerSaved()
        {
            using var s = new HostSession(Mod);
            s.Run(LitFurnace());
            // dynamic gives access to the block entity fields without naming their type.
            dynamic server = s.Host.Server.World.BlockAccessor.GetBlockEntity(Centre);
            dynamic client = s.Host.Client.World.BlockAccessor.GetBlockEntity(Centre);
            // The client values read below match the server's, which shows the state reached the
            // client.
            Assert.Equal((int)server.CokeAdded, (int)client.CokeAdded);
            Assert.True((bool)client.Lit);
            Assert.Equal((double)server.BurningUntilTotalHours, (double)client.BurningUntilTotalHours);
            Assert.Equal(600, ((ItemSlot)client.CrucibleInventory[0]).Itemstack.Attributes.GetInt("steelUnits"));
            s.Run("place game:groundstorage 10 1 10", "give game:crucible-fire-fired", "use 10 1 10", "give game:ingot-blistersteel", "use 10 1 10", "give game:lime 2", "use 10 1 10");
            dynamic assembly = s.Host.Client.World.BlockAccessor.GetBlockEntity(new BlockPos(10, 1, 10));
            Assert.Equal("blistersteel", (string)assembly.MetalType);
            Assert.Equal(100, (int)assembly.MetalUnits);
            Assert.Equal("lime", (string)assembly.FluxType);
            // The lime given is 2, but one use adds one, so FluxAmount is 1.
            Assert.Equal(1, (int)assembly.FluxAmount);
        }

        [Fact]
        public void FiringGoesOnAfterARestart()
        {
            var data = Directory.CreateTempSubdirectory();
            // One hour passes before the "quit" command saves the world.
            using (var s = new HostSession(data, Mod)) s.Run(LitFurnace().Append("hours 1").Append("quit").ToArray());
            using var again = new HostSession(data, Mod);
            // After the restart, the firing goes on with 4 - 1 = 3 hours left.
            Assert.Contains("Firing: 3 hours remaining", again.Run("block 5 1 5"));
            Assert.Contains("Firing complete! Right-click to collect.", again.Run("hours 3", "tick 1", "block 5 1 5"));
        }
    }
}
