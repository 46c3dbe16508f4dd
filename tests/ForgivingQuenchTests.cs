/*
 * Runs the 009_ForgivingQuench mod in a fresh host for each test and checks that a failed quench
 * of an iron work item costs durability instead of destroying it, until the loss is more than what
 * is left. Most tests send console lines through HostSession and then read the remaining
 * durability of the held stack. Two tests first write ForgivingQuench_Config.json into a temporary
 * data folder, one to check a configured loss and one to check the fallback when the file is
 * broken. Another test compares the server and client item definitions to show that the added
 * durability exists only on the server.
 */
using Host;
using Vintagestory.API.Common;
using Xunit;

namespace Tests
{
    public class ForgivingQuenchTests
    {
        const string Mod = "009_ForgivingQuench";

        /// <summary>
        /// Reads the active hotbar stack of the server player, so it is null once the item has
        /// shattered.
        /// </summary>
        static ItemStack Held(HostSession s) => s.Host.Server.Player.InventoryManager.ActiveHotbarSlot.Itemstack;

        static int Durability(HostSession s) => Held(s).Collectible.GetRemainingDurability(Held(s));

        [Fact]
        public void FailedQuenchCostsDurabilityInsteadOfShattering()
        {
            using var s = new HostSession(Mod);
            Assert.Contains("Cooled Iron work item in water", s.Run("give game:workitem-iron", "heat 1200", "quench"));
            // heat 1200 makes the quench fail, and with the default loss of 30 the starting 100
            // drops to 70.
            Assert.Equal(70, Durability(s));
            Assert.Contains(s.Host.Effects, e => e.StartsWith("server sound game:sounds/effect/toolbreak"));
            // A failed quench plays the tool break sound and emits 10 particle cubes; when the
            // item shatters in a later test, 30 are expected.
            Assert.Contains(s.Host.Effects, e => e.StartsWith("server particles 10 cubes of game:workitem-iron"));
        }

        [Fact]
        public void SuccessfulQuenchKeepsTheBuffAndTheDurability()
        {
            using var s = new HostSession(Mod);
            // heat 800 gives a successful quench, and the inv listing then shows the indented
            // Quenched line.
            Assert.Contains("    Quenched", s.Run("give game:workitem-iron", "heat 800", "quench", "inv"));
            Assert.Equal(100, Durability(s));
            // Effects stays empty because a successful quench plays no sound and emits no
            // particles.
            Assert.Empty(s.Host.Effects);
        }

        [Fact]
        public void ConfigFileIsWrittenWithTheDefaultLoss()
        {
            using var s = new HostSession(Mod);
            var file = Path.Combine(s.Host.DataPath, "ModConfig", "ForgivingQuench_Config.json");
            Assert.Equal(30, (int)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file))["QuenchFailDurabilityLoss"]);
        }

        [Fact]
        public void QuenchableItemsWithoutDurabilityGetAHundredOnTheServer()
        {
            using var s = new HostSession(Mod);
            var workItem = s.Host.Server.World.GetItem(new AssetLocation("game:workitem-iron"));
            Assert.Equal(100, workItem.Durability);
            Assert.Contains(workItem.CollectibleBehaviors, b => b.GetType().Name == "QuenchibleToolDurabilityBehaviour");
            Assert.Equal(250, s.Host.Server.World.GetItem(new AssetLocation("game:knife-iron")).Durability);
            // The same item read from the client world still has 0, so the 100 is set on the
            // server side only; the knife at 250 shows that items which already have durability
            // keep their own value.
            Assert.Equal(0, s.Host.Client.World.GetItem(new AssetLocation("game:workitem-iron")).Durability);
        }

        [Fact]
        public void ToolMadeFromTheQuenchedWorkItemKeepsItsDurabilityShare()
        {
            using var s = new HostSession(Mod);
            // The quenched work item goes onto the anvil at 5 1 5, the iron pickaxe recipe is
            // chosen and the hammer finishes it, and the result lands in hotbar slot 1.
            s.Run("place game:anvil-iron 5 1 5", "give game:workitem-iron", "heat 1200", "quench", "use 5 1 5", "recipe 5 1 5 ironpickaxe", "give game:hammer-iron", "use 5 1 5");
            var pickaxe = s.Host.Server.Player.InventoryManager.GetHotbarInventory()[1].Itemstack;
            Assert.Equal("game:pickaxe-iron", pickaxe.Collectible.Code.ToString());
            // After one failed quench the pickaxe is expected at 280 remaining durability and
            // carries the quenched flag.
            Assert.Equal(280, pickaxe.Collectible.GetRemainingDurability(pickaxe));
            Assert.True(pickaxe.Attributes.GetBool("quenched"));
        }

        [Fact]
        public void LossBeyondTheRemainingDurabilityBreaksTheItem()
        {
            using var s = new HostSession(Mod);
            // Three failed quenches take 30 each, so durability goes 100, 70, 40 and then 10.
            s.Run("give game:workitem-iron", "heat 1200", "quench", "heat 1200", "quench", "heat 1200", "quench");
            Assert.Equal(10, Durability(s));
            // A fourth loss of 30 is more than the 10 left, so the item shatters and the slot
            // becomes empty.
            Assert.Contains("Iron work item shattered", s.Run("heat 1200", "quench"));
            Assert.Null(Held(s));
            Assert.Contains(s.Host.Effects, e => e.StartsWith("server particles 30 cubes of game:workitem-iron"));
        }

        [Fact]
        public void ConfiguredLossIsUsedAndABrokenConfigFallsBackToDefaults()
        {
            // A unique temporary folder means the config written here is the one read at startup,
            // and no other test sees it.
            var data = Path.Combine(Path.GetTempPath(), "vshost-" + Guid.NewGuid().ToString("N"));
            var file = Path.Combine(data, "ModConfig", "ForgivingQuench_Config.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "{ \"QuenchFailDurabilityLoss\": 45 }");
            var output = new StringWriter();
            var host = new GameHost(output, data).Start(new[] { Mod });
            try
            {
                foreach (var line in new[] { "give game:workitem-iron", "heat 1200", "quench" }) host.Execute(line);
                var stack = host.Server.Player.InventoryManager.ActiveHotbarSlot.Itemstack;
                // The configured loss of 45 leaves 100 - 45 = 55.
                Assert.Equal(55, stack.Collectible.GetRemainingDurability(stack));
            }
            finally { host.Stop(); }

            // The same folder is reused with an unparsable file to check the fallback.
            File.WriteAllText(file, "{ broken");
            output = new StringWriter();
            host = new GameHost(output, data).Start(new[] { Mod });
            try
            {
                foreach (var line in new[] { "give game:workitem-iron", "heat 1200", "quench" }) host.Execute(line);
                var stack = host.Server.Player.InventoryManager.ActiveHotbarSlot.Itemstack;
                // The default loss of 30 applies again, which gives 70.
                Assert.Equal(70, stack.Collectible.GetRemainingDurability(stack));
            }
            finally { host.Stop(); }
            Assert.Contains("Error: Failed to load ForgivingQuenchConfig.json; using defaults.", output.ToString());
            // The broken file stays as it was and is not overwritten with defaults.
            Assert.Equal("{ broken", File.ReadAllText(file));
        }
    }
}
