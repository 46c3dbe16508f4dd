// Stand-in for the engine's player, entity and controls types.
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public partial interface IPlayer
    {
        string PlayerUID { get; }
        string PlayerName { get; }
        EntityPlayer Entity { get; }
        IPlayerInventoryManager InventoryManager { get; }
        string[] Privileges { get; }
        BlockSelection CurrentBlockSelection { get; }
        bool HasPrivilege(string privilegeCode);
        IWorldPlayerData WorldData { get; }
    }

    public partial interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
        int ActiveHotbarSlotNumber { get; set; }
        Dictionary<string, IInventory> Inventories { get; }
        IInventory GetHotbarInventory();
        IInventory GetOwnInventory(string inventoryClassName);
        bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false);
        /// <summary>Sends the active hotbar slot to the other players.</summary>
        void BroadcastHotbarSlot();

        IEnumerable<IInventory> InventoriesOrdered { get; }
        void NotifySlot(IPlayer toPlayer, ItemSlot slot);

        object OpenInventory(IInventory inventory);
        object CloseInventory(IInventory inventory);
        List<IInventory> OpenedInventories { get; }
    }

    public partial class EntityControls
    {
        public bool Forward, Backward, Left, Right, Up, Down, Jump, Sneak, Sprint, Gliding, FloorSitting;
        public bool ShiftKey, CtrlKey;
        public bool LeftMouseDown, RightMouseDown;

        public bool TriesToMove => Forward || Backward || Left || Right;
    }

    public partial class EntityAgent : Entity
    {
        public EntityControls Controls = new EntityControls();
        public EntityControls ServerControls => Controls;
    }

    public partial class EntityPlayer : EntityAgent
    {
        public string PlayerUID;
        public IPlayer Player => World?.PlayerByUid(PlayerUID);

        /// <summary>Hands each slot of the player's inventories to the handler until it returns false.</summary>
        public virtual void WalkInventory(OnInventorySlot handler)
        {
            foreach (var inv in Player.InventoryManager.Inventories.Values)
                foreach (var slot in inv)
                    if (!handler(slot)) return;
        }
        public Vec3d CameraPos => Pos.XYZ.Add(0, 1.6, 0);
    }
}

namespace Vintagestory.API.Common.Entities
{
    public partial class EntityPos
    {
        public double X, Y, Z;
        public float Yaw, Pitch, Roll;
        public int Dimension;

        public Vec3d XYZ => new Vec3d(X, Y, Z);
        public BlockPos AsBlockPos => new BlockPos((int)System.Math.Floor(X), (int)System.Math.Floor(Y), (int)System.Math.Floor(Z), Dimension);
        public void SetPos(double x, double y, double z) { X = x; Y = y; Z = z; }
        public void SetPos(Vec3d pos) => SetPos(pos.X, pos.Y, pos.Z);
    }

    public partial class Entity
    {
        public long EntityId;
        public AssetLocation Code;
        public IWorldAccessor World;
        public ICoreAPI Api;
        public EntityPos Pos = new EntityPos();
        public EntityPos ServerPos = new EntityPos();
        public EntityPos SidedPos => Api?.Side == EnumAppSide.Server ? ServerPos : Pos;
        public ITreeAttribute Attributes = new TreeAttribute();
        public ITreeAttribute WatchedAttributes = new TreeAttribute();
        public bool Alive = true;

        public virtual void Initialize(ICoreAPI api)
        {
            Api = api;
            World = api.World;
        }

        public override string ToString() => Code + " #" + EntityId;
        public IAnimationManager AnimManager = new AnimationManager();
        public EntityStats Stats = new EntityStats();

        /// <summary>A packet the client sent to this entity: each behavior sees it until one prevents the rest.</summary>
        public virtual void OnReceivedClientPacket(Vintagestory.API.Server.IServerPlayer player, int packetid, byte[] data)
        {
            foreach (var behavior in Behaviors.ToArray())
            {
                var handled = EnumHandling.PassThrough;
                behavior.OnReceivedClientPacket(player, packetid, data, ref handled);
                if (handled == EnumHandling.PreventSubsequent) break;
            }
        }
    }

    /// <summary>An item lying in the world.</summary>
    public partial class EntityItem : Entity
    {
        public ItemStack Itemstack;
    }
}
