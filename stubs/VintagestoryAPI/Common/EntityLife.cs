// Stand-in for the engine's entity life beyond the basics: damage, death, fire, motion, light, boxes,
// sided behaviors, physics hooks, and the agent's walk speed, mount, teleport and inventory walk.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public class EntitySidedProperties
    {
        public List<EntityBehavior> Behaviors = new List<EntityBehavior>();
        public JsonObject Attributes;
    }

    public class EntityClientProperties
    {
        public string RendererName;
        public CompositeShape Shape;
        public Dictionary<string, Vintagestory.API.Client.CompositeTexture> Textures = new Dictionary<string, Vintagestory.API.Client.CompositeTexture>();
        public int GlowLevel;
        public bool PitchStep = true;
        public float Size = 1f;
    }

    public partial class EntityProperties
    {
        public float Weight = 25f;
        public string Color;
        public BlockDropItemStack[] Drops;
        public EntityClientProperties Client = new EntityClientProperties();
        public Cuboidf SelectionBox;
        public Cuboidf CollisionBox;
        public JsonObject[] BehaviorsJson = new JsonObject[0];

        public EntityProperties Clone() => new EntityProperties
        {
            Code = Code?.Clone(),
            Class = Class,
            Attributes = Attributes,
            Weight = Weight,
            Color = Color,
            Drops = Drops?.ToArray(),
            Client = new EntityClientProperties
            {
                RendererName = Client?.RendererName,
                Shape = Client?.Shape,
                Textures = new Dictionary<string, Vintagestory.API.Client.CompositeTexture>(Client?.Textures ?? new Dictionary<string, Vintagestory.API.Client.CompositeTexture>()),
                GlowLevel = Client?.GlowLevel ?? 0,
                PitchStep = Client?.PitchStep ?? true,
                Size = Client?.Size ?? 1f
            },
            SelectionBox = SelectionBox,
            CollisionBox = CollisionBox,
            BehaviorsJson = BehaviorsJson
        };
    }

    public partial class EntityPos
    {
        public Vec3d Motion = new Vec3d();
        public double InternalY => Y + Dimension * 32768;
        public void SetPosWithDimension(Vec3d pos) { X = pos.X; Y = pos.Y % 32768; Z = pos.Z; Dimension = (int)(pos.Y / 32768); }

        /// <summary>The unit vector the entity looks along, from its yaw and pitch.</summary>
        public Vec3f GetViewVector()
        {
            float cosPitch = (float)Math.Cos(Pitch);
            return new Vec3f(-(float)Math.Sin(Yaw) * cosPitch, (float)Math.Sin(Pitch), -(float)Math.Cos(Yaw) * cosPitch);
        }
    }

    public abstract partial class EntityBehavior
    {
        public virtual void OnEntityReceiveDamage(DamageSource damageSource, ref float damage) { }
        public virtual void OnEntityDespawn(EntityDespawnData despawn) { }
        public virtual void OnEntityDeath(DamageSource damageSourceForDeath) { }
    }

    public partial class Entity
    {
        public virtual bool ApplyGravity => true;
        public virtual bool StoreWithChunk => true;
        public virtual bool ShouldDespawn => !Alive;
        public bool IsOnFire;
        public long OnFireBeginTotalMs;
        public int RenderColor = -1;
        public byte[] LightHsv;
        public Cuboidf SelectionBox = new Cuboidf(-0.3f, 0, -0.3f, 0.3f, 1.8f, 0.3f);
        public Cuboidf CollisionBox = new Cuboidf(-0.3f, 0, -0.3f, 0.3f, 1.8f, 0.3f);
        public event Action AfterPhysicsTick;

        public EntitySidedProperties SidedProperties => new EntitySidedProperties { Behaviors = Behaviors, Attributes = Properties?.Attributes };

        /// <summary>Runs after the entity moved this tick; physics-ticked entities raise it.</summary>
        public void OnAfterPhysicsTick() => AfterPhysicsTick?.Invoke();

        /// <summary>Each behavior may change the damage; health takes what is left. False when nothing was dealt.</summary>
        public virtual bool ReceiveDamage(DamageSource damageSource, float damage)
        {
            if (!Alive) return false;
            foreach (var behavior in Behaviors.ToList()) behavior.OnEntityReceiveDamage(damageSource, ref damage);
            World?.Logger.Notification("{0} takes {1} {2} damage from {3}", this is EntityPlayer player ? player.Player?.PlayerName ?? Code.ToString() : ToString(), damage, damageSource.Type, damageSource.GetCauseEntity()?.ToString() ?? damageSource.Source.ToString());
            return damage > 0;
        }

        public virtual void Die(EnumDespawnReason reason, DamageSource damageSourceForDeath)
        {
            if (!Alive) return;
            foreach (var behavior in Behaviors.ToList()) behavior.OnEntityDeath(damageSourceForDeath);
            Die(reason);
        }

        public virtual void Ignite()
        {
            if (!IsOnFire) OnFireBeginTotalMs = World?.ElapsedMilliseconds ?? 0;
            IsOnFire = true;
        }

        public virtual void TeleportTo(Vec3d position)
        {
            Pos.SetPos(position);
            ServerPos.SetPos(position);
        }

        public T GetInterface<T>() where T : class => this as T ?? Behaviors.OfType<T>().FirstOrDefault();
    }
}

namespace Vintagestory.API.Common
{
    using Vintagestory.API.Common.Entities;

    public partial class EntityAgent
    {
        public Entity MountedOn;
        public ItemSlot LeftHandItemSlot = new ItemSlot(null);
        public ItemSlot RightHandItemSlot => (this as EntityPlayer)?.Player?.InventoryManager?.ActiveHotbarSlot;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool ReceiveDamage(DamageSource damageSource, float damage)
        {
            return base.ReceiveDamage(damageSource, damage);
        }

        /// <summary>The walk speed factor; 1 on plain ground.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual double GetWalkSpeedMultiplier(double groundDragFactor = 0.3)
        {
            return 1.0;
        }

        /// <summary>Visits every slot the agent carries, until the callback returns false.</summary>
        public virtual void WalkInventory(OnInventorySlot handler)
        {
            if (LeftHandItemSlot != null && !handler(LeftHandItemSlot)) return;
            var inventories = (this as EntityPlayer)?.Player?.InventoryManager?.Inventories;
            if (inventories == null) return;
            foreach (var inventory in inventories.Values.ToList())
                foreach (var slot in inventory)
                    if (!handler(slot)) return;
        }

        /// <summary>Refreshes the server's behavior lookup after behaviors were added.</summary>
        public void CacheServerBehaviors() { }
    }


    public partial class EntityPlayer
    {
        public Vec3d LocalEyePos = new Vec3d(0, 1.6, 0);
    }
}
