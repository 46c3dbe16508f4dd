// Stand-in for the engine's player: one player, on each side, who holds every privilege, with a hotbar and a backpack.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Host
{
    public partial class PlayerInventoryManager : IPlayerInventoryManager
    {
        readonly InventoryGeneric hotbar, backpack;

        public PlayerInventoryManager(ICoreAPI api, string uid)
        {
            hotbar = new InventoryGeneric(10, "hotbar", uid, api);
            backpack = new InventoryGeneric(24, "backpack", uid, api);
            Inventories = new Dictionary<string, IInventory> { [hotbar.InventoryID] = hotbar, [backpack.InventoryID] = backpack };
        }

        public int ActiveHotbarSlotNumber { get; set; }
        public ItemSlot ActiveHotbarSlot => hotbar[ActiveHotbarSlotNumber];
        public Dictionary<string, IInventory> Inventories { get; }
        public IInventory GetHotbarInventory() => hotbar;
        public IInventory GetOwnInventory(string inventoryClassName) => Inventories.Values.FirstOrDefault(i => i.ClassName == inventoryClassName);

        public bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false)
        {
            if (itemstack == null || itemstack.StackSize <= 0) return false;
            var source = new DummySlot(itemstack);
            foreach (var slot in hotbar.Concat(backpack).OrderBy(s => s.Empty))
            {
                if (source.Empty) break;
                source.TryPutInto(null, slot, source.StackSize);
            }
            return source.Empty;
        }

        /// <summary>There are no other players to tell.</summary>
        public void BroadcastHotbarSlot() { }
        public IEnumerable<IInventory> InventoriesOrdered => new IInventory[] { hotbar, backpack };
        public void NotifySlot(IPlayer toPlayer, ItemSlot slot) { }
        public List<IInventory> OpenedInventories { get; } = new();
        public object OpenInventory(IInventory inventory) { if (!OpenedInventories.Contains(inventory)) OpenedInventories.Add(inventory); return null; }
        public object CloseInventory(IInventory inventory) { OpenedInventories.Remove(inventory); return null; }
    }

    /// <summary>A slot outside any inventory.</summary>
    public class DummySlot : ItemSlot
    {
        public DummySlot(ItemStack stack) : base(null) { itemstack = stack; }
    }

    public partial class Player : IServerPlayer, IClientPlayer
    {
        readonly GameHost host;
        public readonly HashSet<string> PrivilegeSet = new(Privilege.AllCodes);

        public Player(GameHost host, CoreApi api, string uid, string name)
        {
            this.host = host;
            PlayerUID = uid;
            PlayerName = name;
            InventoryManager = new PlayerInventoryManager(api, uid);
            Entity = new EntityPlayer { PlayerUID = uid, EntityId = 0, Code = new AssetLocation("player") };
            Entity.Initialize(api);
            Entity.AnimManager = new RecordingAnimationManager(host, api.SideName);
            Entity.Behaviors.Add(new Vintagestory.GameContent.EntityBehaviorBodyTemperature(Entity));
            Entity.WatchedAttributes.GetOrAddTreeAttribute("hunger").SetFloat("currentsaturation", 750);
            Entity.WatchedAttributes.GetOrAddTreeAttribute("hunger").SetFloat("maxsaturation", 1500);
            Entity.Pos.SetPos(0.5, 1, 0.5);
            Entity.ServerPos.SetPos(0.5, 1, 0.5);
        }

        public string PlayerUID { get; }
        public string PlayerName { get; }
        public EntityPlayer Entity { get; }
        public IPlayerInventoryManager InventoryManager { get; }
        public string[] Privileges => PrivilegeSet.ToArray();
        public BlockSelection CurrentBlockSelection { get; set; }
        public bool HasPrivilege(string privilegeCode) => PrivilegeSet.Contains(privilegeCode);

        public void SendMessage(int groupId, string message, EnumChatType chatType, string data = null) => host.Print("[chat] " + message);
        public void SendIngameError(string code, string message = null, params object[] langparams) => host.Print("[error] " + (message ?? code));
        public string LanguageCode => "en";
        public EnumClientState ConnectionState => EnumClientState.Playing;

        public IPlayerRole Role { get; } = new PlayerRole();
        public ServerPlayerData ServerData => serverData ??= new ServerPlayerData { PlayerUID = PlayerUID, LastKnownPlayername = PlayerName };
        ServerPlayerData serverData;
        public IWorldPlayerData WorldData { get; } = new WorldPlayerData();
    }

    /// <summary>The player's role: how many land claims and how many claimed blocks it allows.</summary>
    public class PlayerRole : IPlayerRole
    {
        public string Code => "admin";
        public int LandClaimMaxAreas { get; set; } = 3;
        public int LandClaimAllowance { get; set; } = 100000;
    }

    public class WorldPlayerData : IWorldPlayerData
    {
        public EnumGameMode CurrentGameMode { get; set; } = EnumGameMode.Survival;
    }
}
