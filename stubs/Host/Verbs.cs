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
                case "look": Look(Pos(words, 1), Face(words, 4)); break;
                case "block": BlockInfo(Pos(words, 1)); break;
                case "break": Break(Pos(words, 1)); break;
                case "pick": Pick(Pos(words, 1)); break;
                case "shift": foreach (var api in new CoreApi[] { Server, Client }) api.Player.Entity.Controls.ShiftKey = words.Length < 2 || words[1] == "on"; break;
                case "ctrl": foreach (var api in new CoreApi[] { Server, Client }) api.Player.Entity.Controls.CtrlKey = words.Length < 2 || words[1] == "on"; break;
                case "slot": SelectSlot(int.Parse(words[1])); break;
                case "use": Use(Pos(words, 1), words.Length > 6 ? new Vec3d(double.Parse(words[4], CultureInfo.InvariantCulture), double.Parse(words[5], CultureInfo.InvariantCulture), double.Parse(words[6], CultureInfo.InvariantCulture)) : null, words.Length > 6 ? BlockFacing.UP : Face(words, 4)); break;
                case "key": Key(words[1], words.Length > 2 ? words[2] : null); break;
                case "tick": Tick(words.Length > 1 ? float.Parse(words[1], CultureInfo.InvariantCulture) : 1); break;
                case "frame": Frame(); break;
                case "worldconfig": WorldConfig(words[1], words[2]); break;
                case "satiety": Satiety(float.Parse(words[1], CultureInfo.InvariantCulture)); break;
                case "fill": Fill(words[1], int.Parse(words[2]), words.Length > 5 ? Pos(words, 3) : null); break;
                case "spawn": Spawn(words[1], SpawnPos(words, 2), words.Length > 5 ? words[5] : null, words.Length > 6 ? int.Parse(words[6]) : 1); break;
                case "kill": Kill(long.Parse(words[1])); break;
                case "trade": Trade(long.Parse(words[1]), words.Skip(2).ToArray()); break;
                case "talk": Talk(long.Parse(words[1])); break;
                case "tp": Teleport(words.Skip(1).Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray()); break;
                case "join": Join(words[1]); break;
                case "click":
                    if (words.Length > 2 && int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int clickX) && int.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int clickY)) Client.InputImpl.Click(clickX, clickY);
                    else Click(words[1], words.Length > 2 ? int.Parse(words[2]) : 0);
                    break;
                case "gamemode": GameMode(words[1]); break;
                case "type": Client.InputImpl.Type(line.Substring(line.IndexOf(' ') + 1)); break;
                case "mouse": Client.InputImpl.MouseX = int.Parse(words[1], CultureInfo.InvariantCulture); Client.InputImpl.MouseY = int.Parse(words[2], CultureInfo.InvariantCulture); break;
                case "wheel": Client.InputImpl.Wheel(int.Parse(words[1], CultureInfo.InvariantCulture)); break;
                case "aim": Aim(Vec(words, 1)); break;
                case "interact": Interact(Vec(words, 1)); break;
                case "quit": Stop(); break;
                case "hold": Hold(words.Length > 1 ? float.Parse(words[1], CultureInfo.InvariantCulture) : 3); break;
                case "hours": Hours(double.Parse(words[1], CultureInfo.InvariantCulture), words.Length > 2 && words[2] == "once"); break;
                case "lightning": Lightning(Pos(words, 1)); break;
                case "gen": Generate(int.Parse(words[1]), int.Parse(words[2]), words.Length > 4 ? int.Parse(words[3]) : int.Parse(words[1]), words.Length > 4 ? int.Parse(words[4]) : int.Parse(words[2])); break;
                case "take": Take(int.Parse(words[1])); break;
                case "put": Put(int.Parse(words[1])); break;
                case "close": CloseInventories(); break;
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

        /// <summary>Sets the player's satiety (how full they are, of 1500).</summary>
        void Satiety(float value)
        {
            Server.Player.Entity.WatchedAttributes.GetOrAddTreeAttribute("hunger").SetFloat("currentsaturation", value);
            Print("Satiety " + value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Puts a liquid portion into the held container's contents, or into the last slot of the container block at a position.</summary>
        void Fill(string code, int amount, BlockPos pos)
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
            held.Itemstack.Attributes.GetOrAddTreeAttribute("contents").SetItemstack("0", new ItemStack(liquid, amount));
            held.MarkDirty();
            Print("Filled " + amount + "x " + liquid.Code + " into the held " + held.Itemstack.Collectible.Code);
        }

        /// <summary>Sets a world config value on both sides: true/false, a number, or text.</summary>
        void WorldConfig(string key, string value)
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
        void Click(string key, int index)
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

        /// <summary>Right-click on a block, client first (hit point inside it, default its middle): the client's in-world action
        /// handlers first; unless one handles it and if the player may use the block there, the block's interaction on the client,
        /// then, if that did something, on the server; else the held item's on each side.</summary>
        void Use(BlockPos pos, Vec3d hit, BlockFacing face)
        {
            foreach (var api in new CoreApi[] { Client, Server })
                api.Player.CurrentBlockSelection = new BlockSelection(pos, face, api.WorldImpl.GetBlock(pos)) { HitPosition = hit ?? new Vec3d(0.5, 0.5, 0.5) };
            if (Client.InputImpl.RaiseInWorldAction(EnumEntityAction.InWorldRightMouseDown, true) != EnumHandling.PassThrough
                || !Server.World.Claims.TryAccess(Server.Player, pos, EnumBlockAccessFlags.Use))
            {
                Client.InputImpl.RaiseInWorldAction(EnumEntityAction.InWorldRightMouseDown, false);
                return;
            }
            bool handled = false, clientUsedBlock = false;
            foreach (var api in new CoreApi[] { Client, Server })
            {
                var block = api.WorldImpl.GetBlock(pos);
                var sel = api.Player.CurrentBlockSelection;
                if ((api == Client || clientUsedBlock) && block.OnBlockInteractStart(api.World, api.Player, sel))
                {
                    block.OnBlockInteractStep(0, api.World, api.Player, sel);
                    block.OnBlockInteractStop(0, api.World, api.Player, sel);
                    if (api == Client) clientUsedBlock = true; else handled = true;
                    continue;
                }
                if (clientUsedBlock) continue;
                var slot = api.Player.InventoryManager.ActiveHotbarSlot;
                if (slot.Empty) continue;
                var handling = EnumHandHandling.NotHandled;
                slot.Itemstack.Collectible.OnHeldInteractStart(slot, api.Player.Entity, sel, null, true, ref handling);
                if (!slot.Empty && handling != EnumHandHandling.NotHandled) slot.Itemstack.Collectible.OnHeldInteractStop(0, slot, api.Player.Entity, sel, null);
                handled |= api == Server && handling != EnumHandHandling.NotHandled;
            }
            Client.InputImpl.RaiseInWorldAction(EnumEntityAction.InWorldRightMouseDown, false);
            if (!handled) Print("Nothing happened");
            Print((handled ? "Used " : "Nothing happens using ") + Server.WorldImpl.GetBlock(pos).Code + " at " + pos);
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
        void Key(string code, string upOrDown)
        {
            if (upOrDown == "up") { Client.InputImpl.HeldHotKeys.Remove(code); return; }
            if (upOrDown == "down") Client.InputImpl.HeldHotKeys.Add(code);
            Client.InputImpl.TriggerHotKey(code);
        }

        static BlockFacing Face(string[] words, int at) => words.Length > at ? BlockFacing.FromCode(words[at]) : BlockFacing.UP;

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

        /// <summary>
        /// Renders one frame: each open dialog draws, and each drawn element is printed with its place; then the renderers
        /// run; then what was recorded since the last frame (sounds, particles, 2D textures) and the open dialogs are printed.
        /// </summary>
        void Frame()
        {
            foreach (var dialog in Client.GuiImpl.OpenedGuis.ToList())
            {
                dialog.OnRenderGUI(1 / 60f);
                foreach (var (key, composer) in dialog.Composers)
                    foreach (var element in composer.Elements.Where(e => e.Enabled))
                        foreach (var drawn in element.Describe())
                            Print("[gui] " + key + (element.Key != null ? " " + element.Key : "") + ": " + drawn);
            }
            DrawFrame(1 / 60f);
            foreach (var dialog in Client.GuiImpl.OpenedGuis) Record("client", dialog.Describe());
            foreach (var line in records) Print(line);
            if (records.Count == 0) Print("(nothing drawn)");
            records.Clear();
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
