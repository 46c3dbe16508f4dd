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
                case "ctrl": foreach (var api in new CoreApi[] { Server, Client }) api.Player.Entity.Controls.CtrlKey = words.Length < 2 || words[1] == "on"; break;
                case "slot": SelectSlot(int.Parse(words[1])); break;
                case "use": Use(Pos(words, 1), words.Length > 6 ? new Vec3d(double.Parse(words[4], CultureInfo.InvariantCulture), double.Parse(words[5], CultureInfo.InvariantCulture), double.Parse(words[6], CultureInfo.InvariantCulture)) : null); break;
                case "key": Key(words[1]); break;
                case "hold": Hold(words.Length > 1 ? double.Parse(words[1], CultureInfo.InvariantCulture) : 1); break;
                case "tick": AdvanceTime((long)((words.Length > 1 ? double.Parse(words[1], CultureInfo.InvariantCulture) : 1) * 1000)); break;
                case "frame": Frame(); break;
                case "hours": Hours(double.Parse(words[1], CultureInfo.InvariantCulture)); break;
                case "worldconfig": WorldConfig(words[1], words[2]); break;
                case "satiety": Satiety(float.Parse(words[1], CultureInfo.InvariantCulture)); break;
                case "fill": Fill(words[1], int.Parse(words[2]), words.Length > 5 ? Pos(words, 3) : null); break;
                case "spawn": Spawn(words[1], words.Skip(2).Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray()); break;
                case "kill": Kill(long.Parse(words[1])); break;
                case "trade": Trade(long.Parse(words[1]), words.Skip(2).ToArray()); break;
                case "talk": Talk(long.Parse(words[1])); break;
                case "tp": Teleport(words.Skip(1).Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray()); break;
                case "join": Join(words[1]); break;
                case "click": Click(words[1], words.Length > 2 ? int.Parse(words[2]) : 0); break;
                case "quit": Stop(); break;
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

        /// <summary>Right-click on a block (hit point inside it, default its middle): the client's in-world action
        /// handlers first; unless one handles it and if the player may use the block there, the block's interaction
        /// on the client, then, if that did something, on the server.</summary>
        void Use(BlockPos pos, Vec3d hit)
        {
            BlockSelection Select(CoreApi api)
                => api.Player.CurrentBlockSelection = new BlockSelection(pos, BlockFacing.UP, api.WorldImpl.GetBlock(pos)) { HitPosition = hit ?? new Vec3d(0.5, 0.5, 0.5) };
            var clientSel = Select(Client);
            var serverSel = Select(Server);
            if (Client.InputImpl.RaiseInWorldAction(EnumEntityAction.InWorldRightMouseDown, true) != EnumHandling.PassThrough)
            {
                Client.InputImpl.RaiseInWorldAction(EnumEntityAction.InWorldRightMouseDown, false);
                return;
            }
            if (!Server.World.Claims.TryAccess(Server.Player, pos, EnumBlockAccessFlags.Use))
            {
                Client.InputImpl.RaiseInWorldAction(EnumEntityAction.InWorldRightMouseDown, false);
                return;
            }
            bool used = Interact(Client, clientSel) && Interact(Server, serverSel);
            Client.InputImpl.RaiseInWorldAction(EnumEntityAction.InWorldRightMouseDown, false);
            if (!used) Print("Nothing happened");
        }

        static bool Interact(CoreApi api, BlockSelection sel)
        {
            var block = api.WorldImpl.GetBlock(sel.Position);
            if (!block.OnBlockInteractStart(api.World, api.Player, sel)) return false;
            block.OnBlockInteractStep(0, api.World, api.Player, sel);
            block.OnBlockInteractStop(0, api.World, api.Player, sel);
            return true;
        }

        /// <summary>Presses a registered hotkey: its handler runs on the client.</summary>
        void Key(string code)
        {
            var hotkey = Client.InputImpl.GetHotKeyByCode(code);
            if (hotkey == null) { Print("[error] No hotkey " + code); return; }
            hotkey.Handler?.Invoke(hotkey.CurrentMapping);
        }

        /// <summary>Holds the right mouse button down with the held item for the given game seconds, then lets go:
        /// the held item's interaction starts, steps and stops on each side.</summary>
        void Hold(double seconds)
        {
            var handled = new Dictionary<CoreApi, EnumHandHandling>();
            foreach (var api in new CoreApi[] { Client, Server })
            {
                api.Player.Entity.Controls.RightMouseDown = true;
                var slot = api.Player.InventoryManager.ActiveHotbarSlot;
                var handling = EnumHandHandling.NotHandled;
                slot.Itemstack?.Collectible.OnHeldInteractStart(slot, api.Player.Entity, api.Player.CurrentBlockSelection, null, true, ref handling);
                handled[api] = handling;
            }
            Sync();
            AdvanceTime((long)(seconds * 1000));
            foreach (var api in new CoreApi[] { Client, Server })
            {
                api.Player.Entity.Controls.RightMouseDown = false;
                var slot = api.Player.InventoryManager.ActiveHotbarSlot;
                if (handled[api] == EnumHandHandling.NotHandled || slot.Empty) continue;
                slot.Itemstack.Collectible.OnHeldInteractStep((float)seconds, slot, api.Player.Entity, api.Player.CurrentBlockSelection, null);
                slot.Itemstack?.Collectible.OnHeldInteractStop((float)seconds, slot, api.Player.Entity, api.Player.CurrentBlockSelection, null);
            }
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

        /// <summary>Skips the calendar ahead; then one tick runs so listeners see the new time.</summary>
        void Hours(double hours)
        {
            Calendar.SkippedHours += hours;
            AdvanceTime(50);
            Print("Calendar at " + Calendar.TotalHours.ToString("0.##", CultureInfo.InvariantCulture) + " hours");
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

        /// <summary>Spawns an entity of the given type on the server, at x y z (default beside the player).</summary>
        void Spawn(string code, double[] xyz)
        {
            var entity = EntityLoader.Spawn(Server, AssetLocation.Create(code), xyz.Length >= 3 ? new Vec3d(xyz[0], xyz[1], xyz[2]) : new Vec3d(2.5, 1, 2.5));
            if (entity == null) { Print("[error] No such entity type: " + code); return; }
            EntityLoader.Spawn(Client, entity.Code, entity.Pos.XYZ, entity.EntityId);
            Print("Spawned " + entity.Code + " #" + entity.EntityId + " at " + entity.Pos.XYZ);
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
    }
}
