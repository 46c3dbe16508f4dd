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
            if (Quit) return;
            Sync();
            QuietFrame();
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
                case "look": Look(Pos(words, 1), Face(words, 4)); break;
                case "block": BlockInfo(Pos(words, 1)); break;
                case "break": Break(Pos(words, 1)); break;
                case "pick": Pick(Pos(words, 1)); break;
                case "shift": foreach (var api in new CoreApi[] { Server, Client }) api.Player.Entity.Controls.ShiftKey = words.Length < 2 || words[1] == "on"; break;
                case "ctrl": foreach (var api in new CoreApi[] { Server, Client }) api.Player.Entity.Controls.CtrlKey = words.Length < 2 || words[1] == "on"; break;
                case "key": Key(words[1], words.Length > 2 ? words[2] : null); break;
                case "tick": Tick(words.Length > 1 ? float.Parse(words[1], CultureInfo.InvariantCulture) : 1); break;
                case "pos": PlayerPos(words); break;
                case "motion": PlayerMotion(words); break;
                case "frame": Frame(); break;
                case "slot": NumberKey(int.Parse(words[1])); break;
                case "scroll": Scroll(int.Parse(words[1])); break;
                case "click":
                    if (words[1] == "left" || words[1] == "right")
                        ClickBlock(words[1] == "left", Pos(words, 2), words.Length > 5 ? BlockFacing.FromCode(words[5]) : BlockFacing.UP, words.Length > 7 ? new[] { double.Parse(words[6], CultureInfo.InvariantCulture), double.Parse(words[7], CultureInfo.InvariantCulture) } : null);
                    else if (int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int clickX)) Client.InputImpl.Click(clickX, int.Parse(words[2], CultureInfo.InvariantCulture));
                    else if (words.Length > 2 && Client.Player.InventoryManager.GetOwnInventory(words[1]) != null) Click(words[1], int.Parse(words[2]));
                    else ClickElement(words[1], words.Length > 2 ? int.Parse(words[2]) : 0);
                    break;
                case "drop": Drop(words.Length > 1 ? int.Parse(words[1]) : null); break;
                case "mouse": MouseMove(int.Parse(words[1], CultureInfo.InvariantCulture), int.Parse(words[2], CultureInfo.InvariantCulture)); break;
                case "quit": Stop(); break;
                case "use":
                    if (words.Length > 6) Use(Pos(words, 1), null, BlockFacing.UP, hit: new Vec3d(double.Parse(words[4], CultureInfo.InvariantCulture), double.Parse(words[5], CultureInfo.InvariantCulture), double.Parse(words[6], CultureInfo.InvariantCulture)));
                    else Use(Pos(words, 1), words.Length > 4 && float.TryParse(words[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float useSeconds) ? useSeconds : null, Face(words, 4));
                    break;
                case "recipe": SelectRecipe(Pos(words, 1), words[4]); break;
                case "helve": Helve(Pos(words, 1)); break;
                case "heat": Heat(float.Parse(words[1], CultureInfo.InvariantCulture)); break;
                case "quench": Quench(); break;
                case "hours": Hours(double.Parse(words[1], CultureInfo.InvariantCulture), words.Length > 2 && words[2] == "once"); break;
                case "hold": Hold(words.Length > 1 ? float.Parse(words[1], CultureInfo.InvariantCulture) : 3); break;
                case "toss": Toss(Pos(words, 1), words.Length > 4 ? int.Parse(words[4]) : 1); break;
                case "power": Power(Pos(words, 1), float.Parse(words[4], CultureInfo.InvariantCulture)); break;
                case "worldconfig": SetWorldConfig(words[1], words[2]); break;
                case "satiety": Satiety(float.Parse(words[1], CultureInfo.InvariantCulture)); break;
                case "fill": Fill(words[1], int.Parse(words[2]), words.Length > 5 ? Pos(words, 3) : null, words.Skip(3).ToArray()); break;
                case "spawn": Spawn(words[1], SpawnPos(words, 2), words.Length > 5 ? words[5] : null, words.Length > 6 ? int.Parse(words[6]) : 1); break;
                case "kill": Kill(long.Parse(words[1])); break;
                case "trade": Trade(long.Parse(words[1]), words.Skip(2).ToArray()); break;
                case "talk": Talk(long.Parse(words[1])); break;
                case "tp": Teleport(words.Skip(1).Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray()); break;
                case "join": Join(words[1]); break;
                case "as": RunAs(words[1], line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(2) ?? ""); break;
                case "gamemode": GameMode(words[1]); break;
                case "type": Client.InputImpl.Type(line.Substring(line.IndexOf(' ') + 1)); break;
                case "wheel": Client.InputImpl.Wheel(int.Parse(words[1], CultureInfo.InvariantCulture)); break;
                case "aim": Aim(Vec(words, 1)); break;
                case "interact": Interact(Vec(words, 1)); break;
                case "lightning": Lightning(Pos(words, 1)); break;
                case "gen": Generate(int.Parse(words[1]), int.Parse(words[2]), words.Length > 4 ? int.Parse(words[3]) : int.Parse(words[1]), words.Length > 4 ? int.Parse(words[4]) : int.Parse(words[2])); break;
                case "take": Take(int.Parse(words[1])); break;
                case "put": Put(int.Parse(words[1])); break;
                case "close": CloseInventories(); break;
                case "boxes": Boxes(Pos(words, 1)); break;
                case "toolmode": ToolMode(words.Length > 1 ? int.Parse(words[1]) : -1); break;
                case "craft": Craft(); break;
                case "chunk": Chunk(words[1] == "load", words.Skip(2).Select(int.Parse).ToArray()); break;
                case "climate": SetClimate(words); UpdateClientClimate(); break;
                case "weather": SetWeather(words[1], words[2]); break;
                case "particle": SpawnInsect(Vec(words, 1)); break;
                case "waypoint": Waypoint(words); break;
                case "gui": GuiInput(words[1], line.Split(' ', 3).ElementAtOrDefault(2)); break;
                case "walk": if (words.Length > 4) WalkEntity(long.Parse(words[4]), Pos(words, 1)); else WalkPlayer(Pos(words, 1)); break;
                case "land": LandOnGround(double.Parse(words[1], CultureInfo.InvariantCulture)); break;
                case "book": Book(words[1], line.Split(' ', 3).ElementAtOrDefault(2) ?? ""); break;
                default: Print("[error] Unknown verb: " + words[0]); break;
            }
        }

        static BlockPos Pos(string[] words, int at)
            => new BlockPos(int.Parse(words[at], CultureInfo.InvariantCulture), int.Parse(words[at + 1], CultureInfo.InvariantCulture), int.Parse(words[at + 2], CultureInfo.InvariantCulture));

        static Vec3d Vec(string[] words, int at)
            => new Vec3d(double.Parse(words[at], CultureInfo.InvariantCulture), double.Parse(words[at + 1], CultureInfo.InvariantCulture), double.Parse(words[at + 2], CultureInfo.InvariantCulture));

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
            if (!Server.World.Claims.TryAccess(Server.Player, pos, EnumBlockAccessFlags.BuildOrBreak)) return;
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

        void Look(BlockPos pos, BlockFacing face)
        {
            foreach (var api in new CoreApi[] { Server, Client })
                api.Player.CurrentBlockSelection = new BlockSelection(pos, face, api.WorldImpl.GetBlock(pos));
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
            if (!Server.World.Claims.TryAccess(Server.Player, pos, EnumBlockAccessFlags.BuildOrBreak)) return;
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

        void SelectSlot(int number)
        {
            Server.Player.InventoryManager.ActiveHotbarSlotNumber = number;
            Print("Active hotbar slot " + number);
        }

        static BlockFacing Face(string[] words, int at) => words.Length > at ? BlockFacing.FromCode(words[at]) ?? BlockFacing.UP : BlockFacing.UP;

        /// <summary>Sets the player's satiety (how full they are, of 1500).</summary>
        void Satiety(float value)
        {
            Server.Player.Entity.WatchedAttributes.GetOrAddTreeAttribute("hunger").SetFloat("currentsaturation", value);
            Print("Satiety " + value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Puts a liquid portion into the held container's contents, or into the last slot of the container block at a position.</summary>
        void Fill(string code, int amount, BlockPos pos, string[] meal)
        {
            if (Server.WorldImpl.GetItem(AssetLocation.Create(code)) is not Item liquid) { Print("[error] No such item: " + code); return; }
            if (pos != null)
            {
                var be = Server.WorldImpl.GetBlockEntity(pos);
                if (be is not IBlockEntityContainer container) { Print("[error] No container at " + pos); return; }
                var slot = container.Inventory[container.Inventory.Count - 1];
                slot.Itemstack = new ItemStack(liquid, amount);
                slot.MarkDirty();
                be.MarkDirty(true);
                Print("Filled " + amount + "x " + liquid.Code + " into " + be.Block.Code + " at " + pos);
                return;
            }
            var held = Server.Player.InventoryManager.ActiveHotbarSlot;
            if (held.Empty) { Print("[error] Nothing held to fill"); return; }
            if (pos == null && FillMeal(held, liquid, amount, meal)) return;
            held.Itemstack.Attributes.GetOrAddTreeAttribute("contents").SetItemstack("0", new ItemStack(liquid, amount));
            held.MarkDirty();
            Print("Filled " + amount + "x " + liquid.Code + " into the held " + held.Itemstack.Collectible.Code);
        }

        /// <summary>`fill &lt;code&gt; &lt;n&gt; [servings [recipe]]` with a meal held: the meal takes the stack among its contents, with the
        /// servings (1 by default) and the recipe code, if given.</summary>
        bool FillMeal(ItemSlot held, Item item, int amount, string[] args)
        {
            if (held.Itemstack.Collectible is not Vintagestory.GameContent.IBlockMealContainer meal) return false;
            var stack = held.Itemstack;
            var contents = meal.GetNonEmptyContents(Server.World, stack).Append(new ItemStack(item, amount)).ToArray();
            float servings = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 1;
            meal.SetContents(args.Length > 1 ? args[1] : meal.GetRecipeCode(Server.World, stack), stack, contents, servings);
            held.MarkDirty();
            Print("The held " + stack.Collectible.Code + " holds " + string.Join(", ", contents.Select(c => c.StackSize + "x " + c.Collectible.Code)) + ", " + servings + " servings");
            return true;
        }

        /// <summary>Sets a world config value on both sides: true/false, a number, or text.</summary>
        void SetWorldConfig(string key, string value)
        {
            foreach (var api in new CoreApi[] { Server, Client })
            {
                var config = api.World.Config;
                if (bool.TryParse(value, out var b)) config.SetBool(key, b);
                else if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) config.SetDouble(key, d);
                else config.SetString(key, value);
            }
            Print("World config " + key + " = " + value);
        }

        /// <summary>The player kills the entity: it dies and the server's OnEntityDeath handlers learn who did it.</summary>
        void Kill(long entityId)
        {
            var entity = Server.WorldImpl.Entities.FirstOrDefault(e => e.EntityId == entityId && e.Alive);
            if (entity == null) { Print("[error] No live entity #" + entityId); return; }
            entity.Alive = false;
            var clientCopy = Client.WorldImpl.GetEntityById(entityId);
            if (clientCopy != null) clientCopy.Alive = false;
            Server.EventImpl.RaiseEntityDeath(entity, new DamageSource { Source = EnumDamageSource.Player, Type = EnumDamageType.SlashingAttack, SourceEntity = Server.Player.Entity, CauseEntity = Server.Player.Entity });
            Print("Killed " + entity.Code + " #" + entityId);
        }

        /// <summary>Trades with a trader: "trade id" opens the trade and lists its goods; "trade id buy n [times]" puts
        /// selling slot n in the cart; "trade id sell" puts the held stack in the selling cart. Totals are the inventory's.</summary>
        void Trade(long entityId, string[] args)
        {
            if (Server.WorldImpl.Entities.FirstOrDefault(e => e.EntityId == entityId) is not Vintagestory.GameContent.EntityTradingHumanoid trader || !trader.Alive)
            {
                Print("[error] No trader #" + entityId);
                return;
            }
            var inv = trader.Inventory;
            if (args.Length == 0)
            {
                trader.OnReceivedClientPacket(Server.Player, Vintagestory.GameContent.EntityTradingHumanoid.PlayerOpenTradePacketId, null);
                Print("Trading with " + trader.GetName() + " #" + entityId);
                if (Client.WorldImpl.GetEntityById(entityId) is Vintagestory.GameContent.EntityTradingHumanoid clientTrader)
                {
                    var dialog = new Vintagestory.GameContent.GuiDialogTrader(clientTrader.Inventory, clientTrader, Client);
                    Client.GuiImpl.RegisterDialog(dialog);
                    dialog.TryOpen();
                }
                for (int i = 0; i < inv.SellingSlots.Count; i++) Print("  sells " + i + ": " + inv.SellingSlots[i].StackSize + "x " + inv.SellingSlots[i].Itemstack.GetName() + " for " + inv.SellingSlots[i].Price + " gears");
                for (int i = 0; i < inv.BuyingSlots.Count; i++) Print("  buys " + i + ": " + inv.BuyingSlots[i].StackSize + "x " + inv.BuyingSlots[i].Itemstack.GetName() + " for " + inv.BuyingSlots[i].Price + " gears");
            }
            else if (args[0] == "buy")
            {
                inv.AddToBuyingCart(int.Parse(args[1]), args.Length > 2 ? int.Parse(args[2]) : 1);
                Print("Total cost: " + inv.GetTotalCost() + " gears");
            }
            else if (args[0] == "sell")
            {
                if (!inv.AddToSellingCart(Server.Player.InventoryManager.ActiveHotbarSlot)) { Print("[error] The trader does not buy that"); return; }
                Server.Player.InventoryManager.ActiveHotbarSlot.MarkDirty();
                Print("Total gain: " + inv.GetTotalGain() + " gears");
            }
        }

        /// <summary>Starts a conversation with the entity, as right-clicking a trader does.</summary>
        void Talk(long entityId)
        {
            var entity = Server.WorldImpl.GetEntityById(entityId);
            if (entity == null || !entity.Alive) { Print("[error] No live entity #" + entityId); return; }
            entity.OnReceivedClientPacket(Server.Player, Vintagestory.GameContent.EntityBehaviorConversable.BeginConvoPacketId, null);
            Print("Talking to " + entity.GetName() + " #" + entityId);
        }

        /// <summary>Clicks the element with this key in an open dialog: a tab (by index), a button, or a list's cell (by index).</summary>
        void ClickElement(string key, int index)
        {
            foreach (var dialog in Client.GuiImpl.OpenedGuis)
            {
                switch (dialog.SingleComposer?.GetElement(key))
                {
                    case Vintagestory.API.Client.GuiElementHorizontalTabs tabs: Print("Clicked tab " + tabs.tabs[index].Name); tabs.SetValue(index); return;
                    case Vintagestory.API.Client.GuiElementTextButton button: Print("Clicked " + button.Text + (button.Click() ? "" : " (nothing happened)")); return;
                    case Vintagestory.API.Client.GuiElement element when element.GetType().GetMethod("Click") is { } click:
                        Print("Clicked " + key + " row " + index); click.Invoke(element, new object[] { index }); return;
                }
            }
            Print("[error] No element " + key + " in an open dialog");
        }

        /// <summary>Moves the console player to x y z, on both sides.</summary>
        void Teleport(double[] xyz)
        {
            foreach (var api in new CoreApi[] { Server, Client })
            {
                api.Player.Entity.Pos.SetPos(xyz[0], xyz[1], xyz[2]);
                api.Player.Entity.ServerPos.SetPos(xyz[0], xyz[1], xyz[2]);
            }
            Print("Teleported to " + Server.Player.Entity.Pos.XYZ);
        }

        /// <summary>Another player joins the server (no client of their own): a target for grants and transfers.</summary>
        void Join(string name)
        {
            var player = new Player(this, Server, name.ToLowerInvariant() + "-uid", name);
            player.PrivilegeSet.IntersectWith(new[] { Privilege.chat, Privilege.build, Privilege.useblock, Privilege.claimland });
            Server.WorldImpl.OtherPlayers.Add(player);
            Server.EventImpl.RaisePlayerJoin(player);
            Print(name + " joined");
        }

        /// <summary>
        /// Right-click on a block at a face, client first: the block's interaction (start, then steps of 0.1 s for the seconds given, then stop),
        /// else the held item's; with sneakItemFirst (a click while sneaking), the held item first. The selection keeps the player's
        /// hit point when keepHit is set, else takes the hit point given (default the block's middle). The client's in-world action
        /// handlers see the click first: when one handles it, or the player may not use the block there, nothing else happens.
        /// Returns what took it: "block", "item" or "nothing" (on the server).
        /// </summary>
        string Use(BlockPos pos, float? seconds, BlockFacing face, bool sneakItemFirst = false, bool keepHit = false, Vec3d hit = null)
        {
            var used = Server.WorldImpl.GetBlock(pos).Code;
            foreach (var api in new CoreApi[] { Client, Server })
            {
                var sel = new BlockSelection(pos.Copy(), face ?? BlockFacing.UP, api.WorldImpl.GetBlock(pos));
                sel.HitPosition = keepHit && api.Player.CurrentBlockSelection?.HitPosition != null ? api.Player.CurrentBlockSelection.HitPosition : hit ?? new Vec3d(0.5, 0.5, 0.5);
                api.Player.CurrentBlockSelection = sel;
            }
            if (Client.InputImpl.RaiseInWorldAction(EnumEntityAction.InWorldRightMouseDown, true) != EnumHandling.PassThrough
                || !Server.World.Claims.TryAccess(Server.Player, pos, EnumBlockAccessFlags.Use))
            {
                Client.InputImpl.RaiseInWorldAction(EnumEntityAction.InWorldRightMouseDown, false);
                return "nothing";
            }
            bool handled = false;
            string result = null;
            foreach (var api in new CoreApi[] { Client, Server })
            {
                var block = api.WorldImpl.GetBlock(pos);
                var sel = api.Player.CurrentBlockSelection;
                var slot = api.Player.InventoryManager.ActiveHotbarSlot;
                string held = slot.Itemstack?.Collectible.Code?.ToString() ?? "hand";
                bool BlockTakes()
                {
                    if (!block.OnBlockInteractStart(api.World, api.Player, sel)) return false;
                    if (seconds == null)
                    {
                        if (block.OnBlockInteractStep(0, api.World, api.Player, sel)) block.OnBlockInteractStop(0, api.World, api.Player, sel);
                    }
                    else
                    {
                        int steps = 0;
                        while (steps < Math.Round(seconds.Value * 10) && block.OnBlockInteractStep(steps / 10f, api.World, api.Player, sel)) steps++;
                        block.OnBlockInteractStop(steps / 10f, api.World, api.Player, sel);
                    }
                    return true;
                }
                bool ItemTakes()
                {
                    if (slot.Empty) return false;
                    var handling = EnumHandHandling.NotHandled;
                    slot.Itemstack.Collectible.OnHeldInteractStart(slot, api.Player.Entity, sel, null, true, ref handling);
                    if (!slot.Empty && handling != EnumHandHandling.NotHandled) slot.Itemstack.Collectible.OnHeldInteractStop(0, slot, api.Player.Entity, sel, null);
                    return handling != EnumHandHandling.NotHandled;
                }
                string by = sneakItemFirst && api.Player.Entity.Controls.ShiftKey
                    ? ItemTakes() ? "item" : BlockTakes() ? "block" : "nothing"
                    : BlockTakes() ? "block" : ItemTakes() ? "item" : "nothing";
                if (api == Server)
                {
                    Print("Used " + held + " on " + block.Code + " at " + pos + ": taken by " + by);
                    handled = by != "nothing";
                    result = by;
                }
            }
            Client.InputImpl.RaiseInWorldAction(EnumEntityAction.InWorldRightMouseDown, false);
            var now = Server.WorldImpl.GetBlock(pos).Code;
            Print((handled ? "Used " : "Nothing happened using ") + used + " at " + pos);
            if (handled && !now.Equals(used)) Print("Used " + now + " at " + pos);
            return result;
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

        /// <summary>Skips the calendar ahead an hour at a time, letting two seconds of ticks run in each (the skip leaves room for
        /// them, so n hours pass in all): listeners see each hour. With "once", the hours are skipped at once and one tick runs.</summary>
        void Hours(double hours, bool once)
        {
            if (once)
            {
                Calendar.SkippedHours += hours;
                AdvanceTime(50);
                hours = 0;
            }
            double tickHours = 2000 / GameCalendar.MillisecondsPerHour;
            for (double left = hours; left > 0; left -= 1)
            {
                Calendar.SkippedHours += Math.Min(1, left) - tickHours;
                AdvanceTime(2000, 250);
            }
            Print("Calendar at " + Calendar.TotalHours.ToString("0.##", CultureInfo.InvariantCulture) + " hours");
            Print("Time: day " + Calendar.TotalDays.ToString("0.00", CultureInfo.InvariantCulture) + ", hour " + Calendar.HourOfDay.ToString("0.0", CultureInfo.InvariantCulture));
        }

        /// <summary>Sets the player's game mode on both sides.</summary>
        void GameMode(string mode)
        {
            var gameMode = Enum.Parse<EnumGameMode>(mode, true);
            foreach (var api in new CoreApi[] { Server, Client }) api.Player.WorldData.CurrentGameMode = gameMode;
            Print("Game mode: " + gameMode);
        }

        /// <summary>A hotkey: pressed (fired once), or held down / let go (fired when it goes down).</summary>
        /// <summary>Holds right-click with the held item for the given seconds, in steps of 0.1 s, at the block looked at; the
        /// player lets go when the item's interaction ends.</summary>
        void Hold(float seconds)
        {
            var running = new List<CoreApi>();
            foreach (var api in new CoreApi[] { Client, Server })
            {
                var slot = api.Player.InventoryManager.ActiveHotbarSlot;
                if (slot.Empty) { Print("[error] Nothing held"); return; }
                api.Player.Entity.Controls.RightMouseDown = true;
                var handling = EnumHandHandling.NotHandled;
                slot.Itemstack.Collectible.OnHeldInteractStart(slot, api.Player.Entity, api.Player.CurrentBlockSelection, null, true, ref handling);
                if (handling != EnumHandHandling.NotHandled) running.Add(api);
            }
            Sync();
            // With no interaction started the button still stays down the whole time (mods may watch it).
            bool started = running.Count > 0;
            float used = 0;
            for (int step = 1; step <= Math.Round(seconds * 10) && (running.Count > 0 || !started); step++)
            {
                AdvanceTime(100);
                used = step / 10f;
                foreach (var api in running.ToList())
                {
                    var slot = api.Player.InventoryManager.ActiveHotbarSlot;
                    if (!slot.Empty && slot.Itemstack.Collectible.OnHeldInteractStep(used, slot, api.Player.Entity, api.Player.CurrentBlockSelection, null)) continue;
                    running.Remove(api);
                }
            }
            foreach (var api in new CoreApi[] { Client, Server })
            {
                api.Player.Entity.Controls.RightMouseDown = false;
                var slot = api.Player.InventoryManager.ActiveHotbarSlot;
                if (!slot.Empty) slot.Itemstack.Collectible.OnHeldInteractStop(used, slot, api.Player.Entity, api.Player.CurrentBlockSelection, null);
            }
            Print("Held for " + used.ToString("0.0", CultureInfo.InvariantCulture) + " s");
        }

        void Tick(float seconds)
        {
            AdvanceTime((long)(seconds * 1000));
            Print("Time: day " + Calendar.TotalDays.ToString("0.00", CultureInfo.InvariantCulture) + ", hour " + Calendar.HourOfDay.ToString("0.0", CultureInfo.InvariantCulture));
        }

        /// <summary>A spawn place: whole numbers name a block and stand for its centre, else the exact point.</summary>
        static Vec3d SpawnPos(string[] words, int at)
        {
            var pos = Vec(words, at);
            if (words.Skip(at).Take(3).All(w => !w.Contains('.'))) pos.Add(0.5, 0, 0.5);
            return pos;
        }

        /// <summary>A lightning strike at the position: the server weather system raises its impact event.</summary>
        void Lightning(BlockPos pos)
        {
            Print("Lightning strikes at " + pos);
            Server.ModLoaderImpl.GetModSystem<Vintagestory.GameContent.WeatherSystemServer>()?.RaiseLightningImpact(new Vec3d(pos.X + 0.5, pos.Y, pos.Z + 0.5));
        }

        bool worldgenStarted;

        /// <summary>Generates the chunk columns in the range: a ground layer at y 0 with two tree trunks, then every mod's generation passes.</summary>
        void Generate(int cx1, int cz1, int cx2, int cz2)
        {
            var world = Server.WorldImpl;
            if (!worldgenStarted)
            {
                worldgenStarted = true;
                foreach (var handler in Server.EventImpl.WorldgenBlockAccessorHandlers) handler(new ChunkProviderThread(world));
            }
            var ground = world.GetBlock(new AssetLocation("game:soil-medium-none"));
            var log = world.GetBlock(new AssetLocation("game:log-oak-ud"));
            int size = GameWorld.ChunkSize, columns = 0;
            for (int cx = cx1; cx <= cx2; cx++)
                for (int cz = cz1; cz <= cz2; cz++)
                {
                    for (int x = cx * size; x < (cx + 1) * size; x++)
                        for (int z = cz * size; z < (cz + 1) * size; z++)
                        {
                            world.SetBlock(ground.BlockId, new BlockPos(x, 0, z));
                            world.TerrainHeight[(x, z)] = 0;
                        }
                    foreach (var (tx, tz) in new[] { (8, 8), (24, 20) })
                        for (int y = 1; y <= 4; y++) world.SetBlock(log.BlockId, new BlockPos(cx * size + tx, y, cz * size + tz));
                    var request = new ChunkColumnGenerateRequest { ChunkX = cx, ChunkZ = cz };
                    foreach (var pass in Enum.GetValues<Vintagestory.API.Server.EnumWorldGenPass>())
                        foreach (var (handler, _, _) in Server.EventImpl.ChunkColumnHandlers.Where(h => h.pass == pass && h.worldType == "standard").ToList()) handler(request);
                    columns++;
                }
            Print("Generated " + columns + " chunk columns");
        }

        /// <summary>Moves the stack of a slot of the inventory the player has open into the player's inventory.</summary>
        void Take(int slotId)
        {
            var inv = Server.Player.InventoryManager.OpenedInventories.LastOrDefault();
            if (inv == null) { Print("[error] No inventory open"); return; }
            var slot = inv[slotId];
            if (slot.Empty || !slot.CanTake()) { Print("[error] Nothing to take from slot " + slotId); return; }
            var stack = slot.TakeOutWhole();
            slot.MarkDirty();
            Server.Player.InventoryManager.TryGiveItemstack(stack);
            Print("Took " + stack.StackSize + "x " + stack.GetName());
        }

        /// <summary>Puts the held stack into a slot of the inventory the player has open.</summary>
        void Put(int slotId)
        {
            var inv = Server.Player.InventoryManager.OpenedInventories.LastOrDefault() as InventoryBase;
            if (inv == null) { Print("[error] No inventory open"); return; }
            var held = Server.Player.InventoryManager.ActiveHotbarSlot;
            int moved = inv.PutLocked ? 0 : held.TryPutInto(Server.World, inv[slotId], held.StackSize);
            Print(moved > 0 ? "Put " + moved + " into slot " + slotId : "[error] Slot " + slotId + " does not take it");
        }

        /// <summary>Closes the inventories and dialogs the player has open.</summary>
        void CloseInventories()
        {
            foreach (var dialog in Client.GuiImpl.OpenedGuis.ToList()) dialog.TryClose();
            foreach (var inv in Server.Player.InventoryManager.OpenedInventories.ToList())
            {
                Server.Player.InventoryManager.CloseInventory(inv);
                (inv as InventoryBase)?.Close(Server.Player);
            }
            Print("Closed");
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

        readonly Dictionary<Vintagestory.API.Common.Entities.Entity, int> animationsShown = new();

        /// <summary>
        /// Renders one frame: the main-thread tasks run and the block atlas takes every block and item texture; each open dialog
        /// draws, and each drawn element is printed with its place; then the renderers run (each call printed as "[frame] ...");
        /// then each open dialog's elements are printed as "[frame] Dialog: ..."; then the animations each side's player started
        /// since the last frame, the block entities' meshes and the effects (RenderWorld), the plain blocks meshed again and the
        /// blocks' particles, the camera and the player's head, and the HUD; then what was recorded since the last frame (sounds,
        /// particles, 2D textures) and the open dialogs are printed.
        /// </summary>
        void Frame()
        {
            Client.EventImpl.RunMainThreadTasks();
            InsertAtlasTextures();
            foreach (var dialog in Client.GuiImpl.OpenedGuis.ToList())
            {
                dialog.OnRenderGUI(1 / 60f);
                foreach (var (key, composer) in dialog.Composers.Where(c => c.Value != null))
                    foreach (var element in composer.Elements.Where(e => e.Enabled))
                        foreach (var drawn in element.Describe())
                            Print("[gui] " + key + (element.Key != null ? " " + element.Key : "") + ": " + drawn);
            }
            var dirty = Client.WorldImpl.DirtyBlocks.ToList();
            TesselateBlockMeshes(dirty);
            RenderRenderers();
            RenderHeldStack();
            PrintDialogElements();
            PrintDialogTexts();
            foreach (var api in new CoreApi[] { Server, Client })
            {
                var entity = api.Player.Entity;
                int shown = animationsShown.GetValueOrDefault(entity);
                if (entity.StartedAnimations.Count > shown)
                    Print("[" + api.SideName + "] Player animations: " + string.Join(", ", entity.StartedAnimations.Skip(shown)));
                animationsShown[entity] = entity.StartedAnimations.Count;
            }
            RenderWorld();
            TesselateDirtyBlocks();
            TickParticles();
            RenderView(1 / 60f);
            PrintHud();
            foreach (var dialog in Client.GuiImpl.OpenedGuis) Record("client", dialog.Describe());
            foreach (var line in records) Print(line);
            if (records.Count == 0) Print("(nothing drawn)");
            records.Clear();
            Print("Frame rendered");
        }

        /// <summary>Places the held block against the selected face, as a right click nothing else took: the selection keeps its hit point on the clicked block.</summary>
        void PlaceHeld(BlockSelection clicked)
        {
            var slot = Server.Player.InventoryManager.ActiveHotbarSlot;
            if (slot.Itemstack?.Block is not Block block) return;
            var sel = clicked.Clone();
            sel.Position = clicked.Position.AddCopy(clicked.Face);
            sel.DidOffset = true;
            string failure = null;
            if (!block.TryPlaceBlock(Server.World, Server.Player, slot.Itemstack, sel, ref failure))
            {
                Print("[error] Cannot place " + block.Code + ": " + Vintagestory.API.Config.Lang.Get(failure ?? "?"));
                return;
            }
            slot.TakeOut(1);
            slot.MarkDirty();
            Print("Placed " + Server.WorldImpl.GetBlock(sel.Position).Code + " at " + sel.Position);
        }

        /// <summary>Prints the client's selection and collision boxes of a block.</summary>
        void Boxes(BlockPos pos)
        {
            var block = Client.WorldImpl.GetBlock(pos);
            string Show(Cuboidf[] boxes) => boxes == null || boxes.Length == 0 ? "none" : string.Join("; ", boxes.Select(b => b.ToString() + (b is CuboidfWithId withId ? " (" + withId.Id + ")" : "")));
            Print("Selection boxes of " + block.Code + " at " + pos + ": " + Show(block.GetSelectionBoxes(Client.WorldImpl, pos)));
            Print("Collision boxes of " + block.Code + " at " + pos + ": " + Show(block.GetCollisionBoxes(Client.WorldImpl, pos)));
        }

        /// <summary>
        /// Aims at a block face from 1.5 blocks in front of it and clicks: the mouse event, then the in-world action;
        /// a right click nobody took goes on to the item and the block (as "use").
        /// </summary>
        void ClickBlock(bool left, BlockPos pos, BlockFacing face, double[] at = null)
        {
            Aim(pos, face, at);
            QuietFrame();
            var button = left ? EnumMouseButton.Left : EnumMouseButton.Right;
            bool taken = Client.EventImpl.RaiseMouseDown(new Vintagestory.API.Client.MouseEvent(0, 0, button))
                || Client.InputImpl.RaiseInWorldAction(left ? EnumEntityAction.InWorldLeftMouseDown : EnumEntityAction.InWorldRightMouseDown, true) != EnumHandling.PassThrough;
            var sel = Server.Player.CurrentBlockSelection;
            Print("Clicked " + (left ? "left" : "right") + " on " + sel.Position + " " + sel.Face + " at height " + sel.HitPosition.Y.ToString("0.###", CultureInfo.InvariantCulture) + (taken ? ": taken by input handler" : ""));
            if (!taken && !left && Use(sel.Position, null, sel.Face, sneakItemFirst: true, keepHit: true) == "nothing") PlaceHeld(sel);
            if (!taken && left) Attack();
        }

        /// <summary>Left-click with the held item at the aimed block, on the client then the server.</summary>
        void Attack()
        {
            foreach (var api in new CoreApi[] { Client, Server })
            {
                var slot = api.Player.InventoryManager.ActiveHotbarSlot;
                var handling = EnumHandHandling.NotHandled;
                slot.Itemstack?.Collectible.OnHeldAttackStart(slot, api.Player.Entity, api.Player.CurrentBlockSelection, null, ref handling);
            }
        }

        /// <summary>
        /// Looks at the centre of a block face from 1.5 blocks out, on both sides: the selection is the first block box
        /// the look ray meets (so a carved-out face is hit inside), else that face.
        /// </summary>
        void Aim(BlockPos pos, BlockFacing face, double[] at = null)
        {
            var n = face.Normali;
            var hit = new Vec3d(0.5 + n.X * 0.5, 0.5 + n.Y * 0.5, 0.5 + n.Z * 0.5);
            if (at != null)
            {
                // The two given values place the point on the face: x and z on top or bottom, else the horizontal one and y.
                if (n.Y != 0) { hit.X = at[0]; hit.Z = at[1]; }
                else { if (n.X != 0) hit.Z = at[0]; else hit.X = at[0]; hit.Y = at[1]; }
            }
            foreach (var api in new CoreApi[] { Server, Client })
            {
                var entity = api.Player.Entity;
                var eye = new Vec3d(pos.X + hit.X + n.X * 1.5, pos.Y + hit.Y + n.Y * 1.5, pos.Z + hit.Z + n.Z * 1.5);
                entity.Pos.SetPos(eye.X - entity.LocalEyePos.X, eye.Y - entity.LocalEyePos.Y, eye.Z - entity.LocalEyePos.Z);
                entity.ServerPos.SetPos(entity.Pos.X, entity.Pos.Y, entity.Pos.Z);
                entity.Pos.Yaw = entity.ServerPos.Yaw = (float)Math.Atan2(-n.X, -n.Z);
                entity.Pos.Pitch = entity.ServerPos.Pitch = (float)Math.Asin(-n.Y);
                var ray = new AABBIntersectionTest(api.WorldImpl) { RayOrigin = eye, RayDirection = new Vec3d(-n.X, -n.Y, -n.Z) };
                api.Player.CurrentBlockSelection = ray.GetSelectedBlock(3f) ?? new BlockSelection(pos.Copy(), face, api.WorldImpl.GetBlock(pos)) { HitPosition = hit };
            }
        }

        /// <summary>Lists the held tool's modes for the aimed block, or picks one.</summary>
        internal void ToolMode(int mode)
        {
            if (mode < 0)
            {
                var slot = Client.Player.InventoryManager.ActiveHotbarSlot;
                var modes = slot.Itemstack?.Collectible.GetToolModes(slot, Client.Player, Client.Player.CurrentBlockSelection);
                Print(modes == null ? "No tool modes" : "Tool modes: " + string.Join(", ", modes.Select(m => m.Name)));
                return;
            }
            foreach (var api in new CoreApi[] { Server, Client })
            {
                var slot = api.Player.InventoryManager.ActiveHotbarSlot;
                slot.Itemstack?.Collectible.SetToolMode(slot, api.Player, api.Player.CurrentBlockSelection, mode);
            }
            Print("Tool mode " + mode);
        }

        /// <summary>Crafts with the held stack as the only ingredient, by the first grid recipe that takes it.</summary>
        void Craft()
        {
            var slot = Server.Player.InventoryManager.ActiveHotbarSlot;
            var recipe = HeldStackRecipe.All(Assets).FirstOrDefault(r => r.Matches(slot.Itemstack));
            if (recipe == null) { Print("[error] No recipe takes " + (slot.Itemstack?.ToString() ?? "an empty hand")); return; }
            var input = slot.Itemstack;
            var output = recipe.Output.Contains('*') ? input.Collectible : Server.WorldImpl.GetCollectible(AssetLocation.Create(recipe.Output));
            var stack = output is Block block ? new ItemStack(block) : new ItemStack((Item)output);
            if (recipe.CopyAttributes) stack.Attributes = input.Attributes.Clone();
            var outputSlot = new DummySlot(stack);
            stack.Collectible.OnCreatedByCrafting(new ItemSlot[] { new DummySlot(input) }, outputSlot, recipe);
            slot.TakeOut(1);
            if (slot.Empty) slot.Itemstack = outputSlot.Itemstack;
            else Server.Player.InventoryManager.TryGiveItemstack(outputSlot.Itemstack);
            slot.MarkDirty();
            Print("Crafted " + outputSlot.Itemstack + " by " + recipe.Name);
        }

        /// <summary>
        /// Raises the chunk column events: "chunk load cx cz" loads every chunk of the column on the server and sends
        /// each to the client (newly loaded there); "chunk unload cx cy cz" unloads it on the server.
        /// </summary>
        void Chunk(bool load, int[] at)
        {
            if (load)
            {
                int height = Server.WorldImpl.Chunks.Keys.Where(c => c.X == at[0] && c.Z == at[1]).Select(c => c.Y + 1).DefaultIfEmpty(1).Max();
                Server.EventImpl.RaiseChunkColumnLoaded(new Vec2i(at[0], at[1]), Enumerable.Range(0, height).Select(y => Server.WorldImpl.GetChunk(at[0], y, at[1])).ToArray());
                for (int y = 0; y < height; y++)
                {
                    var chunk = Server.WorldImpl.GetWorldChunk(new Vec3i(at[0], y, at[1]));
                    var clientChunk = Client.WorldImpl.GetWorldChunk(new Vec3i(at[0], y, at[1]));
                    foreach (var (key, data) in chunk.ModData) clientChunk.ModData[key] = data;
                    Client.EventImpl.RaiseChunkDirty(new Vec3i(at[0], y, at[1]), clientChunk, Vintagestory.API.Client.EnumChunkDirtyReason.NewlyLoaded);
                }
                Print("Loaded chunk column " + at[0] + ", " + at[1]);
            }
            else
            {
                Server.EventImpl.RaiseChunkColumnUnloaded(new Vec3i(at[0], at[1], at[2]));
                Print("Unloaded chunk column " + at[0] + ", " + at[1] + ", " + at[2]);
            }
        }

        /// <summary>climate &lt;temperature&gt; [rainfall] [forest density]: the climate at every position.</summary>
        void SetClimate(string[] words)
        {
            float Arg(int i, float old) => words.Length > i ? float.Parse(words[i], CultureInfo.InvariantCulture) : old;
            Climate.Temperature = Arg(1, Climate.Temperature);
            Climate.Rainfall = Climate.WorldgenRainfall = Arg(2, Climate.Rainfall);
            Climate.ForestDensity = Arg(3, Climate.ForestDensity);
            Print(string.Format(CultureInfo.InvariantCulture, "Climate {0} C, rainfall {1}, forest {2}", Climate.Temperature, Climate.Rainfall, Climate.ForestDensity));
        }

        /// <summary>waypoint &lt;x&gt; &lt;y&gt; &lt;z&gt; &lt;pinned|unpinned&gt; &lt;title&gt;: the player adds a map waypoint.</summary>
        void Waypoint(string[] words)
        {
            var pos = Pos(words, 1);
            AddWaypoint(new Vec3d(pos.X, pos.Y, pos.Z), string.Join(" ", words.Skip(5)), words[4] == "pinned");
            Print("Waypoint " + string.Join(" ", words.Skip(5)) + " at " + pos);
        }

        /// <summary>gui &lt;element key&gt; [value]: the player works an element of an open dialog (slider, switch, tab, title bar's close).</summary>
        void GuiInput(string key, string value)
        {
            var element = Client.GuiImpl.OpenedGuis.AsEnumerable().Reverse().SelectMany(d => d.Composers.Values.Where(c => c != null))
                .Select(c => c.GetElement(key)).FirstOrDefault(e => e != null);
            if (element == null) { Print("[error] No element " + key + " in an open dialog"); return; }
            element.OnPlayerInput(value);
            Print("Set " + key + (value != null ? " to " + value : ""));
        }

        const double WalkSpeed = 0.1;   // the motion walking gives the player, blocks per physics tick

        /// <summary>walk &lt;x&gt; &lt;y&gt; &lt;z&gt;: the player walks in a straight line to the block, moved by the physics as `motion` and `tick`
        /// move it (its walk speed multiplier, and what stops its motion, act on it), a foot step each block; it stops where it gets no farther.</summary>
        void WalkPlayer(BlockPos to)
        {
            var target = new Vec3d(to.X + 0.5, to.Y, to.Z + 0.5);
            var entity = Client.Player.Entity;
            var from = entity.Pos.XYZ;
            double length = Math.Sqrt((target.X - from.X) * (target.X - from.X) + (target.Z - from.Z) * (target.Z - from.Z)), done = 0;
            int steps = 0;
            long started = ElapsedMilliseconds;
            while (length - done > 0.01)
            {
                double dx = target.X - entity.Pos.X, dz = target.Z - entity.Pos.Z, left = Math.Sqrt(dx * dx + dz * dz);
                // A tick of 50 ms is three physics ticks, the ground's friction taking its share of the motion after each: at most what is left.
                double speed = Math.Min(WalkSpeed, left / (1 + GroundFriction + GroundFriction * GroundFriction));
                foreach (var e in new[] { entity, Server.Player.Entity })
                {
                    e.Pos.Yaw = e.ServerPos.Yaw = (float)Math.Atan2(dx, dz);
                    e.Pos.Motion.Set(dx / left * speed, e.Pos.Motion.Y, dz / left * speed);
                }
                AdvanceTime(50);
                double now = ((entity.Pos.X - from.X) * (target.X - from.X) + (entity.Pos.Z - from.Z) * (target.Z - from.Z)) / length;
                if (now - done < 1e-4) break;
                done = now;
                for (; steps < Math.Floor(Math.Min(done, length) + 0.01); steps++) entity.TriggerFootStep();
            }
            foreach (var e in new[] { entity, Server.Player.Entity }) e.Pos.Motion.Set(0, 0, 0);
            Print((length - done > 0.01 ? "Stopped at " + entity.Pos.AsBlockPos : "Walked to " + to) + ", " + steps + " steps in "
                + ((ElapsedMilliseconds - started) / 1000.0).ToString("0.##", CultureInfo.InvariantCulture) + " s");
        }

        /// <summary>land &lt;speed&gt;: the player lands on the ground falling at that speed (blocks a tick).</summary>
        void LandOnGround(double speed)
        {
            foreach (var e in new[] { (EntityPlayer)Server.Player.Entity, Client.Player.Entity }) e.OnGround = true;
            Client.Player.Entity.TriggerImpact(-speed);
            Print("Landed at " + speed);
        }

        /// <summary>walk &lt;x&gt; &lt;y&gt; &lt;z&gt; &lt;entity id&gt;: the entity walks there at 0.6 blocks a second, playing its walk animation on the server.</summary>
        void WalkEntity(long id, BlockPos to)
        {
            var server = Server.WorldImpl.Entities.FirstOrDefault(e => e.EntityId == id);
            var client = Client.WorldImpl.Entities.FirstOrDefault(e => e.EntityId == id);
            if (server == null) { Print("[error] No entity #" + id); return; }
            var target = new Vec3d(to.X + 0.5, to.Y, to.Z + 0.5);
            const double speed = 0.6;
            server.AnimManager?.StartAnimation("walk");
            long listener = 0;
            listener = Server.EventImpl.RegisterGameTickListener(dt =>
            {
                var pos = server.Pos.XYZ;
                double dist = pos.DistanceTo(target), step = Math.Min(dist, speed * dt);
                foreach (var e in new[] { server, client }.Where(e => e != null))
                {
                    e.Pos.Yaw = (float)Math.Atan2(target.X - pos.X, target.Z - pos.Z);
                    e.Pos.Motion.Set(dist > 0 ? (target.X - pos.X) / dist * speed / 60 : 0, 0, dist > 0 ? (target.Z - pos.Z) / dist * speed / 60 : 0);
                    e.Pos.SetPos(pos.X + (dist > 0 ? (target.X - pos.X) / dist * step : 0), target.Y, pos.Z + (dist > 0 ? (target.Z - pos.Z) / dist * step : 0));
                    e.ServerPos.SetPos(e.Pos.X, e.Pos.Y, e.Pos.Z);
                }
                if (step < dist) return;
                foreach (var e in new[] { server, client }.Where(e => e != null)) e.Pos.Motion.Set(0, 0, 0);
                server.AnimManager?.StopAnimation("walk");
                Server.EventImpl.UnregisterGameTickListener(listener);
                Print("#" + id + " arrived at " + to);
            }, 50);
            Print("#" + id + " walks to " + to);
        }
    
        /// <summary>The editable-book dialog of the held book or parchment, on the server: "edit" opens it, "write" and
        /// "sign" end it with "title | text", "transcribe" copies "page | text" onto a blank sheet, "tool" puts a stack in the left hand.</summary>
        void Book(string action, string rest)
        {
            var books = Server.ModLoaderImpl.GetModSystem<Vintagestory.GameContent.ModSystemEditableBook>();
            var player = Server.Player;
            var parts = rest.Split('|', 2);
            string first = parts[0].Trim(), second = parts.Length > 1 ? parts[1].Trim() : "";
            switch (action)
            {
                case "tool":
                    var collectible = Server.WorldImpl.GetCollectible(AssetLocation.Create(first));
                    if (collectible == null) { Print("[error] No such block or item: " + first); return; }
                    player.Entity.LeftHandItemSlot.Itemstack = collectible is Block block ? new ItemStack(block) : new ItemStack((Item)collectible);
                    Client.Player.Entity.LeftHandItemSlot.Itemstack = ToClient(player.Entity.LeftHandItemSlot.Itemstack);
                    break;
                case "edit": books.BeginEdit(player, player.InventoryManager.ActiveHotbarSlot); break;
                case "write": books.EndEdit(player, second, first, false); break;
                case "sign": books.EndEdit(player, second, first, true); break;
                case "transcribe":
                    var slot = player.InventoryManager.ActiveHotbarSlot;
                    books.Transcribe(player, second, slot.Itemstack?.Attributes.GetString("title"), int.Parse(first, CultureInfo.InvariantCulture), slot);
                    break;
                default: Print("[error] book edit|write|sign|transcribe|tool"); return;
            }
            Print("Book " + action + ": " + player.InventoryManager.ActiveHotbarSlot.Itemstack);
        }
}
}
