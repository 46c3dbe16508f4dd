/*
 * Checks that holding flour long enough, with water in the hotbar or blood in a looked-at barrel,
 * turns one flour into one dough. Each test starts a HostSession, scripts player actions as
 * command strings through Run, and asserts on the returned log text and on item counts.
 * FlourAndWater prepares the usual hotbar. Count totals an item code over every inventory of the
 * server player. DataDir gives a test its own data folder, with an optional config, so it can
 * change HoldDuration, CooldownDuration or DisableDoughRecipes before the mod loads.
 */
using Xunit;

namespace Tests
{
    public class ManualDoughTests
    {
        /// <summary>
        /// Butchering is loaded beside the mod because the blood test uses its
        /// butchering:bloodportion and butchering:blooddough-spelt items.
        /// </summary>
        static readonly string[] Mods = { "004_YourNamespace", "Butchering" };

        /// <summary>Flour in hotbar slot 0 (held), a bucket of water in slot 1.</summary>
        static string FlourAndWater(HostSession s, int water = 250)
            => s.Run("give game:flour-spelt 5", "slot 2", "give game:bucket", "fill game:waterportion " + water, "slot 1");

        /// <summary>
        /// Sums StackSize over every slot of every inventory the server player owns, so an item
        /// counts wherever it landed. An empty slot has a null Itemstack and never matches. After
        /// one dough is made from five flour, "game:flour-spelt" gives 4.
        /// </summary>
        static int Count(HostSession s, string code)
        {
            int n = 0;
            foreach (var inv in s.Host.Server.Player.InventoryManager.Inventories.Values)
                foreach (var slot in inv) if (slot.Itemstack?.Collectible.Code.ToString() == code) n += slot.StackSize;
            return n;
        }

