/*
 * Tests the 008_galvolor mushroom troughs through console lines. The steps are placing a trough
 * against a clicked block face, filling it with soil and then spores, growing it over game hours
 * with a shorter time inside a closed plank room, harvesting it with a knife, and the drops when
 * it is broken. CodeAt reads the short code of the server block, so each step is checked by the
 * trough variant, such as empty, dirt, spored or grown. SporedWallTrough is the shared setup that
 * leaves a spored wall trough at 6 1 5.
 */
using Vintagestory.API.MathTools;
using Xunit;

namespace Tests
{
    public class GalvolorTests
    {
        static string CodeAt(HostSession s, int x, int y, int z) => s.Host.Server.WorldImpl.GetBlock(new BlockPos(x, y, z)).Code.ToShortString();

        /// <summary>A wall trough west of the planks at 5 1 5, with medium soil and shiitake spores.</summary>
        static readonly string[] SporedWallTrough =
        {
            "place game:planks-oak 5 1 5", "give galvolor:basetrough", "use 5 1 5 east",
            "give game:soil-medium-none", "use 6 1 5", "give galvolor:mushroomspores-shiitake", "use 6 1 5"
        };

        [Fact]
        public void TroughIsPlacedAgainstTheClickedFace()
        {
            using var s = new HostSession("008_galvolor");
            // Clicking the east face of the planks puts a wall trough at 6 1 5 facing west, back
            // toward them; clicking the top face puts a ground trough above.
            s.Run("place game:planks-oak 5 1 5", "give galvolor:basetrough 3", "use 5 1 5 east", "use 5 1 5 up");
            Assert.Equal("galvolor:wtrough-west-empty", CodeAt(s, 6, 1, 5));
            Assert.Equal("galvolor:gtrough-empty", CodeAt(s, 5, 2, 5));
            // The bottom face is refused, and a second click on the east face finds 6 1 5 already
            // taken.
            Assert.Contains("Only side faces are valid", s.Run("use 5 1 5 down"));
            Assert.Contains("Position is occupied", s.Run("use 5 1 5 east"));
            // Three troughs were given and two were placed, so one remains.
            Assert.Equal(1, s.Host.Server.Player.InventoryManager.ActiveHotbarSlot.StackSize);
            Assert.Contains("[server] sound game:sounds/block/plank for Player", s.Run("frame"));
        }

        [Fact]
        public void NoTroughIsPlacedInsideAnotherPlayersClaim()
        {
            using var s = new HostSession("008_galvolor");
            // Player claims the area from 6 1 0 to 10 5 10, which includes 6 1 5, so Bob's
            // placement there is refused.
            s.Run("join Bob", "/land claim new", "tp 6 1 0", "/land claim start", "tp 10 5 10", "/land claim end", "/land claim add", "/land claim save Home");
            s.Run("place game:planks-oak 5 1 5", "as Bob give galvolor:basetrough", "as Bob use 5 1 5 east");
            Assert.Equal("air", CodeAt(s, 6, 1, 5));
        }

        [Fact]
        public void SoilThenMatchingSporesGoIntoTheTrough()
        {
            using var s = new HostSession("008_galvolor");
            s.Run("place game:planks-oak 5 1 5", "give galvolor:basetrough", "use 5 1 5 east", "give game:soil-medium-none", "use 6 1 5");
            Assert.Equal("galvolor:wtrough-west-dirt", CodeAt(s, 6, 1, 5));
            Assert.Contains("GrowthTime: 8 Days", s.Run("tick 2", "block 6 1 5"));
            s.Run("give galvolor:mushroomspores-fieldmushroom", "use 6 1 5");
            // Field mushroom spores are refused: the block stays dirt and the spores stack stays
            // at 1, while the shiitake spores given next are accepted.
            Assert.Equal("galvolor:wtrough-west-dirt", CodeAt(s, 6, 1, 5));
            Assert.Equal(1, s.Host.Server.Player.InventoryManager.ActiveHotbarSlot.StackSize);
            s.Run("give galvolor:mushroomspores-shiitake", "use 6 1 5");
            Assert.Equal("galvolor:wtrough-west-spored", CodeAt(s, 6, 1, 5));
            Assert.Contains("Spore Type: Shiitake Spores", s.Run("block 6 1 5"));
        }

