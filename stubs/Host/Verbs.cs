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
                case "gamemode": GameMode(words[1]); break;
                case "key": Key(words[1], words.Length > 2 ? words[2] : null); break;
                case "use": Use(Pos(words, 1), Face(words, 4)); break;
                case "type": Client.InputImpl.Type(line.Substring(line.IndexOf(' ') + 1)); break;
                case "click": Client.InputImpl.Click(int.Parse(words[1], CultureInfo.InvariantCulture), int.Parse(words[2], CultureInfo.InvariantCulture)); break;
                case "mouse": Client.InputImpl.MouseX = int.Parse(words[1], CultureInfo.InvariantCulture); Client.InputImpl.MouseY = int.Parse(words[2], CultureInfo.InvariantCulture); break;
                case "wheel": Client.InputImpl.Wheel(int.Parse(words[1], CultureInfo.InvariantCulture)); break;
                case "frame": Frame(); break;
                case "spawn": Spawn(words[1], SpawnPos(words, 2), words.Length > 5 ? words[5] : null, words.Length > 6 ? int.Parse(words[6]) : 1); break;
                case "aim": Aim(Vec(words, 1)); break;
                case "interact": Interact(Vec(words, 1)); break;
                case "tick": Tick(words.Length > 1 ? float.Parse(words[1], CultureInfo.InvariantCulture) : 1); break;
                case "quit": Stop(); break;
                case "hold": Hold(words.Length > 1 ? float.Parse(words[1], CultureInfo.InvariantCulture) : 3); break;
                case "hours": Hours(int.Parse(words[1])); break;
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

        /// <summary>Right-click on a block, client first: the block's interaction, else the held item's.</summary>
        void Use(BlockPos pos, BlockFacing face)
        {
            bool handled = false;
            foreach (var api in new CoreApi[] { Client, Server })
            {
                var block = api.WorldImpl.GetBlock(pos);
                var sel = new BlockSelection(pos, face, block);
                api.Player.CurrentBlockSelection = sel;
                if (block.OnBlockInteractStart(api.World, api.Player, sel))
                {
                    if (block.OnBlockInteractStep(0, api.World, api.Player, sel)) block.OnBlockInteractStop(0, api.World, api.Player, sel);
                    handled |= api == Server;
                    continue;
                }
                var slot = api.Player.InventoryManager.ActiveHotbarSlot;
                if (slot.Empty) continue;
                var handling = EnumHandHandling.NotHandled;
                slot.Itemstack.Collectible.OnHeldInteractStart(slot, api.Player.Entity, sel, null, true, ref handling);
                if (!slot.Empty && handling != EnumHandHandling.NotHandled) slot.Itemstack.Collectible.OnHeldInteractStop(0, slot, api.Player.Entity, sel, null);
                handled |= api == Server && handling != EnumHandHandling.NotHandled;
            }
            Print((handled ? "Used " : "Nothing happens using ") + Server.WorldImpl.GetBlock(pos).Code + " at " + pos);
        }

        /// <summary>Holds right-click with the held item for the given seconds, in steps of 0.1 s, at the block looked at.</summary>
        void Hold(float seconds)
        {
            var running = new List<CoreApi>();
            foreach (var api in new CoreApi[] { Client, Server })
            {
                var slot = api.Player.InventoryManager.ActiveHotbarSlot;
                if (slot.Empty) { Print("[error] Nothing held"); return; }
                var handling = EnumHandHandling.NotHandled;
                slot.Itemstack.Collectible.OnHeldInteractStart(slot, api.Player.Entity, api.Player.CurrentBlockSelection, null, true, ref handling);
                if (handling != EnumHandHandling.NotHandled) running.Add(api);
            }
            float used = 0;
            for (int step = 1; step <= Math.Round(seconds * 10) && running.Count > 0; step++)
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

        /// <summary>Skips in-game hours one at a time, letting two seconds of ticks run after each.</summary>
        void Hours(int hours)
        {
            for (int i = 0; i < hours; i++)
            {
                Calendar.SkippedHours += 1;
                AdvanceTime(2000, 250);
            }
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
            Client.EventImpl.RenderFrame(1 / 60f);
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
