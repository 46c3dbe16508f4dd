/*
 * Tests run the VSRoofing mod and check how roof pieces are shaped, textured and filled with
 * materials. They read the rendered frame log, the player's inventory and the chisel block entity
 * that stores the roof's materials. Roof pieces are placed first, and "use" with an item in the
 * active slot then applies a material. The frame names the shape chosen for each piece from its
 * neighbours. Because of that, the order of the place, give and use commands is part of every
 * setup.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Tests
{
    public class VSRoofingTests
    {
        const string Mod = "032_VSRoofing";

        [Fact]
        public void PlacedRoofBlocksJoinIntoSlopesEavesRidgesAndCorners()
        {
            using var s = new HostSession(Mod);
            // Four layouts are built: three north-facing pieces in a row along z at x=0, two
            // stacked pieces at x=4, north and south pieces with one piece above at x=8, and a
            // north piece next to an east piece at x=12.
            s.Run("place vsroofing:roof-north 0 1 2", "place vsroofing:roof-north 0 1 1", "place vsroofing:roof-north 0 1 0",
                "place vsroofing:roof-north 4 1 0", "place vsroofing:roof-north 4 2 0",
                "place vsroofing:roof-north 8 1 1", "place vsroofing:roof-south 8 1 -1", "place vsroofing:roof-north 8 2 0",
                "place vsroofing:roof-north 12 1 0", "place vsroofing:roof-east 12 1 -1", "give game:planks-pine 20");
            // Planks are applied only at the listed positions. The pieces at 8 1 1, 8 1 -1 and 12
            // 1 -1 get none and only shape their neighbours. The 20 planks cover all seven uses.
            foreach (var pos in new[] { "0 1 2", "0 1 1", "0 1 0", "4 1 0", "4 2 0", "8 2 0", "12 1 0" }) s.Run("use " + pos);
            var frame = s.Run("frame");
            Assert.Contains("'vsroofing shingles Eave slope 1 Lower': 1 elements", frame);
            Assert.Contains("'vsroofing shingles Normal slope 1 Middle'", frame);
            Assert.Contains("'vsroofing shingles Normal slope 1 Upper'", frame);
            Assert.Contains("'vsroofing shingles Eave slope 4 Lower'", frame);
            Assert.Contains("'vsroofing shingles Normal slope 4 Upper'", frame);
            // The piece above the opposed pair at 8 2 0 becomes a 2-element ridge. The north piece
            // meeting an east piece at 12 1 0 becomes an 8-element outer corner.
            Assert.Contains("'vsroofing shingles Ridge slope 3 Upper': 2 elements", frame);
            Assert.Contains("'vsroofing shingles Eave slope 3 Upper Outer corner': 8 elements", frame);
        }

        [Fact]
        public void RemovingANeighbourJoinsTheRoofAgain()
        {
            using var s = new HostSession(Mod);
            s.Run("place vsroofing:roof-north 0 1 1", "place vsroofing:roof-north 0 1 0", "give game:planks-pine 2", "use 0 1 0");
            // With a neighbour at 0 1 1, the piece at 0 1 0 is a normal slope.
            Assert.Contains("'vsroofing shingles Normal slope 2 Upper'", s.Run("frame"));
            s.Run("break 0 1 1");
            // Breaking the neighbour reshapes the remaining piece into an eave.
            Assert.Contains("'vsroofing shingles Eave slope 3 Upper'", s.Run("frame"));
        }

        [Fact]
        public void FrameAndMaterialTexturesComeFromTheBlockAndTheMaterial()
        {
            using var s = new HostSession(Mod);
            var frame = s.Run("place vsroofing:roof-north 0 1 0", "frame");
            // An empty roof piece is meshed with the oak frame texture twice and nothing else.
            Assert.Contains("mesh 48 vertices, tinted, textures game:block/wood/debarked/oak, game:block/wood/debarked/oak", frame);
            // The material's wildcard texture is filled from its variant ({wood} = pine); it is new to the atlas, so the
            // first mesh gets the unknown texture, and the roof is meshed again once the texture is in.
            frame = s.Run("give game:planks-pine 2", "use 0 1 0", "frame");
            Assert.Contains("textures color=unknown,snow1=game:block/transparent,straw=game:block/wood/planks/pine1", frame);
            Assert.Contains("textures game:block/wood/debarked/oak, game:block/wood/debarked/oak, game:block/wood/shingles/pine, game:block/wood/planks/pine1, game:block/transparent", frame);
        }

        [Fact]
        public void OnlyARecipeMaterialStartsTheRoofAndEachAddedMaterialIsPaidFor()
        {
            using var s = new HostSession(Mod);
            s.Run("place vsroofing:roof-north 0 1 0", "give game:daub-raw 3");
            // Daub alone is not accepted as the first material, so the use passes through with
            // nothing taking it.
            Assert.Contains("taken by nothing", s.Run("use 0 1 0"));
            s.Run("give game:planks-pine 2", "use 0 1 0", "give game:daub-raw 3", "use 0 1 0");
            // After planks have started the roof, daub is accepted as a second material. The
            // active slot ends with 2 of the 3 daub that were handed over.
            Assert.Equal(2, s.Host.Server.Player.InventoryManager.ActiveHotbarSlot.StackSize);
            var be = s.Host.Server.World.BlockAccessor.GetBlockEntity<BlockEntityChisel>(new BlockPos(0, 1, 0));
            // The chisel entity lists the materials in the order they were applied.
            Assert.Equal(new[] { "game:planks-pine", "game:daub-raw" }, be.BlockIds.Select(id => s.Host.Server.World.GetBlock(id).Code.ToString()));
        }

        [Fact]
        public void DaubingNeedsDaubInTheInventory()
        {
            using var s = new HostSession(Mod);
            s.Run("place vsroofing:roof-north 0 1 0", "give game:wattlefence-oak 2");
            // A wattle fence in hand needs daub somewhere in the inventory.
            Assert.Contains("[error] You need daub in your inventory", s.Run("use 0 1 0"));
            var backpack = s.Host.Server.Player.InventoryManager.GetOwnInventory("backpack");
            backpack[0].Itemstack = new ItemStack(s.Host.Server.World.GetBlock(new AssetLocation("game:daub-raw")), 10);
            s.Run("use 0 1 0");
            // The use takes 6 of the 10 daub from the backpack and 1 of the 2 wattle fences from
            // the hotbar.
            Assert.Equal(4, backpack[0].StackSize);
            Assert.Equal(1, s.Host.Server.Player.InventoryManager.ActiveHotbarSlot.StackSize);
            // A second use with the same daub is refused.
            Assert.Contains("[error] This roof already has this daub", s.Run("use 0 1 0"));
        }

        [Fact]
        public void SneakingWithFirewoodFuelsTheFirepit()
        {
            using var s = new HostSession(Mod);
            // Sneaking is switched on with firewood in the active slot. On the planks the use
            // falls through to the item, while on the firepit one firewood is moved in, leaving 3
            // of 4.
            s.Run("give game:firewood 4", "place game:firepit 5 1 5", "place game:planks-oak 7 1 5", "shift on");
            Assert.Contains("taken by item", s.Run("use 7 1 5"));
            Assert.Contains("game:firepit at 5, 1, 5 took 1 firewood", s.Run("use 5 1 5"));
            Assert.Equal(3, s.Host.Server.Player.InventoryManager.ActiveHotbarSlot.StackSize);
        }

        [Fact]
        public void ADaubedRoofShowsItsWattleFenceAndAPlantGrowsOnIt()
        {
            using var s = new HostSession(Mod);
            // "slot 2" moves the active slot away from the daub, so the wattle fence is held while
            // the daub stays in the inventory.
            s.Run("place vsroofing:roof-north 0 1 0", "give game:planks-pine 2", "use 0 1 0", "give game:daub-raw 10", "slot 2", "give game:wattlefence-oak 2", "use 0 1 0");
            Assert.Contains("client shape game:wattlefence-oak elements post+wattle textures wood=game:block/wood/debarked/oak", s.Run("frame"));
            Assert.Contains("client shape game:flower-catmint-free elements stem+bloom textures flower=game:block/plant/flower", s.Run("slot 3", "give game:flower-catmint-free", "use 0 1 0", "frame"));
        }
    }
}
