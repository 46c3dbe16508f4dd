// Stand-in for the engine's player: one player, on each side, who holds every privilege, with a hotbar and a backpack; players who join act through "as".
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Host
{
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
            InventoryManager = api.Side == EnumAppSide.Server ? new Vintagestory.Common.PlayerInventoryManager(api, uid) : new Vintagestory.Client.NoObf.ClientPlayerInventoryManager(api, uid);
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
        public void TriggerFpAnimation(EnumHandInteract anim) { }
    }

    /// <summary>The player's role: how many land claims and how many claimed blocks it allows.</summary>
    public class PlayerRole : IPlayerRole
    {
        public string Code => "admin";
        public int LandClaimMaxAreas { get; set; } = 3;
        public int LandClaimAllowance { get; set; } = 100000;
    }

    public partial class GameHost
    {
        /// <summary>The client side of each joined player who has acted: their own hands and entity, as their game would show them.</summary>
        readonly Dictionary<Player, Player> clientPlayers = new();

        /// <summary>
        /// as &lt;name&gt; &lt;line&gt;: runs the console line (a verb or a command) as the joined player. For that line the player takes the
        /// console player's place on both sides, with their own privileges, inventory and entity; the console player is one of the others.
        /// </summary>
        void RunAs(string name, string line)
        {
            var world = Server.WorldImpl;
            var player = world.OtherPlayers.FirstOrDefault(p => string.Equals(p.PlayerName, name, StringComparison.OrdinalIgnoreCase));
            if (player == null) { Print("[error] No player " + name + " has joined"); return; }
            if (!clientPlayers.TryGetValue(player, out var clientPlayer))
            {
                clientPlayers[player] = clientPlayer = new Player(this, Client, player.PlayerUID, player.PlayerName);
                clientPlayer.Entity.Pos.SetPos(player.Entity.Pos.XYZ);
                clientPlayer.Entity.ServerPos.SetPos(player.Entity.Pos.XYZ);
            }
            var (console, consoleClient) = (world.Player, Client.WorldImpl.Player);
            int at = world.OtherPlayers.IndexOf(player);
            world.OtherPlayers[at] = console;
            world.Player = player;
            Client.WorldImpl.OtherPlayers.Add(consoleClient);
            Client.WorldImpl.Player = clientPlayer;
            try
            {
                RunVerb(line);
                Sync();
            }
            finally
            {
                world.Player = console;
                world.OtherPlayers[at] = player;
                Client.WorldImpl.Player = consoleClient;
                Client.WorldImpl.OtherPlayers.Remove(consoleClient);
            }
        }
    }
}
