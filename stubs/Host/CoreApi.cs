// Stand-in for the engine's API objects: one for the server side and one for the client side.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace Host
{
    public class SideLogger : LoggerBase
    {
        readonly GameHost host;
        readonly string side, modId;

        public SideLogger(GameHost host, string side, string modId) { this.host = host; this.side = side; this.modId = modId; }

        /// <summary>
        /// Every log line goes to the host's Log with the side name and mod id, instead of into the
        /// game's log files.
        /// </summary>
        protected override void LogImpl(EnumLogType logType, string message) => host.Log(side, modId, logType, message);
    }

    public class ModLoader : IModLoader
    {
        public readonly List<Mod> ModList = new();
        public readonly List<ModSystem> SystemList = new();

        public IEnumerable<Mod> Mods => ModList;
        public IEnumerable<ModSystem> Systems => SystemList;
        public Mod GetMod(string modID) => ModList.FirstOrDefault(m => m.Info.ModID == modID);
        public bool IsModEnabled(string modID) => GetMod(modID) != null;
        public bool IsModSystemEnabled(string fullName) => GetModSystem(fullName) != null;
        public ModSystem GetModSystem(string fullName) => SystemList.FirstOrDefault(s => s.GetType().FullName == fullName);
        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem
            => (T)SystemList.FirstOrDefault(s => withInheritance ? s is T : s.GetType() == typeof(T));
    }

    public abstract partial class CoreApi : ICoreAPI
    {
        public readonly GameHost Host;
        public readonly GameWorld WorldImpl;
        public readonly EventApi EventImpl;
        public readonly NetworkApi NetworkImpl;
        public readonly ChatCommandApi ChatCommandsImpl;
        public readonly ClassRegistry ClassRegistryImpl = new();
        public readonly ModLoader ModLoaderImpl = new();
        public readonly AssetManager AssetsImpl;

        protected CoreApi(GameHost host, EnumAppSide side)
        {
            Host = host;
            Side = side;
            Logger = new SideLogger(host, SideName, null);
            EventImpl = new EventApi(host);
            NetworkImpl = new NetworkApi(host, side == EnumAppSide.Server);
            ChatCommandsImpl = new ChatCommandApi(this);
            AssetsImpl = host.Assets;
            WorldImpl = new GameWorld(this);
        }

        public string SideName => Side == EnumAppSide.Server ? "server" : "client";
        public Player Player => WorldImpl.Player;

        public EnumAppSide Side { get; }
        public ILogger Logger { get; }
        public IWorldAccessor World => WorldImpl;
        public IModLoader ModLoader => ModLoaderImpl;
        public IEventAPI Event => EventImpl;
        public INetworkAPI Network => NetworkImpl;
        public IChatCommandApi ChatCommands => ChatCommandsImpl;
        public IAssetManager Assets => AssetsImpl;
        public IClassRegistryAPI ClassRegistry => ClassRegistryImpl;
        public Dictionary<string, object> ObjectCache { get; } = new();
        public string DataBasePath => Host.DataPath;

        public void RegisterBlockClass(string blockClassName, Type blockType) => ClassRegistryImpl.BlockClasses[blockClassName] = blockType;
        public void RegisterItemClass(string itemClassName, Type itemType) => ClassRegistryImpl.ItemClasses[itemClassName] = itemType;
        public void RegisterBlockBehaviorClass(string className, Type blockBehaviorType) => ClassRegistryImpl.BlockBehaviors[className] = blockBehaviorType;
        public void RegisterCollectibleBehaviorClass(string className, Type collectibleBehaviorType) => ClassRegistryImpl.CollectibleBehaviors[className] = collectibleBehaviorType;
        public void RegisterBlockEntityClass(string className, Type blockentityType) => ClassRegistryImpl.BlockEntities[className] = blockentityType;
        public void RegisterEntity(string className, Type entity) => ClassRegistryImpl.EntityClasses[className] = entity;

        string ConfigFile(string filename) => System.IO.Path.Combine(GetOrCreateDataPath("ModConfig"), filename);

        public T LoadModConfig<T>(string jsonfilename)
        {
            var file = ConfigFile(jsonfilename);
            return File.Exists(file) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(file)) : default;
        }

        public JsonObject LoadModConfig(string filename)
        {
            var file = ConfigFile(filename);
            return File.Exists(file) ? new JsonObject(JToken.Parse(File.ReadAllText(file))) : null;
        }

        public void StoreModConfig<T>(T jsonSerializeableData, string filename)
        {
            var file = ConfigFile(filename);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonConvert.SerializeObject(jsonSerializeableData, Formatting.Indented));
        }

        public void RegisterBlockEntityBehaviorClass(string className, Type blockEntityBehaviorType) => ClassRegistryImpl.BlockEntityBehaviors[className] = blockEntityBehaviorType;

        public string GetOrCreateDataPath(string foldername)
        {
            var path = System.IO.Path.Combine(Host.DataPath, foldername);
            Directory.CreateDirectory(path);
            return path;
        }

        public void RegisterEntityBehaviorClass(string className, Type entityBehavior) => ClassRegistryImpl.EntityBehaviors[className] = entityBehavior;
    }

    public partial class ServerCoreApi : CoreApi, ICoreServerAPI
    {
        public ServerCoreApi(GameHost host) : base(host, EnumAppSide.Server) { }

        IServerWorldAccessor ICoreServerAPI.World => WorldImpl;
        IServerEventAPI ICoreServerAPI.Event => EventImpl;
        IServerNetworkAPI ICoreServerAPI.Network => NetworkImpl;

        public void SendMessage(IPlayer player, int groupId, string message, EnumChatType chatType, string data = null)
            => ((IServerPlayer)player).SendMessage(groupId, message, chatType, data);
        /// <summary>
        /// The message is printed once as a chat line, and the chat type and data are ignored; the
        /// game sends it to every online player in every chat group.
        /// </summary>
        public void BroadcastMessageToAllGroups(string message, EnumChatType type, string data = null) => Host.Print("[chat] " + message);

        Host.WorldManager worldManager;
        public IWorldManagerAPI WorldManager => worldManager ??= new Host.WorldManager(this);
        public IPlayerDataManager PlayerData => WorldImpl;
        public IServerAPI Server => WorldImpl;
        public IGroupManager Groups { get; } = new GroupManager();
        public Vintagestory.Server.CmdLand CmdLand;
    }

    public partial class ClientCoreApi : CoreApi, ICoreClientAPI
    {
        public ClientCoreApi(GameHost host) : base(host, EnumAppSide.Client) { }

        IClientWorldAccessor ICoreClientAPI.World => WorldImpl;
        IClientEventAPI ICoreClientAPI.Event => EventImpl;
        IClientNetworkAPI ICoreClientAPI.Network => NetworkImpl;

        public void ShowChatMessage(string message) => Host.Print("[chat] " + message);
        /// <summary>
        /// The sender and error code are ignored and only the text is printed; the game shows the
        /// text as an in-game error message on screen.
        /// </summary>
        public void TriggerIngameError(object sender, string errorCode, string text) => Host.Print("[error] " + text);

        public Tesselator TesselatorImpl => Host.TesselatorImpl;
        public ITesselatorAPI Tesselator => TesselatorImpl;
        public ITesselatorManager TesselatorManager => TesselatorImpl;
        /// <summary>The host tesselates on its main thread and has no tesselation thread: no thread has this id.</summary>
        public int TesselationThreadId => 0;
        public Dictionary<string, Action<LinkTextComponent>> LinkProtocols { get; } = new();
    }
}