        /// <summary>
        /// A GUID in "N" form makes each folder unique, so tests never read each other's config.
        /// The ModConfig folder exists even when configJson is null, and the config file is written
        /// only when it is given.
        /// </summary>
        static string DataDir(string configJson = null)
        {
            var dir = Path.Combine(Path.GetTempPath(), "manualdough-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "ModConfig"));
            if (configJson != null) File.WriteAllText(Path.Combine(dir, "ModConfig", "ManualDoughConfig.json"), configJson);
            return dir;
        }

        [Fact]
        public void HoldingFlourKneadsItIntoDoughWithWaterFromTheHotbar()
        {
            using var s = new HostSession(Mods);
            FlourAndWater(s);
            // 1.5 outlasts the default HoldDuration of 1000, read as milliseconds;
            // ConfigIsReadForHoldTimeAndRecipes shows the same units with 3000, where hold 2 fails
            // and hold 3.5 succeeds.
            var output = s.Run("hold 1.5");
            Assert.Contains("[sound] server game:sounds/effect/squish1.ogg", output);
            Assert.Contains("[sound] server game:sounds/effect/squish2.ogg", output);
            Assert.Contains("[particles] server 20 cube particles", output);
            Assert.Equal(4, Count(s, "game:flour-spelt"));
            Assert.Equal(1, Count(s, "game:dough-spelt"));
            var bucket = s.Host.Server.Player.InventoryManager.GetHotbarInventory()[1].Itemstack;
            // The water portion sits under contents key "0" of the bucket's attributes. One
            // kneading lowers it from 250 to 150, so each dough takes 100 of the portion's stack
            // size.
            Assert.Equal(150, bucket.Attributes.GetTreeAttribute("contents").GetItemstack("0").StackSize);
        }

        [Fact]
        public void DoughThatDoesNotFitIsDropped()
        {
            using var s = new HostSession(Mods);
            FlourAndWater(s);
            // Keys 3 to 9 and 0 select every numbered hotbar slot except the flour and bucket
            // ones, and each gets 64 sticks. The slot reached by scrolling once is filled too
            // before the flour is held again. With no room left, the dough is expected on the
            // ground while a flour is still used up.
            foreach (var key in new[] { 3, 4, 5, 6, 7, 8, 9, 0 }) s.Run("slot " + key, "give game:stick 64");
            s.Run("scroll 1", "give game:stick 64", "slot 1");
            Assert.Contains("Dropped 1x Spelt dough", s.Run("hold 1.5"));
            Assert.Equal(4, Count(s, "game:flour-spelt"));
        }

        [Fact]
        public void BloodFromALookedAtBarrelGivesBloodDough()
        {
            using var s = new HostSession(Mods);
            // No bucket is given here, so the only liquid source is the barrel at 3 1 3 that the
            // player looks at, holding 100 blood.
            s.Run("give game:flour-spelt 5", "place game:barrel 3 1 3", "fill butchering:bloodportion 100 3 1 3", "look 3 1 3");
            s.Run("hold 1.5");
            Assert.Equal(1, Count(s, "butchering:blooddough-spelt"));
            Assert.Equal(4, Count(s, "game:flour-spelt"));
            // The barrel inventory ends empty, so all 100 of the blood went into one blood dough.
            Assert.True(s.Host.Server.World.BlockAccessor.GetBlockEntity<Vintagestory.GameContent.BlockEntityBarrel>(new Vintagestory.API.MathTools.BlockPos(3, 1, 3)).Inventory.Empty);
        }

        [Fact]
        public void WithoutLiquidNothingHappensAndTheCooldownHoldsAfterADough()
        {
            // The mod loads alone, without Butchering, and its config sets a 1000 hold and a 5000
            // cooldown.
            using var s = new HostSession(new[] { "004_YourNamespace" }, DataDir("{ \"HoldDuration\": 1000, \"CooldownDuration\": 5000 }"));
            s.Run("give game:flour-spelt 5");
            // With flour but no liquid, the hold plays no second squish and leaves all five flour
            // in place.
            Assert.DoesNotContain("squish2", s.Run("hold 1.5"));
            Assert.Equal(5, Count(s, "game:flour-spelt"));
            s.Run("slot 2", "give game:bucket", "fill game:waterportion 500", "slot 1", "tick 2");
            // The second hold comes one tick after the first dough, inside the 5000 cooldown, so
            // only one dough exists. "tick 5" then lets the next hold succeed.
            s.Run("hold 1.5", "tick 1", "hold 1.5");
            Assert.Equal(1, Count(s, "game:dough-spelt"));
            s.Run("tick 5", "hold 1.5");
            Assert.Equal(2, Count(s, "game:dough-spelt"));
        }

        [Fact]
        public void MissingConfigIsWrittenWithDefaultsAndDoughRecipesGo()
        {
            using var s = new HostSession(Mods);
            var file = Path.Combine(s.Host.DataPath, "ModConfig", "ManualDoughConfig.json");
            // Without a config file in the data folder, the mod writes one with its defaults,
            // among them HoldDuration 1000.
            Assert.Contains("\"HoldDuration\": 1000", File.ReadAllText(file));
            Assert.Contains("Dough recipe 'dough-spelt' marked for removal", s.Startup);
            // Only the dough output leaves the grid recipes. The stick recipe still being there
            // shows that other recipes are kept.
            var outputs = s.Host.Server.World.GridRecipes.Select(r => r.Output.Code.ToString()).ToList();
            Assert.DoesNotContain("game:dough-spelt", outputs);
            Assert.Contains("game:stick", outputs);
        }

        [Fact]
        public void ConfigIsReadForHoldTimeAndRecipes()
        {
            // DisableDoughRecipes false keeps the spelt dough grid recipe. HoldDuration 3000 makes
            // the 2 second hold too short, while the 3.5 second one succeeds.
            using var s = new HostSession(new[] { "004_YourNamespace" }, DataDir("{ \"HoldDuration\": 3000, \"DisableDoughRecipes\": false }"));
            Assert.Contains(s.Host.Server.World.GridRecipes, r => r.Output.Code.ToString() == "game:dough-spelt");
            FlourAndWater(s);
            s.Run("hold 2");
            Assert.Equal(0, Count(s, "game:dough-spelt"));
            s.Run("tick 2", "hold 3.5");
            Assert.Equal(1, Count(s, "game:dough-spelt"));
        }

        [Fact]
        public void SqueezeAnimationRunsWhileHoldingFlourAndStopsOnRelease()
        {
            using var s = new HostSession(Mods);
            s.Run("give game:flour-spelt 5");
            // anims is the live dictionary of the client player's active animations; it is read
            // again after release to check that it emptied.
            var anims = s.Host.Client.Player.Entity.AnimManager.ActiveAnimationsByAnimCode;
            Assert.Contains("[animation] client player starts squeezehoneycomb", s.Run("hold 0.5"));
            Assert.True(anims.ContainsKey("squeezehoneycomb"));
            // A short tick with no hold running ends the squeeze animation.
            Assert.Contains("[animation] client player stops squeezehoneycomb", s.Run("tick 0.1"));
            Assert.Empty(anims);
        }
    }
}
