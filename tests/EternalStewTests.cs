/*
 * Drives the eternal stew mod in a scripted host session and reads the results back through
 * "block" info text, inventory listings, frame output and server-side objects. A stove is fuelled
 * and lit, and a pot on it is filled with water a litre at a time, heated, given ingredients and
 * simmered into stew. The tests cover config writing and syncing, fuel burn, heat passed to a
 * hearth distributor, placement rules, ladling and pouring bowls back, ageing and spoiling,
 * eating, a pot in a firepit and the drawn shapes. Two shared helpers, a lit stove with a pot and
 * a cooked carrot stew, are where most tests start.
 */
using Vintagestory.API.Common;
using Xunit;

namespace Tests
{
    public class EternalStewTests
    {
        /// <summary>
        /// The pot sits one block above the stove in the same column, with the stove at height 1.
        /// </summary>
        const string Stove = "3 1 3", Pot = "3 2 3";

        /// <summary>
        /// Run takes many lines at once, so a click repeated n times is passed as one array.
        /// </summary>
        static string[] Repeat(string line, int n) => Enumerable.Repeat(line, n).ToArray();

        /// <summary>A stove with a pot on it, three firewood in the stove and lit; hotbar slot 2 holds a bucket of water.</summary>
        static HostSession LitStoveWithPot(string dataPath = null)
        {
            string[] mods = { "017_EternalStew" };
            // A data path lets a test supply its own ModConfig files; without one the session's
            // default is used.
            var s = dataPath == null ? new HostSession(mods) : new HostSession(mods, dataPath);
            s.Run("place eternalstew:eternalstewstove " + Stove, "place eternalstew:eternalstewpot " + Pot, "give game:firewood 3");
            // One use per log puts the three firewood in one at a time.
            s.Run(Repeat("use " + Stove, 3));
            // Slot numbers in these commands count from 1: "slot 3" selects hotbar index 2, where
            // the bucket lands. At the 100 units a litre the pouring test checks, a quantity of
            // 1000 is ten litres.
            s.Run("slot 2", "use " + Stove, "slot 3", "give game:bucket", "fill game:waterportion 1000");
            return s;
        }

        /// <summary>Ten litres of water poured, heated to a simmer, three carrots added and simmered into a stew kept warm.</summary>
        static void CookCarrotStew(HostSession s)
        {
            // Ten pours empty the bucket into the 10 L a batch needs; 60 ticks bring it to a
            // simmer, and one carrot goes in per use, so three of the six are added.
            s.Run(Repeat("use " + Pot, 10));
            s.Run("tick 60", "slot 4", "give game:vegetable-carrot 6");
            s.Run(Repeat("use " + Pot, 3));
            // 130 ticks let the simmer finish, so callers find the stew kept warm with a satiety
            // of 300.
            s.Run("tick 130");
        }

        static string Info(HostSession s, string pos) => s.Run("block " + pos);

