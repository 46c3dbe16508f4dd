// The stand-in host: loads the mods, starts their systems on a server and a client side, keeps the
// two sides in step and runs the console verbs (Verbs.cs). Tests use it as a library.
using System.Reflection;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Host
{
    public partial class GameHost
    {
        public const string PlayerUid = "player-uid";
        public const string PlayerName = "Player";
        static readonly Dictionary<string, string> assemblyFolders = new(StringComparer.OrdinalIgnoreCase);

        readonly TextWriter output;
        public readonly string DataPath;
        public readonly NetworkHub Hub = new();
        public readonly AssetManager Assets = new();
        public ServerCoreApi Server { get; private set; }
        public ClientCoreApi Client { get; private set; }
        /// <summary>
        /// Game time in this host starts at zero and moves only when the host advances it, not with
        /// the wall clock; listeners on both sides fall due against it.
        /// </summary>
        public long ElapsedMilliseconds { get; private set; }
        public bool Quit { get; private set; }

        static GameHost()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
            {
                var name = new AssemblyName(e.Name).Name;
                return assemblyFolders.TryGetValue(name, out var folder) ? Assembly.LoadFrom(Path.Combine(folder, name + ".dll")) : null;
            };
        }

        public GameHost(TextWriter output, string dataPath = null)
        {
            this.output = output;
            // Without a given path, each host gets a new folder under the system temp path, and
            // GamePaths.DataPath is pointed at it, so its save is kept apart from any other
            // host's.
            DataPath = dataPath ?? Path.Combine(Path.GetTempPath(), "vshost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataPath);
            Vintagestory.API.Config.GamePaths.DataPath = DataPath;
        }

        public void Print(string line) => output.WriteLine(line.Replace("\0", ""));

        public void Log(string side, string modId, EnumLogType type, string message)
            => Print("[" + side + (modId != null ? " " + modId : "") + "] " + type + ": " + message);

        /// <summary>The build/mods folder: found beside or above the host's own folder.</summary>
        public static string FindModsFolder()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, "build", "mods");
                if (Directory.Exists(candidate)) return candidate;
            }
            throw new DirectoryNotFoundException("No build/mods folder found: build the solution first");
        }

        /// <summary>Loads the named mods (folder names or mod ids; all when none is named) and starts both sides.</summary>
        public GameHost Start(IEnumerable<string> modNames = null, string modsFolder = null)
        {
            var wanted = modNames?.ToList() ?? new List<string>();
            var mods = new List<(ModInfo info, string folder, Assembly assembly)>();
            foreach (var folder in Directory.GetDirectories(modsFolder ?? FindModsFolder()).OrderBy(f => f, StringComparer.Ordinal))
            {
                var infoFile = Path.Combine(folder, "modinfo.json");
                if (!File.Exists(infoFile)) continue;
                var info = JsonConvert.DeserializeObject<ModInfo>(File.ReadAllText(infoFile));
                var folderName = Path.GetFileName(folder);
                if (wanted.Count > 0 && !wanted.Any(w => string.Equals(w.TrimEnd('/'), folderName, StringComparison.OrdinalIgnoreCase) || string.Equals(w, info.ModID, StringComparison.OrdinalIgnoreCase))) continue;
                foreach (var dll in Directory.GetFiles(folder, "*.dll")) assemblyFolders.TryAdd(Path.GetFileNameWithoutExtension(dll), folder);
                var modDll = Path.Combine(folder, folderName + ".dll");
                mods.Add((info, folder, info.Type == "content" && !File.Exists(modDll) ? null : Assembly.LoadFrom(modDll)));
            }

            Assets.Roots.Add(("game", Path.Combine(AppContext.BaseDirectory, "assets", "game")));
            foreach (var mod in mods)
            {
                var assetsDir = Path.Combine(mod.folder, "assets");
                if (Directory.Exists(assetsDir))
                    foreach (var domainDir in Directory.GetDirectories(assetsDir)) Assets.Roots.Add((Path.GetFileName(domainDir), domainDir));
            }
            TypeLoader.LoadLang(Assets);

            if (Save.TotalHours is double hours) Calendar.SkippedHours = hours - GameCalendar.StartHours;
            Server = new ServerCoreApi(this);
            Client = new ClientCoreApi(this);
            StartSide(Server, mods);
            StartSide(Client, mods);

            // Both sides get the one fixed player uid and name; that player joins right after the
            // world is restored.
            Server.WorldImpl.Player = new Player(this, Server, PlayerUid, PlayerName);
            Client.WorldImpl.Player = new Player(this, Client, PlayerUid, PlayerName);
            ClientReady();
            StartEntities();
            StartEngineClient();
            StartPlayerEntities();
            Save.RestorePlayerAttributes(PlayerUid, Server.Player.Entity.WatchedAttributes);
            Server.EventImpl.RaiseSaveGameLoaded();
            RestoreWorld();
            Server.EventImpl.RaisePlayerJoin(Server.Player);
            Server.EventImpl.RaisePlayerNowPlaying(Server.Player);
            Server.WorldImpl.WorldMap.OnSendClaims = SendClaimsToClient;
            Server.WorldImpl.WorldMap.SendClaims(Server.Player, Server.WorldImpl.WorldMap.All);
            Sync();
            return this;
        }

        void StartSide(CoreApi api, List<(ModInfo info, string folder, Assembly assembly)> mods)
        {
            foreach (var (info, folder, assembly) in mods)
            {
                var mod = new Mod(new ModInfo { Type = info.Type, ModID = info.ModID, Name = info.Name, Version = info.Version }, new SideLogger(this, api.SideName, info.ModID), Path.Combine(folder, Path.GetFileName(folder) + ".dll"), folder);
                api.ModLoaderImpl.ModList.Add(mod);
                foreach (var type in (assembly?.GetTypes() ?? Type.EmptyTypes).Where(t => typeof(ModSystem).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
                {
                    var system = (ModSystem)Activator.CreateInstance(type);
                    if (!system.ShouldLoad(api.Side)) continue;
                    mod.AddSystem(system);
                    api.ModLoaderImpl.SystemList.Add(system);
                }
            }
            foreach (var system in EngineSystems()) if (system.ShouldLoad(api.Side)) api.ModLoaderImpl.SystemList.Add(system);
            var systems = api.ModLoaderImpl.SystemList.OrderBy(s => s.ExecuteOrder()).ToList();
            api.ModLoaderImpl.SystemList.Clear();
            api.ModLoaderImpl.SystemList.AddRange(systems);

            foreach (var s in systems) s.StartPre(api);
            foreach (var s in systems) s.Start(api);
            foreach (var s in systems) s.AssetsLoaded(api);
            TypeLoader.Load(api);
            EntityLoader.RegisterBaseGame(api);
            foreach (var s in systems) s.AssetsFinalize(api);
            foreach (var block in api.WorldImpl.BlockList) block.OnLoaded(api);
            foreach (var item in api.WorldImpl.ItemList) item.OnLoaded(api);
            if (api is ServerCoreApi server) server.CmdLand = new Vintagestory.Server.CmdLand(server, server.WorldImpl.WorldMap);
            foreach (var s in systems)
            {
                if (api is ServerCoreApi sapi) s.StartServerSide(sapi);
                else s.StartClientSide((ClientCoreApi)api);
            }
        }

        /// <summary>Saves, then disposes every mod system on both sides.</summary>
        public void Stop()
        {
            if (Quit) return;
            Quit = true;
            Server.EventImpl.RaiseGameWorldSave();
            Save.KeepPlayerAttributes(PlayerUid, Server.Player.Entity.WatchedAttributes);
            Save.KeepWorld(Server.WorldImpl, Calendar.TotalHours);
            Save.Write(DataPath);
            foreach (var api in new CoreApi[] { Client, Server })
                foreach (var system in api.ModLoaderImpl.SystemList) system.Dispose();
            foreach (var api in new CoreApi[] { Client, Server })
                foreach (var collectible in api.WorldImpl.BlockList.Cast<CollectibleObject>().Concat(api.WorldImpl.ItemList)) collectible.OnUnloaded(api);
        }

        /// <summary>Advances game time, running the listeners that fall due on both sides.</summary>
        public void AdvanceTime(long milliseconds, int stepMs = 50)
        {
            // Steps are at most stepMs long: 120 ms with the default 50 gives steps of 50, 50 and
            // 20, each running due listeners on the server, then on the client, then a Sync.
            for (long done = 0; done < milliseconds; done += stepMs)
            {
                ElapsedMilliseconds += Math.Min(stepMs, milliseconds - done);
                Server.EventImpl.RunDue(ElapsedMilliseconds);
                Client.EventImpl.RunDue(ElapsedMilliseconds);
                Sync();
            }
        }

        /// <summary>What the network does between two frames: packets, the player's inventory and changed chunks reach the other side.</summary>
        public void Sync()
        {
            Hub.Pump();
            SyncWatchedAttributes();
            var serverInv = Server.Player.InventoryManager;
            var clientInv = Client.Player.InventoryManager;
            ((Vintagestory.Client.NoObf.ClientPlayerInventoryManager)clientInv).SetActiveHotbarSlotNumberFromServer(serverInv.ActiveHotbarSlotNumber);
            // Each Sync copies every slot of every server inventory to the client, cloning each
            // stack and resolving it against the client world, rather than sending only changed
            // slots as packets as the game does.
            foreach (var (id, inv) in serverInv.Inventories)
            {
                var clientSlots = clientInv.Inventories[id];
                for (int i = 0; i < inv.Count; i++) clientSlots[i].Itemstack = ToClient(inv[i].Itemstack);
            }
            // Dirty server chunks hand over only their mod data, which replaces the client
            // chunk's, and then the client's ChunkDirty event is raised with MarkedDirty; block
            // data is not copied in this loop.
            foreach (var (pos, chunk) in Server.WorldImpl.Chunks.Where(c => c.Value.Dirty).ToList())
            {
                chunk.Dirty = false;
                var clientChunk = Client.WorldImpl.GetWorldChunk(pos);
                clientChunk.ModData.Clear();
                foreach (var (key, data) in chunk.ModData) clientChunk.ModData[key] = data;
                Client.EventImpl.RaiseChunkDirty(pos, clientChunk, Vintagestory.API.Client.EnumChunkDirtyReason.MarkedDirty);
            }
            SyncEntities();
            SyncWatchedAttributes();
            Hub.Pump();
            Server.EventImpl.RunMainThreadTasks();
            Client.EventImpl.RunMainThreadTasks();
        }

        ItemStack ToClient(ItemStack stack)
        {
            if (stack == null) return null;
            var copy = stack.Clone();
            copy.ResolveBlockOrItem(Client.World);
            return copy;
        }

        /// <summary>The client gets the block (its block-changed event raised), then the server block entity's tree (sent before the client had the block).</summary>
        public void MirrorBlock(BlockPos pos, int blockId)
        {
            var old = Client.WorldImpl.GetBlock(pos);
            Client.WorldImpl.SetBlockFromServer(blockId, pos.Copy());
            Client.EventImpl.RaiseBlockChanged(pos.Copy(), old);
            Server.WorldImpl.MarkBlockEntityDirty(pos);
        }

        public void MirrorBlockEntity(BlockPos pos, ITreeAttribute tree)
            => Client.WorldImpl.GetBlockEntity(pos)?.FromTreeAttributes(tree.Clone(), Client.World);
    }
}
