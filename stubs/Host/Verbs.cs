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
                case "use": Use(Pos(words, 1)); break;
                case "frame": Frame(); break;
                case "key": Key(words[1]); break;
                case "click": Click(words[1] == "left", Pos(words, 2), words.Length > 5 ? BlockFacing.FromCode(words[5]) : BlockFacing.UP, words.Length > 7 ? new[] { double.Parse(words[6], CultureInfo.InvariantCulture), double.Parse(words[7], CultureInfo.InvariantCulture) } : null); break;
                case "boxes": Boxes(Pos(words, 1)); break;
                case "toolmode": ToolMode(words.Length > 1 ? int.Parse(words[1]) : -1); break;
                case "craft": Craft(); break;
                case "chunk": Chunk(words[1] == "load", words.Skip(2).Select(int.Parse).ToArray()); break;
                case "quit": Stop(); break;
                case "tick": Tick(words.Length > 1 ? double.Parse(words[1], CultureInfo.InvariantCulture) : 1); break;
                case "hours": Hours(double.Parse(words[1], CultureInfo.InvariantCulture)); break;
                case "spawn": Spawn(words[1], Pos(words, 2)); break;
                case "climate": SetClimate(words); break;
                case "waypoint": Waypoint(words); break;
                case "gui": GuiInput(words[1], words.Length > 2 ? words[2] : null); break;
                case "walk": if (words.Length > 4) WalkEntity(long.Parse(words[4]), Pos(words, 1)); else WalkPlayer(Pos(words, 1)); break;
                case "land": Land(double.Parse(words[1], CultureInfo.InvariantCulture)); break;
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

        /// <summary>
        /// Right-click at a block, on the client then the server: the block first, then the held item if the block
        /// did not take it; sneaking, the held item first.
        /// </summary>
        string Use(BlockPos pos, BlockFacing face = null)
        {
            string result = null;
            foreach (var api in new CoreApi[] { Client, Server })
            {
                var player = api.Player;
                var slot = player.InventoryManager.ActiveHotbarSlot;
                var sel = new BlockSelection(pos, face ?? BlockFacing.UP, api.WorldImpl.GetBlock(pos));
                if (face != null) sel.HitPosition = player.CurrentBlockSelection.HitPosition;
                player.CurrentBlockSelection = sel;
                string held = slot.Itemstack?.Collectible.Code?.ToString() ?? "hand";
                bool ItemTakes()
                {
                    var handling = EnumHandHandling.NotHandled;
                    slot.Itemstack?.Collectible.OnHeldInteractStart(slot, player.Entity, sel, null, true, ref handling);
                    return handling != EnumHandHandling.NotHandled;
                }
                // Sneaking, the held item acts first; otherwise the block does.
                string by = player.Entity.Controls.ShiftKey
                    ? ItemTakes() ? "item" : sel.Block.OnBlockInteractStart(api.World, player, sel) ? "block" : "nothing"
                    : sel.Block.OnBlockInteractStart(api.World, player, sel) ? "block" : ItemTakes() ? "item" : "nothing";
                if (api == Server) Print("Used " + held + " on " + sel.Block.Code + " at " + pos + ": taken by " + by);
                result = by;
            }
            return result;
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

        /// <summary>Renders one frame: tesselates each client block entity and prints the meshes it added.</summary>
        void Frame() => new FrameRecorder(this).Render();

        /// <summary>Presses a client hotkey.</summary>
        void Key(string code)
        {
            if (!Client.InputImpl.HotKeys.TryGetValue(code, out var hotkey) || hotkey.Handler == null) { Print("[error] No hotkey " + code); return; }
            Print("Key " + code + (hotkey.Handler(hotkey.CurrentMapping) ? ": handled" : ": not handled"));
        }

        /// <summary>
        /// Aims at a block face from 1.5 blocks in front of it and clicks: the mouse event, then the in-world action;
        /// a right click nobody took goes on to the item and the block (as "use").
        /// </summary>
        void Click(bool left, BlockPos pos, BlockFacing face, double[] at = null)
        {
            Aim(pos, face, at);
            new FrameRecorder(this).Render(false);
            var button = left ? Vintagestory.API.Client.EnumMouseButton.Left : Vintagestory.API.Client.EnumMouseButton.Right;
            bool taken = Client.EventImpl.RaiseMouseDown(new Vintagestory.API.Client.MouseEvent(0, 0, button))
                || Client.InputImpl.RaiseInWorldAction(left ? EnumEntityAction.InWorldLeftMouseDown : EnumEntityAction.InWorldRightMouseDown, true);
            var sel = Server.Player.CurrentBlockSelection;
            Print("Clicked " + (left ? "left" : "right") + " on " + sel.Position + " " + sel.Face + " at height " + sel.HitPosition.Y.ToString("0.###", CultureInfo.InvariantCulture) + (taken ? ": taken by input handler" : ""));
            if (!taken && !left && Use(sel.Position, sel.Face) == "nothing") PlaceHeld(sel);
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
        void ToolMode(int mode)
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
            var recipe = GridRecipe.All(Assets).FirstOrDefault(r => r.Matches(slot.Itemstack));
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

        /// <summary>Advances game time by the given seconds: listeners, callbacks and the calendar.</summary>
        void Tick(double seconds)
        {
            AdvanceTime((long)(seconds * 1000));
            Print(string.Format(CultureInfo.InvariantCulture, "Time {0:0.##}s, {1:00}:{2:00} day {3}", ElapsedMilliseconds / 1000.0, (int)Calendar.HourOfDay, (int)(Calendar.HourOfDay % 1 * 60), (int)Calendar.TotalDays));
        }

        /// <summary>Moves the calendar on by the given in-game hours.</summary>
        void Hours(double hours)
        {
            Calendar.AddedHours += hours;
            Print(string.Format(CultureInfo.InvariantCulture, "Calendar {0:00}:{1:00} day {2}, month {3}, {4}", (int)Calendar.HourOfDay, (int)(Calendar.HourOfDay % 1 * 60), (int)Calendar.TotalDays, Calendar.Month, Calendar.GetSeason(null)));
        }

        void Spawn(string code, BlockPos pos)
        {
            var loc = AssetLocation.Create(code);
            var type = EntityType(loc);
            if (type == null) { Print("[error] No such entity type: " + code); return; }
            var at = new Vec3d(pos.X + 0.5, pos.Y, pos.Z + 0.5);
            long id = Server.WorldImpl.NextEntityId();
            var entity = Server.WorldImpl.SpawnEntityOfType(type, loc, at, id);
            if (entity == null) return;
            Client.WorldImpl.SpawnEntityOfType(type, loc, at, id);
            Print("Spawned " + entity.Code + " #" + id + " at " + pos);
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

        /// <summary>walk &lt;x&gt; &lt;y&gt; &lt;z&gt;: the player walks on the ground in a straight line to the block, a foot step each block.</summary>
        void WalkPlayer(BlockPos to)
        {
            var target = new Vec3d(to.X + 0.5, to.Y, to.Z + 0.5);
            var entities = new[] { (EntityPlayer)Server.Player.Entity, Client.Player.Entity };
            var from = entities[1].Pos.XYZ;
            double length = from.DistanceTo(target), sinceStep = 0;
            float yaw = (float)Math.Atan2(target.X - from.X, target.Z - from.Z);
            int steps = 0;
            for (double done = 0; done < length;)
            {
                double step = Math.Min(0.1, length - done);
                done += step;
                sinceStep += step;
                foreach (var e in entities)
                {
                    e.OnGround = true;
                    e.Pos.Yaw = e.ServerPos.Yaw = yaw;
                    e.Pos.Motion.Set((target.X - from.X) / length * 0.1, 0, (target.Z - from.Z) / length * 0.1);
                    e.Pos.SetPos(from.X + (target.X - from.X) * done / length, target.Y, from.Z + (target.Z - from.Z) * done / length);
                    e.ServerPos.SetPos(e.Pos.X, e.Pos.Y, e.Pos.Z);
                }
                if (sinceStep >= 1 - 1e-9) { sinceStep = 0; steps++; entities[1].TriggerFootStep(); }
            }
            foreach (var e in entities) e.Pos.Motion.Set(0, 0, 0);
            Print("Walked to " + to + ", " + steps + " steps");
        }

        /// <summary>land &lt;speed&gt;: the player lands on the ground falling at that speed (blocks a tick).</summary>
        void Land(double speed)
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
    }
}
