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
        ItemSlot OffhandHotbarSlot { get; }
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

        public EnumEntityActivity CurrentControls;
        public IMountableSeat MountedOn;
        readonly Dictionary<string, long> activityUntilMs = new Dictionary<string, long>();

        /// <summary>Marks an activity as running for the given milliseconds of game time (0 ends it).</summary>
        public void SetActivityRunning(string key, int milliseconds) => activityUntilMs[key] = World.ElapsedMilliseconds + milliseconds;
        public bool IsActivityRunning(string key) => activityUntilMs.TryGetValue(key, out var until) && World.ElapsedMilliseconds < until;
    }

    public partial class EntityPlayer : EntityAgent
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

        /// <summary>The origin of camera-relative places: the player's position; the eyes are LocalEyePos above it.</summary>
        public Vec3d CameraPos => Pos.XYZ;
        public Vec3d LocalEyePos = new Vec3d(0, 1.6, 0);
        public event System.Action OnFootStep;
        /// <summary>Called with the vertical speed when the player lands.</summary>
        public System.Action<double> OnImpact;

        /// <summary>The game raises these as the player walks and lands.</summary>
        public void TriggerFootStep() => OnFootStep?.Invoke();
        public void TriggerImpact(double motionY) => OnImpact?.Invoke(motionY);

        /// <summary>A player stands 1.8 blocks tall.</summary>
        public EntityPlayer() { SelectionBox = new Cuboidf(-0.3f, 0, -0.3f, 0.3f, 1.8f, 0.3f); }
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

        /// <summary>Movement per physics tick (1/60 s), in blocks.</summary>
        public Vec3d Motion = new Vec3d();

        /// <summary>A copy moved the given distance along the horizontal facing (yaw turns from +Z toward +X).</summary>
        public EntityPos AheadCopy(double offset)
        {
            var copy = (EntityPos)MemberwiseClone();
            copy.Motion = Motion.Clone();
            copy.X += System.Math.Sin(Yaw) * offset;
            copy.Z += System.Math.Cos(Yaw) * offset;
            return copy;
        }
        /// <summary>The unit vector the yaw (about Y, 0 looking toward +Z) and pitch (up positive) look along.</summary>
        public Vec3f GetViewVector() => new Vec3f((float)(System.Math.Sin(Yaw) * System.Math.Cos(Pitch)), (float)System.Math.Sin(Pitch), (float)(System.Math.Cos(Yaw) * System.Math.Cos(Pitch)));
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
        public SyncedTreeAttribute WatchedAttributes = new SyncedTreeAttribute();
        public bool Alive = true;

        public virtual void Initialize(ICoreAPI api)
        {
            Api = api;
            World = api.World;
        }

        public override string ToString() => Code + " #" + EntityId;

        public bool OnGround;
        public bool FeetInLiquid;
        public Cuboidf CollisionBox = new Cuboidf();
        public EnumDespawnReason? DespawnReason;

        /// <summary>Called after each physics tick of this entity.</summary>
        public PhysicsTickDelegate PhysicsUpdateWatcher;

        /// <summary>Animation codes started on this entity, oldest first (nothing is drawn).</summary>
        public readonly List<string> StartedAnimations = new List<string>();

        public virtual bool StartAnimation(string code)
        {
            StartedAnimations.Add(code);
            return true;
        }

        /// <summary>Each behavior may change the damage, and the health behavior takes it off (or, healing, adds it).
        /// False when nothing was dealt.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual bool ReceiveDamage(DamageSource damageSource, float damage)
        {
            if (!Alive) return false;
            foreach (var behavior in Behaviors.ToArray()) behavior.OnEntityReceiveDamage(damageSource, ref damage);
            World?.Logger.Notification("{0} takes {1} {2} damage from {3}, tier {4}", this is EntityPlayer player ? player.Player?.PlayerName ?? Code.ToString() : ToString(), damage, damageSource.Type, damageSource.GetCauseEntity()?.ToString() ?? damageSource.Source.ToString(), damageSource.DamageTier);
            return damage > 0;
        }

        /// <summary>The entity dies: its behaviors are told; killed by something (a damage source), it despawns (Die(reason) in
        /// Entities.cs), else it is marked dead with the reason and stays in the world's list.</summary>
        public virtual void Die(EnumDespawnReason reason = EnumDespawnReason.Death, DamageSource damageSourceForDeath = null)
        {
            if (!Alive) return;
            foreach (var behavior in Behaviors.ToArray()) behavior.OnEntityDeath(damageSourceForDeath);
            if (damageSourceForDeath != null) { Die(reason); return; }
            Alive = false;
            DespawnReason = reason;
        }
        public Cuboidf SelectionBox = new Cuboidf(-0.3f, 0, -0.3f, 0.3f, 1f, 0.3f);

        public virtual void TeleportTo(Vec3d position)
        {
            Pos.SetPos(position);
            ServerPos.SetPos(position);
        }
        public TagSetFast Tags;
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
