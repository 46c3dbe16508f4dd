/*
 * Tests the 024_itemizer mod, which keeps a custom name, a description and a lock owner in the
 * attributes of a stack and shows them in item names and tooltips. The /itemizer command edits the
 * held stack of the server player. Placing the stack as a block copies the name and description
 * into chunk mod data under a position key; block info, pick block and a restart read them back,
 * and breaking the block removes them. The last test checks that a stack locked by one player
 * cannot be renamed by another.
 */
using System.Text;
using Vintagestory.API.Common;
using Xunit;

namespace Tests
{
    public class ItemizerTests
    {
        [Fact]
        public void CommandEditsTheHeldStack()
        {
            using var s = new HostSession("024_itemizer");
            // The backslash followed by n typed in desc becomes a real newline, and descline
            // appends its text after a <br>.
            s.Run("give game:stick", "/itemizer name Iron Blade", "/itemizer desc First\\nline", "/itemizer descline Second", "/itemizer lock");
            var attrs = s.Host.Server.Player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes;
            Assert.Equal("Iron Blade", attrs.GetString("itemizerName"));
            Assert.Equal("First\nline<br>Second", attrs.GetString("itemizerDesc"));
            // lock stores the uid of the player who locked the stack.
            Assert.Equal(global::Host.GameHost.PlayerUid, attrs.GetString("itemizerLockedBy"));
            Assert.Contains("Item is trusted", s.Run("/itemizer trusted"));
            s.Run("/itemizer unlock", "/itemizer delname", "/itemizer deldesc");
            Assert.False(attrs.HasAttribute("itemizerName") || attrs.HasAttribute("itemizerDesc") || attrs.HasAttribute("itemizerLocked"));
            // name with no text is refused with an error.
            Assert.Contains("[error] [Itemizer] Please provide a name or desc.", s.Run("/itemizer name"));
        }

        [Fact]
        public void HeldNameShowsTheCustomName()
        {
            using var s = new HostSession("024_itemizer");
            // The custom name appears in italics for both an item stack and a block stack.
            Assert.Contains("1x <i>Iron Blade</i>", s.Run("give game:stick", "/itemizer name Iron Blade", "inv"));
            Assert.Contains("1x <i>Old Door</i>", s.Run("give game:planks-oak", "/itemizer name Old Door", "inv"));
        }

        [Fact]
        public void TooltipShowsTheDescriptionAndShiftShowsTheStockLines()
        {
            using var s = new HostSession("024_itemizer");
            var plain = s.Run("give game:clothes-shirt", "/itemizer desc Mended twice", "inv");
            // Without shift the stock lines, such as Worn on, are hidden; with shift they appear
            // after the description.
            Assert.DoesNotContain("Worn on", plain);
            var shifted = s.Run("shift on", "inv");
            Assert.Contains("<i>Mended twice</i>", shifted);
            Assert.Contains("Worn on: upperbody", shifted);
            Assert.True(shifted.IndexOf("Mended twice") < shifted.IndexOf("Worn on"));
            var stick = s.Run("shift off", "give game:stick", "/itemizer desc Just wood", "inv");
            Assert.Contains("<i>Just wood</i>", stick);
            // Without shift the stick's stock Max stack size line is hidden too.
            Assert.DoesNotContain("Max stack size", stick);
        }

        [Fact]
        public void DescriptionIsWrittenOnceIntoTheSameTooltip()
        {
            using var s = new HostSession("024_itemizer");
            s.Run("give game:stick", "/itemizer desc Just wood");
            var slot = s.Host.Client.Player.InventoryManager.ActiveHotbarSlot;
            var dsc = new StringBuilder();
            // Calling GetHeldItemInfo twice into the same builder must still show the description
            // only once.
            slot.Itemstack.Collectible.GetHeldItemInfo(slot, dsc, s.Host.Client.World, false);
            slot.Itemstack.Collectible.GetHeldItemInfo(slot, dsc, s.Host.Client.World, false);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(dsc.ToString(), "Just wood"));
        }

        [Fact]
        public void PlacedBlockKeepsNameAndDescription()
        {
            using var s = new HostSession("024_itemizer");
            s.Run("give game:planks-oak 2", "/itemizer name Old Door", "/itemizer desc Creaks", "place game:planks-oak 40 1 70");
            // With 32-block chunks, block 40 1 70 lies in chunk 1 0 2, and the key is the position
            // text followed by -itemizername.
            var chunk = s.Host.Server.World.ChunkProvider.GetChunk(1, 0, 2);
            Assert.Equal("Old Door", chunk.GetModdata<string>("40, 1, 70-itemizername"));
            var info = s.Run("block 40 1 70");
            Assert.Contains("Name: Old Door", info);
            Assert.Contains("Creaks", info);
        }

        [Fact]
        public void PickBlockCopiesBackAndBreakingRemoves()
        {
            using var s = new HostSession("024_itemizer");
            s.Run("give game:planks-oak", "/itemizer name Old Door", "/itemizer desc Creaks", "place game:planks-oak 3 1 3");
            // Picking the block gives back a stack with the stored name and description.
            Assert.Contains("1x <i>Old Door</i>", s.Run("pick 3 1 3", "inv"));
            Assert.Equal("Creaks", s.Host.Server.Player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.GetString("itemizerDesc"));
            s.Run("break 3 1 3");
            // Block 3 1 3 is in chunk 0 0 0, and breaking it removes both entries.
            var chunk = s.Host.Server.World.ChunkProvider.GetChunk(0, 0, 0);
            Assert.Null(chunk.GetModdata("3, 1, 3-itemizername"));
            Assert.Null(chunk.GetModdata("3, 1, 3-itemizerdesc"));
        }

        [Fact]
        public void PlacedBlockNameIsKeptAcrossARestart()
        {
            var data = Directory.CreateTempSubdirectory();
            using (var s = new HostSession(data, "024_itemizer"))
                s.Run("give game:planks-oak", "/itemizer name Old Door", "/itemizer desc Creaks", "place game:planks-oak 40 1 70", "quit");
            using var again = new HostSession(data, "024_itemizer");
            var info = again.Run("block 40 1 70");
            Assert.Contains("Name: Old Door", info);
            Assert.Contains("Creaks", info);
        }

        [Fact]
        public void AJoinedPlayerMayNotRenameAStackSomeoneElseLocked()
        {
            using var s = new HostSession("024_itemizer");
            // Player locks the stick and drops it, then Bob joins and one tick runs for him before
            // he tries to rename.
            s.Run("give game:stick", "/itemizer lock", "drop", "join Bob", "as Bob tick 1");
            Assert.Contains("[error] [Itemizer] This item has been locked by Player.", s.Run("as Bob /itemizer name Mine"));
            var bob = s.Host.Server.WorldImpl.OtherPlayers.Single();
            // Bob's held stack has no name, so the refused rename left it unchanged.
            Assert.False(bob.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.HasAttribute("itemizerName"));
        }
    }
}
