// Stand-in for the engine's player, entity and controls types.
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public interface IPlayer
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

    public interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
        int ActiveHotbarSlotNumber { get; set; }
        Dictionary<string, IInventory> Inventories { get; }
        IInventory GetHotbarInventory();
        IInventory GetOwnInventory(string inventoryClassName);
        bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false);
    }

    public class EntityControls
    {
        public bool Forward, Backward, Left, Right, Up, Down, Jump, Sneak, Sprint, Gliding, FloorSitting;
        public bool ShiftKey, CtrlKey;
    }

    public class EntityAgent : Entity
    {
        public EntityControls Controls = new EntityControls();
        public EntityControls ServerControls => Controls;
    }

    public class EntityPlayer : EntityAgent
    {
        public string PlayerUID;
        public IPlayer Player => World?.PlayerByUid(PlayerUID);

        /// <summary>Hands each slot of the player's inventories to the handler until it returns false.</summary>
        public void WalkInventory(OnInventorySlot handler)
        {
            foreach (var inventory in (IEnumerable<IInventory>)Player?.InventoryManager.Inventories.Values ?? new IInventory[0])
                foreach (var slot in inventory)
                    if (!handler(slot)) return;
        }

        /// <summary>Where the camera is: at the player's feet; the eyes are LocalEyePos above it.</summary>
        public Vec3d CameraPos => Pos.XYZ;
        public Vec3d LocalEyePos = new Vec3d(0, 1.6, 0);
        public event System.Action OnFootStep;
        public event System.Action<double> OnImpact;

        /// <summary>The game raises these as the player walks and lands.</summary>
        public void TriggerFootStep() => OnFootStep?.Invoke();
        public void TriggerImpact(double motionY) => OnImpact?.Invoke(motionY);

        /// <summary>A player stands 1.8 blocks tall.</summary>
        public EntityPlayer() { SelectionBox = new Cuboidf(-0.3f, 0, -0.3f, 0.3f, 1.8f, 0.3f); }
    }
}

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        public double X, Y, Z;
        public float Yaw, Pitch, Roll;
        public int Dimension;

        public Vec3d XYZ => new Vec3d(X, Y, Z);
        public BlockPos AsBlockPos => new BlockPos((int)System.Math.Floor(X), (int)System.Math.Floor(Y), (int)System.Math.Floor(Z), Dimension);
        public void SetPos(double x, double y, double z) { X = x; Y = y; Z = z; }
        public void SetPos(Vec3d pos) => SetPos(pos.X, pos.Y, pos.Z);

        /// <summary>The unit vector the yaw (about Y, 0 looking toward +Z) and pitch (up positive) look along.</summary>
        public Vec3f GetViewVector() => new Vec3f((float)(System.Math.Sin(Yaw) * System.Math.Cos(Pitch)), (float)System.Math.Sin(Pitch), (float)(System.Math.Cos(Yaw) * System.Math.Cos(Pitch)));
        public Vec3d Motion = new Vec3d();
    }

    public class Entity
    {
        public long EntityId;
        public AssetLocation Code;
        public IWorldAccessor World;
        public ICoreAPI Api;
        public EntityPos Pos = new EntityPos();
        public EntityPos ServerPos = new EntityPos();
        public EntityPos SidedPos => Api?.Side == EnumAppSide.Server ? ServerPos : Pos;
        public ITreeAttribute Attributes = new TreeAttribute();
        public SyncedTreeAttribute WatchedAttributes = new SyncedTreeAttribute();
        public bool Alive = true;

        public virtual void Initialize(ICoreAPI api)
        {
            Api = api;
            World = api.World;
        }

        public override string ToString() => Code + " #" + EntityId;

        public Cuboidf SelectionBox = new Cuboidf(-0.3f, 0, -0.3f, 0.3f, 1f, 0.3f);

        public virtual void TeleportTo(Vec3d position)
        {
            Pos.SetPos(position);
            ServerPos.SetPos(position);
        }
        public IAnimationManager AnimManager;
        public EntityProperties Properties = new EntityProperties();
        public TagSetFast Tags;
        public bool OnGround;
        public List<EntityBehavior> Behaviors = new List<EntityBehavior>();
    }

    /// <summary>An item lying in the world.</summary>
    public class EntityItem : Entity
    {
        public ItemStack Itemstack;
    }
}
