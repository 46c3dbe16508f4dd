/*
 * Checks an inventory mod that narrows the hotbar to hand slot 0, offhand slot 11 and slot 10.
 * Other hotbar slots refuse items, and the active slot can only land on 0 or 10. Bags are allowed
 * only in the first bag slot, and the bag's content slots refuse bags. Building a construction can
 * also draw ingredients from items lying nearby. Tests click slots by inventory name and index and
 * read the click log, the HUD layout and the server inventories found by Inv.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Xunit;

namespace Tests
{
    public class OneHandTests
    {
        const string Mod = "005_OneHand";

        /// <summary>
        /// Looks up one of the server player's own inventories by class name, "hotbar" or
        /// "backpack".
        /// </summary>
        static IInventory Inv(HostSession s, string className) => s.Host.Server.Player.InventoryManager.GetOwnInventory(className);

        [Fact]
        public void HotbarSlotsOtherThanHandAndOffhandAreLocked()
        {
            using var s = new HostSession(Mod);
            // Clicking hotbar 0 lifts the five sticks onto the mouse. Clicks on locked slots 3 and
            // 10 leave them there, and a last click on slot 0 puts them back.
            var output = s.Run("give game:stick 5", "click hotbar 0", "click hotbar 3", "click hotbar 10");
            Assert.Contains("hotbar 3: (empty), mouse: 5x game:stick", output);
            Assert.Contains("hotbar 10: (empty), mouse: 5x game:stick", output);
            var hotbar = Inv(s, "hotbar");
            // Locked slot 3 shows background icon "4", while slot 10 shows none.
            Assert.Equal("4", hotbar[3].BackgroundIcon);
            Assert.Equal("", hotbar[10].BackgroundIcon);
            Assert.Contains("hotbar 0: 5x game:stick", s.Run("click hotbar 0"));
        }

        [Fact]
        public void OffhandTakesAnyItem()
        {
            using var s = new HostSession(Mod);
            // Slot 11 is the offhand and takes the sticks, which the client's OffhandHotbarSlot
            // also shows.
            Assert.Contains("hotbar 11: 5x game:stick, mouse: (empty)", s.Run("give game:stick 5", "click hotbar 0", "click hotbar 11"));
            Assert.Equal(5, s.Host.Client.Player.InventoryManager.OffhandHotbarSlot.StackSize);
        }

        [Fact]
        public void BagGoesOnlyIntoTheFirstBagSlot()
        {
            using var s = new HostSession(Mod);
            // The backpack is refused in bag slot 1 and taken in bag slot 0.
            var output = s.Run("give game:backpack", "click hotbar 0", "click backpack 1", "click backpack 0");
            Assert.Contains("backpack 1: (empty), mouse: 1x game:backpack", output);
            Assert.Contains("backpack 0: 1x game:backpack, mouse: (empty)", output);
            var bags = Inv(s, "backpack");
            Assert.Equal("basket", bags[2].BackgroundIcon);
            // Four bag slots plus six content slots give 10. Content slot 4 refuses a second
            // backpack.
            Assert.Equal(4 + 6, bags.Count);
            Assert.Contains("backpack 4: (empty), mouse: 1x game:backpack", s.Run("give game:backpack", "click hotbar 0", "click backpack 4"));
        }

        [Fact]
        public void GivenBagIsRefusedByTheBagsContentSlots()
        {
            using var s = new HostSession(Mod);
            // Hand slot 0, the offhand and bag slot 0 are filled first, so a given backpack can
            // only go to content slots, which refuse it. A shirt, however, lands in the first
            // content slot, index 4.
            s.Run("give game:backpack", "click hotbar 0", "click backpack 0", "give game:stick", "click hotbar 0", "click hotbar 11", "give game:stick");
            var manager = s.Host.Server.Player.InventoryManager;
            Assert.False(manager.TryGiveItemstack(new ItemStack(s.Host.Server.WorldImpl.GetItem(new AssetLocation("game:backpack")))));
            Assert.True(Inv(s, "backpack").Skip(4).All(slot => slot.Empty));
            Assert.True(manager.TryGiveItemstack(new ItemStack(s.Host.Server.WorldImpl.GetItem(new AssetLocation("game:clothes-shirt")))));
            Assert.Equal(1, Inv(s, "backpack")[4].StackSize);
        }

        [Fact]
        public void NumberKeysAndScrollingLandOnTheHandOrTheBackpackSlot()
        {
            using var s = new HostSession(Mod);
            // Number key 4 leaves slot 0 active, scrolling back from 0 lands on 10, and three
            // steps forward land on 0 again. Direct assignment is corrected too: 7 becomes 0 and
            // 12 becomes 10.
            Assert.Contains("Active hotbar slot: 0", s.Run("slot 4"));
            Assert.Contains("Active hotbar slot: 10", s.Run("scroll -1"));
            Assert.Contains("Active hotbar slot: 0", s.Run("scroll 3"));
            s.Host.Server.Player.InventoryManager.ActiveHotbarSlotNumber = 7;
            Assert.Equal(0, s.Host.Server.Player.InventoryManager.ActiveHotbarSlotNumber);
            s.Host.Server.Player.InventoryManager.ActiveHotbarSlotNumber = 12;
            Assert.Equal(10, s.Host.Server.Player.InventoryManager.ActiveHotbarSlotNumber);
        }

        [Fact]
        public void ConstructionTakesIngredientsFromItemsLyingNearby()
        {
            using var s = new HostSession(Mod);
            // Two of three sticks are dropped, the player walks to 5 1 5 for a tick, then returns
            // beside the campfire. Using it builds the campfire, empties the hand and marks the
            // dropped item as picked up.
            var output = s.Run("place game:campfire-unbuilt 1 1 1", "give game:stick 3", "drop 2", "pos 5 1 5", "tick 1", "pos 0.5 1 0.5", "use 1 1 1");
            Assert.Contains("Used game:campfire at 1, 1, 1", output);
            Assert.True(Inv(s, "hotbar")[0].Empty);
            var dropped = (EntityItem)s.Host.Server.WorldImpl.Entities.Single();
            Assert.Equal(EnumDespawnReason.PickedUp, dropped.DespawnReason);
        }

        [Fact]
        public void ConstructionIgnoresItemsFarAwayAndTakesNothingWhenShort()
        {
            using var s = new HostSession(Mod);
            // Here the player stays at 5 1 5, away from the dropped sticks, so the use does
            // nothing and takes neither the hand stack nor the two on the ground.
            s.Run("place game:campfire-unbuilt 1 1 1", "give game:stick 3", "drop 2", "pos 5 1 5", "tick 0.1");
            Assert.Contains("Nothing happened using game:campfire-unbuilt", s.Run("give game:stick 1", "use 1 1 1"));
            Assert.Equal(1, Inv(s, "hotbar")[0].StackSize);
            Assert.Equal(2, ((EntityItem)s.Host.Server.WorldImpl.Entities.Single()).Itemstack.StackSize);
        }

        [Fact]
        public void HotbarHudShowsThreeSlots()
        {
            using var s = new HostSession(Mod);
            var output = s.Run("give game:stick 2", "frame");
            // The HUD is 199 wide with three 54 px grids at x 20, 74 and 128: offhand slot 11,
            // hand slot 0 of the hotbar, and slot 0 of the backpack inventory.
            Assert.Contains("[client] HUD hotbar, width 199", output);
            Assert.Contains("slotgrid offhandgrid at LeftFixed 20, 10 size 54 x 54, slots 11 of hotbar-player-uid", output);
            Assert.Contains("slotgrid hotbargrid at LeftFixed 74, 10 size 54 x 54, slots 0 of hotbar-player-uid: 2x game:stick", output);
            Assert.Contains("slotgrid backpackgrid at LeftFixed 128, 10 size 54 x 54, slots 0 of backpack-player-uid", output);
        }
    }
}