        [Fact]
        public void TroughGrowsInEightDaysAndInSixInACellar()
        {
            using var s = new HostSession("008_galvolor");
            var build = new List<string>();
            // Builds a closed plank room over x and z from 3 to 7 and y from 0 to 3, with the
            // floor at 0, the roof at 3 and walls on the outer columns; the trough at 5 1 5 is
            // inside and the one at 20 1 5 is in the open.
            for (int x = 3; x <= 7; x++)
                for (int z = 3; z <= 7; z++)
                    foreach (var y in new[] { 0, 1, 2, 3 })
                        if (y == 0 || y == 3 || x == 3 || x == 7 || z == 3 || z == 7) build.Add("place game:planks-oak " + x + " " + y + " " + z);
            s.Run(build.ToArray());
            s.Run("place galvolor:gtrough-empty 5 1 5", "place galvolor:gtrough-empty 20 1 5");
            s.Run("give game:soil-medium-none 2", "use 5 1 5", "use 20 1 5", "give galvolor:mushroomspores-fieldmushroom 2", "use 5 1 5", "use 20 1 5");
            // 150 hours is past 6 days of 24 hours but short of 8, so only the trough in the
            // cellar has grown.
            s.Run("hours 150");
            Assert.Equal("galvolor:gtroughgrown-fieldmushroom", CodeAt(s, 5, 1, 5));
            Assert.Equal("galvolor:gtrough-spored", CodeAt(s, 20, 1, 5));
            Assert.Contains("Cellar Bonus: false", s.Run("block 20 1 5"));
            // 48 more hours make 198 in total, which is past the 192 hours of 8 days.
            s.Run("hours 48");
            Assert.Equal("galvolor:gtroughgrown-fieldmushroom", CodeAt(s, 20, 1, 5));
            Assert.Contains("Harvestable!", s.Run("block 20 1 5"));
        }

        [Fact]
        public void KnifeHarvestsThreeMushroomsAndRestartsGrowth()
        {
            using var s = new HostSession("008_galvolor");
            s.Run(SporedWallTrough);
            s.Run("hours 200", "give game:stick");
            // A stick harvests nothing from the grown trough.
            Assert.DoesNotContain("Dropped", s.Run("use 6 1 5"));
            var output = s.Run("give game:knife-flint", "use 6 1 5");
            // The knife drops exactly three shiitake mushrooms, and the trough goes back to spored
            // with growth restarted at 0 of 8.
            Assert.Equal(3, output.Split('\n').Count(l => l.StartsWith("Dropped 1x game:block-mushroom-shiitake-normal-north at 6, 1, 5")));
            Assert.Equal("galvolor:wtrough-west-spored", CodeAt(s, 6, 1, 5));
            Assert.Contains("GrowthTime: 0/8", s.Run("tick 2", "block 6 1 5"));
        }

        [Fact]
        public void BreakingTheTroughDropsItsSoil()
        {
            using var s = new HostSession("008_galvolor");
            s.Run(SporedWallTrough);
            var output = s.Run("break 6 1 5");
            // Breaking a filled trough gives back its soil.
            Assert.Contains("Dropped 1x game:block-soil-medium-none at 6, 1, 5", output);
            Assert.Equal("air", CodeAt(s, 6, 1, 5));
        }

        [Fact]
        public void BrokenMushroomDropsItsSpores()
        {
            using var s = new HostSession("008_galvolor");
            // Breaking a field mushroom drops spores; planks placed and broken at the same spot
            // afterwards must not add a second spores drop.
            var output = s.Run("place game:mushroom-fieldmushroom-normal 9 1 9", "break 9 1 9", "place game:planks-oak 9 1 9", "break 9 1 9");
            Assert.Single(output.Split('\n'), l => l.StartsWith("Dropped 1x galvolor:item-mushroomspores-fieldmushroom at 9, 1, 9"));
        }
    }
}
