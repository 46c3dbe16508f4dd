// The console verbs: one command a line, as a player would drive the game.
using System.Globalization;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Host
{
    public partial class GameHost
    {
        /// <summary>Runs one console line and lets both sides catch up.</summary>
        public void Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            try
            {
                RunVerb(line);
            }
            catch (Exception e)
            {
                Print("[exception] " + (e is System.Reflection.TargetInvocationException t ? t.InnerException : e));
            }
            if (!Quit) Sync();
        }

        void RunVerb(string line)
        {
            if (line[0] == '/' || line[0] == '.')
            {
                RunCommand(line[0] == '/' ? Server : Client, line.Substring(1));
                return;
            }
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "give": Give(words[1], words.Length > 2 ? int.Parse(words[2]) : 1); break;
                case "inv": Inventory(); break;
                case "place": Place(words[1], Pos(words, 2)); break;
                case "look": Look(Pos(words, 1)); break;
                case "block": BlockInfo(Pos(words, 1)); break;
                case "break": Break(Pos(words, 1)); break;
                case "pick": Pick(Pos(words, 1)); break;
                case "shift": foreach (var api in new CoreApi[] { Server, Client }) api.Player.Entity.Controls.ShiftKey = words.Length < 2 || words[1] == "on"; break;
                case "key": Key(words[1], words.Length > 2 ? words[2] : null); break;
                case "tick": AdvanceTime((long)((words.Length > 1 ? Num(words[1]) : 1) * 1000)); Print("Ticked " + (words.Length > 1 ? words[1] : "1") + " s"); break;
                case "pos": PlayerPos(words); break;
                case "motion": PlayerMotion(words); break;
                case "frame": Frame(); break;
                case "slot": NumberKey(int.Parse(words[1])); break;
                case "scroll": Scroll(int.Parse(words[1])); break;
                case "click": Click(words[1], int.Parse(words[2])); break;
                case "drop": Drop(words.Length > 1 ? int.Parse(words[1]) : null); break;
                case "mouse": MouseMove(int.Parse(words[1]), int.Parse(words[2])); break;
                case "quit": Stop(); break;
                case "use": Use(Pos(words, 1), words.Length > 4 ? float.Parse(words[4], CultureInfo.InvariantCulture) : 0); break;
                case "recipe": SelectRecipe(Pos(words, 1), words[4]); break;
                case "helve": Helve(Pos(words, 1)); break;
                case "heat": Heat(float.Parse(words[1], CultureInfo.InvariantCulture)); break;
                case "quench": Quench(); break;
                case "hours": Calendar.SkippedHours += double.Parse(words[1], CultureInfo.InvariantCulture); Print("Calendar at hour " + Calendar.TotalHours.ToString("0.##", CultureInfo.InvariantCulture)); break;
                case "hold": Hold(words.Length > 1 ? float.Parse(words[1], CultureInfo.InvariantCulture) : 0); break;
                case "toss": Toss(Pos(words, 1), words.Length > 4 ? int.Parse(words[4]) : 1); break;
                case "power": Power(Pos(words, 1), float.Parse(words[4], CultureInfo.InvariantCulture)); break;
                default: Print("[error] Unknown verb: " + words[0]); break;
            }
        }

        static BlockPos Pos(string[] words, int at)
            => new BlockPos(int.Parse(words[at], CultureInfo.InvariantCulture), int.Parse(words[at + 1], CultureInfo.InvariantCulture), int.Parse(words[at + 2], CultureInfo.InvariantCulture));

        void RunCommand(CoreApi api, string text)
        {
            int space = text.IndexOf(' ');
            string name = space < 0 ? text : text.Substring(0, space);
            var args = new TextCommandCallingArgs
            {
                Caller = new Caller { Type = EnumCallerType.Player, Player = api.Player, Entity = api.Player.Entity, Pos = api.Player.Entity.Pos.XYZ, CallerPrivileges = api.Player.Privileges },
                RawArgs = new CmdArgs(space < 0 ? "" : text.Substring(space + 1))
            };
            api.ChatCommandsImpl.Execute(name, args, result =>
            {
                if (result.Status == EnumCommandStatus.Success && !string.IsNullOrEmpty(result.StatusMessage)) Print("[chat] " + result.StatusMessage);
                else if (result.Status != EnumCommandStatus.Success && result.Status != EnumCommandStatus.Deferred) Print("[error] " + result.StatusMessage);
            });
        }

        void Give(string code, int quantity)
        {
            var collectible = Server.WorldImpl.GetCollectible(AssetLocation.Create(code));
            if (collectible == null) { Print("[error] No such block or item: " + code); return; }
            var slot = Server.Player.InventoryManager.ActiveHotbarSlot;
            slot.Itemstack = collectible is Block block ? new ItemStack(block, quantity) : new ItemStack((Item)collectible, quantity);
            slot.MarkDirty();
            Print("Gave " + quantity + "x " + collectible.Code);
        }

        /// <summary>Lists the client's copy of the inventory: each stack's name and the tooltip below it.</summary>
        void Inventory()
        {
            var manager = Client.Player.InventoryManager;
            foreach (var inv in manager.Inventories.Values)
            {
                for (int i = 0; i < inv.Count; i++)
                {
                    var slot = inv[i];
                    if (slot.Empty) continue;
                    var active = slot == manager.ActiveHotbarSlot ? " (active)" : "";
                    Print(inv.ClassName + " " + i + active + ": " + slot.StackSize + "x " + slot.Itemstack.GetName());
                    var dsc = new StringBuilder();
                    slot.Itemstack.Collectible.GetHeldItemInfo(slot, dsc, Client.World, false);
                    foreach (var infoLine in dsc.ToString().Split('\n')) if (infoLine.Trim('\0', '\r').Length > 0) Print("    " + infoLine.TrimEnd('\r'));
                }
            }
        }

        /// <summary>Places a block as the player: with the held stack when it is that block, else with a new stack.</summary>
        void Place(string code, BlockPos pos)
        {
            var block = Server.WorldImpl.GetBlock(AssetLocation.Create(code));
            if (block == null) { Print("[error] No such block: " + code); return; }
            var slot = Server.Player.InventoryManager.ActiveHotbarSlot;
            bool fromHand = slot.Itemstack?.Collectible == block;
            var stack = fromHand ? slot.Itemstack : new ItemStack(block);
            string failure = null;
            var sel = new BlockSelection(pos, BlockFacing.UP, block);
            if (!block.TryPlaceBlock(Server.World, Server.Player, stack, sel, ref failure))
            {
                Print("[error] Cannot place " + code + ": " + failure);
                return;
            }
            if (fromHand) { slot.TakeOut(1); slot.MarkDirty(); }
            Print("Placed " + block.Code + " at " + pos);
        }

        void Look(BlockPos pos)
        {
            foreach (var api in new CoreApi[] { Server, Client })
                api.Player.CurrentBlockSelection = new BlockSelection(pos, BlockFacing.UP, api.WorldImpl.GetBlock(pos));
            Print("Looking at " + pos);
        }

        /// <summary>Prints what the client's block info shows: the code, the name and the info text.</summary>
        void BlockInfo(BlockPos pos)
        {
            var block = Client.WorldImpl.GetBlock(pos);
            Print("Block " + block.Code + " at " + pos);
            if (block.BlockId == 0) return;
            Print("Name: " + block.GetPlacedBlockName(Client.World, pos));
            foreach (var infoLine in block.GetPlacedBlockInfo(Client.World, pos, Client.Player).Split('\n')) Print("    " + infoLine);
            var light = block.GetLightHsv(Client.WorldImpl, pos);
            if (light != null && light.Any(v => v != 0)) Print("Light: " + string.Join(",", light));
            BlockHints(block, pos);
        }

        void Break(BlockPos pos)
        {
            var block = Server.WorldImpl.GetBlock(pos);
            if (block.BlockId == 0) { Print("[error] Nothing to break at " + pos); return; }
            block.OnBlockBroken(Server.World, pos, Server.Player);
            Print("Broke " + block.Code + " at " + pos);
        }

        /// <summary>Pick block: the block's stack goes into the active hotbar slot.</summary>
        void Pick(BlockPos pos)
        {
            var block = Server.WorldImpl.GetBlock(pos);
            var stack = block.OnPickBlock(Server.World, pos);
            if (stack == null) return;
            var slot = Server.Player.InventoryManager.ActiveHotbarSlot;
            slot.Itemstack = stack;
            slot.MarkDirty();
            Print("Picked " + stack.StackSize + "x " + stack.Collectible.Code);
        }

        /// <summary>Right-click on a block, held for the given seconds: interact start, step, stop, on the client and then the server.</summary>
        void Use(BlockPos pos, float seconds)
        {
            var used = Server.WorldImpl.GetBlock(pos).Code;
            bool handled = false;
            foreach (var api in new CoreApi[] { Client, Server })
            {
                var block = api.WorldImpl.GetBlock(pos);
                var sel = new BlockSelection(pos.Copy(), BlockFacing.UP, block);
                api.Player.CurrentBlockSelection = sel;
                handled = block.OnBlockInteractStart(api.World, api.Player, sel);
                if (!handled) continue;
                int steps = 0;
                while (steps < Math.Round(seconds * 10) && block.OnBlockInteractStep(steps / 10f, api.World, api.Player, sel)) steps++;
                block.OnBlockInteractStop(steps / 10f, api.World, api.Player, sel);
            }
            var now = Server.WorldImpl.GetBlock(pos).Code;
            Print((handled ? "Used " : "Nothing happened using ") + used + " at " + pos);
            if (handled && !now.Equals(used)) Print("Used " + now + " at " + pos);
        }

        /// <summary>Picks a smithing recipe (recipes/smithing/, by name) for the work item on the anvil, as the anvil's recipe dialog does.</summary>
        void SelectRecipe(BlockPos pos, string name)
        {
            if (Server.WorldImpl.GetBlockEntity(pos) is not Vintagestory.GameContent.BlockEntityAnvil anvil || anvil.WorkItemStack == null) { Print("[error] No work item on an anvil at " + pos); return; }
            var recipe = Assets.GetMany("recipes/smithing/").Select(a => a.ToObject<Vintagestory.GameContent.SmithingRecipe>()).FirstOrDefault(r => r.Name == AssetLocation.Create(name));
            if (recipe == null) { Print("[error] No smithing recipe " + name); return; }
            anvil.SelectedRecipe = recipe;
            anvil.MarkDirty();
            Print("Selected recipe " + recipe.Name);
        }

        /// <summary>The helve hammer strikes the anvil: it asks the work item how it may be worked there.</summary>
        void Helve(BlockPos pos)
        {
            if (Server.WorldImpl.GetBlockEntity(pos) is not Vintagestory.GameContent.BlockEntityAnvil anvil || anvil.WorkItemStack?.Collectible is not Vintagestory.GameContent.ItemWorkItem workItem) { Print("[error] No work item on an anvil at " + pos); return; }
            if (anvil.SelectedRecipe == null) { Print("[error] No recipe selected on the anvil at " + pos); return; }
            Print("Helve hammer: " + workItem.GetHelveWorkableMode(anvil.WorkItemStack, anvil));
        }

        /// <summary>Heats the held stack to the temperature, as a forge does.</summary>
        void Heat(float temperature)
        {
            var slot = Server.Player.InventoryManager.ActiveHotbarSlot;
            if (slot.Empty) { Print("[error] Nothing held to heat"); return; }
            slot.Itemstack.Collectible.SetTemperature(Server.World, slot.Itemstack, temperature);
            slot.MarkDirty();
            Print("Heated " + slot.Itemstack.GetName() + " to " + temperature + "°C");
        }

        /// <summary>Dips the held stack into water until it has cooled.</summary>
        void Quench()
        {
            var slot = Server.Player.InventoryManager.ActiveHotbarSlot;
            if (slot.Empty) { Print("[error] Nothing held to quench"); return; }
            string name = slot.Itemstack.GetName();
            Vintagestory.GameContent.CollectibleBehaviorQuenchable.CoolInWater(Server.World, slot, Server.Player.Entity.Pos.XYZ);
            Print(slot.Empty ? name + " shattered" : "Cooled " + name + " in water");
        }

        /// <summary>The interaction hints shown while looking at the block; a hint whose matching stacks come back empty is hidden.</summary>
        void BlockHints(Block block, BlockPos pos)
        {
            var sel = new BlockSelection(pos.Copy(), BlockFacing.UP, block);
            foreach (var wi in block.GetPlacedBlockInteractionHelp(Client.World, sel, Client.Player) ?? new Vintagestory.API.Client.WorldInteraction[0])
            {
                var stacks = wi.GetMatchingStacks != null ? wi.GetMatchingStacks(wi, sel, null) : wi.Itemstacks;
                if (wi.GetMatchingStacks != null && (stacks == null || stacks.Length == 0)) continue;
                Print("Hint: " + (wi.HotKeyCode != null ? wi.HotKeyCode + " + " : "") + wi.MouseButton + " click: " + Vintagestory.API.Config.Lang.Get(wi.ActionLangCode)
                    + (stacks?.Length > 0 ? " with " + string.Join(" or ", stacks.Select(st => st.StackSize + "x " + st.Collectible.Code)) : ""));
            }
        }

        /// <summary>Right-click with the held stack at what the player looks at, held for the given seconds: start, steps of 0.1 s, stop, on the client and then the server.</summary>
        void Hold(float seconds)
        {
            foreach (var api in new CoreApi[] { Client, Server })
            {
                var slot = api.Player.InventoryManager.ActiveHotbarSlot;
                if (slot.Empty) { if (api == Server) Print("[error] Nothing held"); continue; }
                var collectible = slot.Itemstack.Collectible;
                var sel = api.Player.CurrentBlockSelection?.Clone();
                var handling = EnumHandHandling.NotHandled;
                collectible.OnHeldInteractStart(slot, api.Player.Entity, sel, null, true, ref handling);
                int steps = 0;
                if (handling != EnumHandHandling.NotHandled)
                    while (steps < Math.Round(seconds * 10) && !slot.Empty && collectible.OnHeldInteractStep((steps + 1) / 10f, slot, api.Player.Entity, sel, null)) steps++;
                if (!slot.Empty) collectible.OnHeldInteractStop(steps / 10f, slot, api.Player.Entity, sel, null);
            }
            Print("Held right-click for " + seconds.ToString(CultureInfo.InvariantCulture) + " s");
        }

        /// <summary>Throws n of the held stack from the position: it falls onto the first block below, which feels the impact.</summary>
        void Toss(BlockPos pos, int quantity)
        {
            var slot = Server.Player.InventoryManager.ActiveHotbarSlot;
            if (slot.Empty) { Print("[error] Nothing held to toss"); return; }
            var stack = slot.TakeOut(quantity);
            slot.MarkDirty();
            var entity = (Vintagestory.API.Common.Entities.EntityItem)Server.WorldImpl.SpawnItemEntity(stack, new Vec3d(pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5));
            var below = pos.Copy();
            while (below.Y > 0 && Server.WorldImpl.GetBlockId(below) == 0) below.Y--;
            var block = Server.WorldImpl.GetBlock(below);
            if (block.BlockId != 0) block.OnEntityCollide(Server.World, entity, below.Copy(), BlockFacing.UP, new Vec3d(0, -0.5, 0), true);
            if (!entity.Alive) { Server.WorldImpl.Entities.Remove(entity); Print("The " + stack.GetName() + " landed on " + block.Code + " and was taken in"); }
            else Print(entity.Itemstack.StackSize + "x " + entity.Itemstack.GetName() + " lies on " + block.Code + " at " + below);
        }

        /// <summary>Drives the mechanical power block at the position with a network turning at that speed (0 stops it), on both sides.</summary>
        void Power(BlockPos pos, float speed)
        {
            foreach (var api in new CoreApi[] { Server, Client })
            {
                var mp = api.WorldImpl.GetBlockEntity(pos)?.GetBehavior<Vintagestory.GameContent.Mechanics.BEBehaviorMPBase>();
                if (mp == null) { if (api == Server) Print("[error] No mechanical power block at " + pos); return; }
                if (speed == 0) mp.LeaveNetwork();
                else mp.JoinNetwork(new Vintagestory.GameContent.Mechanics.MechanicalNetwork { Speed = speed, clientSpeed = speed });
                if (api == Server) Print(speed == 0 ? "Power off at " + pos : "Network at " + pos + " turns at speed " + mp.Network.Speed.ToString("0.###", CultureInfo.InvariantCulture));
            }
        }
    }
}