        [Fact]
        public void MissingConfigKeysAreWrittenBack()
        {
            var dir = Path.Combine(Path.GetTempPath(), "eternalstew-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "ModConfig"));
            var file = Path.Combine(dir, "ModConfig", "eternalstew_config.json");
            // Only max-fuel-items is set. Every other key must be written into the file, and the
            // set value still applies, showing as 3 of 4 after the three logs.
            File.WriteAllText(file, "{ \"max-fuel-items\": 4 }");
            using var s = LitStoveWithPot(dir);
            var written = File.ReadAllText(file);
            foreach (var key in new[] { "simmer-burn-mult", "keepwarm-burn-mult", "max-ingredient-items", "simmer-duration-mult", "bowl-satiety-target", "bowl-fresh-hours", "bowl-rot-hours" })
                Assert.Contains("\"" + key + "\"", written);
            Assert.Contains("Fuel: 3 of 4", Info(s, Stove));
        }

        [Fact]
        public void StoveBurnsItsFuelThenGoesOut()
        {
            using var s = new HostSession("017_EternalStew");
            // One log is lit; after 10 ticks 35 s of fuel remain, so 80 more ticks outlast it and
            // the fire is out.
            s.Run("place eternalstew:eternalstewstove " + Stove, "give game:firewood 1", "use " + Stove, "slot 2", "use " + Stove, "tick 10");
            var burning = Info(s, Stove);
            Assert.Contains("Fire: lit", burning);
            Assert.Contains("Temperature: 80.6°C (target 700°C)", burning);
            Assert.Contains("Fuel left: 35 s", burning);
            s.Run("tick 80");
            Assert.Contains("Fire: out", Info(s, Stove));
        }

        [Fact]
        public void LitStoveIsTheHeatSourceOfAHearthDistributorOnIt()
        {
            using var s = new HostSession("017_EternalStew", "031_PandaHearth");
            // The distributor stands on the stove and the baking rack beside it. The rack stays
            // cold until the stove is lit, then reaches 119°C after 60 ticks while the stove is at
            // 380.6°C.
            s.Run("place eternalstew:eternalstewstove 3 0 3", "place pandahearth:pandahearthheatdistributor 3 1 3", "place pandahearth:pandahearthbakingrack 4 1 3", "give game:firewood 3");
            s.Run(Repeat("use 3 0 3", 3));
            s.Run("tick 4");
            Assert.Contains("Temperature: Cold", s.Run("block 4 1 3"));
            s.Run("slot 2", "use 3 0 3", "tick 60");
            Assert.Contains("Temperature: 380.6°C (target 700°C)", s.Run("block 3 0 3"));
            Assert.Contains("Temperature: 119°C", s.Run("block 4 1 3"));
        }

        [Fact]
        public void PotNeedsGroundAndAStoveForLiquid()
        {
            using var s = new HostSession("017_EternalStew");
            // At height 5 nothing is below, so placing is refused; on a crate the pot is placed
            // but takes no liquid without a stove under it.
            Assert.Contains("Cannot place eternalstew:eternalstewpot: require-solid-ground", s.Run("place eternalstew:eternalstewpot 3 5 3"));
            s.Run("place game:crate 5 1 5", "place eternalstew:eternalstewpot 5 2 5", "give game:bucket", "fill game:waterportion 500");
            Assert.Contains("The pot needs a stew stove below it.", s.Run("use 5 2 5"));
        }

        [Fact]
        public void WaterIsPouredALitreAClickAndHeatsOnTheStove()
        {
            using var s = LitStoveWithPot();
            s.Run(Repeat("use " + Pot, 3));
            // The fourth pour plays the pour sound, and 1000 - 4 × 100 leaves 600 in the bucket at
            // hotbar index 2. The 4 L poured are short of the 10 L needed to start.
            Assert.Contains("[sound] server game:sounds/effect/water-pour", s.Run("use " + Pot));
            Assert.Equal(600, s.Host.Server.Player.InventoryManager.GetHotbarInventory()[2].Itemstack.Attributes.GetTreeAttribute("contents").GetItemstack("0").StackSize);
            s.Run("tick 60");
            var info = Info(s, Pot);
            Assert.Contains("Broth: 4 L", info);
            Assert.Contains("Temperature: 95°C (target 95°C)", info);
            Assert.Contains("Needs 10 L of broth to start", info);
        }

        [Fact]
        public void IngredientsWaitForBrothAndOnlyRuleAcceptedOnesGoIn()
        {
            using var s = LitStoveWithPot();
            s.Run("tick 60", "slot 4", "give game:vegetable-carrot 2");
            // Carrots are turned away until 10 L of broth are in, and a stick is not taken; after
            // that one carrot goes in per use.
            Assert.Contains("A new batch needs 10 L of broth first.", s.Run("use " + Pot));
            s.Run("slot 3");
            s.Run(Repeat("use " + Pot, 10));
            s.Run("slot 5", "give game:stick 2");
            Assert.Contains("That does not go in the stew.", s.Run("use " + Pot));
            s.Run("slot 4", "use " + Pot);
            Assert.Contains("Ingredients added: 1", Info(s, Pot));
        }

        [Fact]
        public void CarrotsSimmerIntoAStewKeptWarmAndABowlIsLadled()
        {
            using var s = LitStoveWithPot();
            CookCarrotStew(s);
            var cooked = Info(s, Pot);
            Assert.Contains("State: kept warm", cooked);
            Assert.Contains("Total satiety: 300", cooked);
            // "slot 5" is hotbar index 4. Ladling fills the bowl with a nutrition portion and
            // takes broth from the pot, 10 L down to 9.77 L.
            var bowl = s.Run("slot 5", "give game:bowl-blue-burned", "use " + Pot, "inv");
            Assert.Contains("hotbar 4 (active): 1x Bowl of eternal stew", bowl);
            var after = Info(s, Pot);
            Assert.Contains("Total satiety: 29.3", after);
            Assert.Contains("Broth: 9.77 L", after);
            var contents = s.Host.Server.Player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.GetTreeAttribute("contents");
            Assert.Equal("eternalstew:nutritionportion", contents.GetItemstack("0").Collectible.Code.ToString());
        }

        [Fact]
        public void RawStewShowsItsLidAndTheInfoDialogOpensOnAnEmptyHand()
        {
            using var s = LitStoveWithPot();
            s.Run(Repeat("use " + Pot, 10));
            s.Run("tick 60", "slot 4", "give game:vegetable-carrot 1", "use " + Pot);
            var lid = s.Run("frame");
            // A raw stew draws the lid mesh over the pot and a quad textured from the first block
            // atlas texture; using the pot with slot 6 empty opens the info dialog.
            Assert.Contains("[frame] eternalstewpotlid: mesh eternalstew:eternalstewpot (24 vertices) from 3.16, 2.56, 3.16 to 3.84, 2.63, 3.84", lid);
            Assert.Contains("[render] quad with texture #" + s.Host.Client.BlockTextureAtlas.AtlasTextures[0].TextureId + " at world 3,2,3", lid);
            var dialog = s.Run("slot 6", "use " + Pot, "frame");
            Assert.Contains("[frame] dialog eternalstewinfo: Eternal stew pot | State: raw", dialog);
            Assert.Contains("[particles] client", dialog);
        }

        [Fact]
        public void BrokenPotKeepsItsStewWhenPlacedAgain()
        {
            using var s = LitStoveWithPot();
            CookCarrotStew(s);
            Assert.Contains("Dropped 1x Eternal stew pot", s.Run("break " + Pot));
            // The last item entity is the dropped pot. Its esStew attribute carries the stew, so
            // putting that stack in hand and placing it brings back the satiety of 300.
            var dropped = s.Host.Server.WorldImpl.Entities.OfType<Vintagestory.API.Common.Entities.EntityItem>().Last().Itemstack;
            Assert.True(dropped.Attributes.HasAttribute("esStew"));
            var hand = s.Host.Server.Player.InventoryManager.ActiveHotbarSlot;
            hand.Itemstack = dropped;
            // The stack is set directly on the slot, so the slot is marked changed afterwards.
            hand.MarkDirty();
            s.Run("place eternalstew:eternalstewpot " + Pot);
            Assert.Contains("Total satiety: 300", Info(s, Pot));
        }

        [Fact]
        public void ServerConfigIsSentToTheClient()
        {
            using var s = new HostSession("017_EternalStew");
            // The hub records each delivered packet as a pair of mod id and packet name.
            Assert.Contains(("eternalstew", "EsConfigSyncPacket"), s.Host.Hub.Delivered);
        }

        [Fact]
        public void StarterBrothIsDrawnAndAStewBowlIsPouredBack()
        {
            using var s = LitStoveWithPot();
            CookCarrotStew(s);
            // Sneaking with an empty bowl draws a starter broth, taking 1 L. A normal ladle into a
            // second bowl follows, then sneaking with that filled bowl pours it back, raising
            // satiety from 26.3 to 297. The broth stays at 9 L and the bowl comes back empty.
            Assert.Contains("You draw a starter broth.", s.Run("slot 5", "give game:bowl-blue-burned", "shift on", "use " + Pot, "shift off"));
            Assert.Contains("Broth: 9 L", Info(s, Pot));
            s.Run("slot 6", "give game:bowl-blue-burned", "use " + Pot);
            Assert.Contains("Total satiety: 26.3", Info(s, Pot));
            s.Run("shift on", "use " + Pot);
            var back = Info(s, Pot);
            Assert.Contains("Total satiety: 297", back);
            Assert.Contains("Broth: 9 L", back);
            Assert.Equal("game:bowl-blue-burned", s.Host.Server.Player.InventoryManager.ActiveHotbarSlot.Itemstack?.Collectible.Code.ToString());
        }

        [Fact]
        public void StewAgesWhileKeptWarmAndSpoilsWhileCooling()
        {
            using var s = LitStoveWithPot();
            CookCarrotStew(s);
            // Game hours pass and one tick lets the pot see them: a day kept warm shows as age.
            // After 1200 more ticks the fuel is spent and the stew cools, and 50 hours of cooling
            // drop satiety from 300 to 120.
            s.Run("hours 24", "tick 1");
            var warm = Info(s, Pot);
            Assert.Contains("State: kept warm", warm);
            Assert.Contains("Age: 1 days", warm);
            s.Run("tick 1200");
            var cooling = Info(s, Pot);
            Assert.Contains("State: cooling", cooling);
            Assert.Contains("The stove's fuel is spent", cooling);
            s.Run("hours 50", "tick 1");
            Assert.Contains("Total satiety: 120", Info(s, Pot));
        }

        [Fact]
        public void AgedStewBowlWarmsAndSlowsHungerWhenEatenAndTheHudShowsIt()
        {
            using var s = LitStoveWithPot();
            CookCarrotStew(s);
            // After 1400 hours the stew carries bonuses shown by the pot info, the bowl tooltip
            // and the stew HUD, and applied to the eater's body temperature and hunger rate; a
            // rate of 0.96 to 0.97 matches the 3% cut.
            s.Run("hours 1400 once", "tick 1");
            Assert.Contains("Age bonuses: +0.8°C body warmth; -3% hunger rate for 5:58", Info(s, Pot));
            var tooltip = s.Run("slot 5", "give game:bowl-blue-burned", "use " + Pot, "inv");
            Assert.Contains("    Age bonuses: +0.8°C body warmth; -3% hunger rate for 5:58", tooltip);
            var entity = s.Host.Server.Player.Entity;
            float bodyTemp = entity.GetBehavior<Vintagestory.GameContent.EntityBehaviorBodyTemperature>().CurBodyTemperature;
            // With satiety at 1300 the bowl is only partly eaten, leaving 0.3 servings.
            s.Run("satiety 1300", "hold 2");
            Assert.Contains("0.3 servings", s.Run("inv"));
            Assert.InRange(entity.GetBehavior<Vintagestory.GameContent.EntityBehaviorBodyTemperature>().CurBodyTemperature - bodyTemp, 0.8f, 0.85f);
            Assert.InRange(entity.Stats.GetBlended("hungerrate"), 0.96f, 0.97f);
            Assert.Contains("[frame] dialog eternalstewhud: Stew bonuses | +0.8°C body warmth / -3% hunger rate for 5:58", s.Run("tick 1", "frame"));
        }

        [Fact]
        public void PotSettlesWhenItsStoveGoesAndBreaksWithNothingBelow()
        {
            using var s = new HostSession("017_EternalStew");
            // Crate, stove and pot are stacked. With the stove broken the pot drops into its place
            // with its 1 L of broth, and with the crate broken too it has nothing below and drops
            // as an item.
            s.Run("place game:crate 3 0 3", "place eternalstew:eternalstewstove 3 1 3", "place eternalstew:eternalstewpot 3 2 3", "give game:bucket", "fill game:waterportion 500", "use 3 2 3");
            s.Run("break 3 1 3");
            Assert.Contains("Block game:air", Info(s, "3 2 3"));
            Assert.Contains("Broth: 1 L", Info(s, "3 1 3"));
            Assert.Contains("Dropped 1x Eternal stew pot at 3, 1, 3", s.Run("break 3 0 3"));
            Assert.Contains("Block game:air", Info(s, "3 1 3"));
        }

        [Fact]
        public void PotInAFirepitTakesBrothAndIngredientsCooksAndServes()
        {
            using var s = new HostSession("017_EternalStew");
            s.Run("place game:firepit 3 1 3", "give eternalstew:eternalstewpot", "use 3 1 3", "slot 2", "use 3 1 3", "slot 3", "give game:bucket", "fill game:waterportion 1000");
            s.Run(Repeat("use 3 1 3", 10));
            // Two uses put two carrots into the firepit's cooking slots; after 200 ticks they have
            // gone into the pot, which then serves a bowl.
            s.Run("tick 20", "slot 4", "give game:vegetable-carrot 4", "use 3 1 3", "use 3 1 3");
            Assert.Contains("Cooking: 2x Carrot", Info(s, "3 1 3"));
            s.Run("tick 200");
            Assert.DoesNotContain("Cooking:", Info(s, "3 1 3"));
            Assert.Contains("hotbar 4 (active): 1x Bowl of eternal stew", s.Run("slot 5", "give game:bowl-blue-burned", "use 3 1 3", "inv"));
        }

        [Fact]
        public void APotInAFirepitLeavesWhatItCannotHoldInTheCookingSlots()
        {
            var dir = Path.Combine(Path.GetTempPath(), "eternalstew-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "ModConfig"));
            // The pot holds at most 8 ingredients here: all 10 carrots go into the cooking slots,
            // and after cooking 10 - 8 = 2 stay there.
            File.WriteAllText(Path.Combine(dir, "ModConfig", "eternalstew_config.json"), "{ \"max-ingredient-items\": 8 }");
            using var s = new HostSession(new[] { "017_EternalStew" }, dir);
            s.Run("place game:firepit 3 1 3", "give eternalstew:eternalstewpot", "use 3 1 3", "slot 2", "use 3 1 3", "slot 3", "give game:bucket", "fill game:waterportion 1000");
            s.Run(Repeat("use 3 1 3", 10));
            s.Run("tick 20", "slot 4", "give game:vegetable-carrot 10");
            s.Run(Repeat("use 3 1 3", 10));
            Assert.Contains("Cooking: 10x Carrot", Info(s, "3 1 3"));
            s.Run("tick 250");
            Assert.Contains("Cooking: 2x Carrot", Info(s, "3 1 3"));
        }

        [Fact]
        public void APreparedMealIsStirredInOnlyWhileSneaking()
        {
            using var s = LitStoveWithPot();
            CookCarrotStew(s);
            s.Run("slot 6", "give game:bowl-blue-meal", "fill game:vegetable-carrot 2 1 vegetablestew");
            // Without sneaking a prepared meal is refused. Sneaking stirs it in, raising satiety
            // from 300 to 400 and giving back the empty bowl.
            Assert.Contains("Sneak to add a prepared meal.", s.Run("use " + Pot));
            s.Run("shift on", "use " + Pot, "shift off");
            Assert.Contains("Total satiety: 400", Info(s, Pot));
            Assert.Equal("game:bowl-blue-burned", s.Host.Server.Player.InventoryManager.ActiveHotbarSlot.Itemstack?.Collectible.Code.ToString());
        }

        [Fact]
        public void AStewBowlEatenUpIsAnEmptyBowlAgain()
        {
            using var s = LitStoveWithPot();
            CookCarrotStew(s);
            // With satiety at 0 the whole bowl is eaten, leaving the empty bowl and a saturation
            // between 200 and 300.
            s.Run("slot 5", "give game:bowl-blue-burned", "use " + Pot, "satiety 0", "hold 2");
            Assert.Equal("game:bowl-blue-burned", s.Host.Server.Player.InventoryManager.ActiveHotbarSlot.Itemstack?.Collectible.Code.ToString());
            Assert.InRange(s.Host.Server.Player.Entity.GetBehavior<Vintagestory.GameContent.EntityBehaviorHunger>().Saturation, 200, 300);
        }

        [Fact]
        public void FuelStewAndLadledBowlAreDrawnFromTheirShapes()
        {
            using var s = LitStoveWithPot();
            // The stove's fuel shape shows its three firewood elements. Once cooked, the stew part
            // uses the meal texture, and the ladled bowl is drawn from the meal mesh with the
            // bowl's clay texture.
            Assert.Contains("client shape eternalstew-ovenfuel elements firewood1+firewood2+firewood3", s.Run("frame"));
            CookCarrotStew(s);
            Assert.Contains("client shape eternalstewmealpart elements vegetable 1 textures vegetable=game:block/food/meal/group10", s.Run("frame"));
            var bowl = s.Run("slot 5", "give game:bowl-blue-burned", "use " + Pot, "frame");
            Assert.Contains("Held eternalstew:bowl-blue-meal drawn as mesh eternalstewmeal", bowl);
            Assert.Contains("textures game:block/clay/ceramic-blue, game:block/food/meal/group10", bowl);
        }
    }
}
