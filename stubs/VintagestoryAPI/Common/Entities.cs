// Stand-in for the engine's entity life: entity types, behaviors, interaction, collecting and the
// ray test that picks what the player aims at.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumInteractMode { Attack, Interact }

    public enum EnumDespawnReason { Death, Combusted, OutOfRange, PickedUp, Unload, Disconnect, Expire, Removed }

    public class EntityDespawnData
    {
        public EnumDespawnReason Reason;
        public DamageSource DamageSourceForDeath;
    }

    /// <summary>A flying or stuck arrow, spear or stone: it carries the stack it gives back.</summary>
    public partial interface IProjectile
    {
        ItemStack ProjectileStack { get; set; }
    }
}

namespace Vintagestory.API.MathTools
{
    public class Ray
    {
        public Vec3d origin;
        public Vec3d dir;

        public Ray() { }
        public Ray(Vec3d origin, Vec3d dir) { this.origin = origin; this.dir = dir; }
    }

    /// <summary>Tests rays against boxes; the entity's own box test uses it.</summary>
    public partial class AABBIntersectionTest
    {
        /// <summary>The distance along the ray to where it enters the box, or -1 when it misses.</summary>
        public static double RayHitsBox(Ray ray, Vec3d min, Vec3d max)
        {
            double tmin = 0, tmax = double.MaxValue;
            double[] o = { ray.origin.X, ray.origin.Y, ray.origin.Z }, d = { ray.dir.X, ray.dir.Y, ray.dir.Z };
            double[] lo = { min.X, min.Y, min.Z }, hi = { max.X, max.Y, max.Z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return -1;
                    continue;
                }
                double t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                tmin = Math.Max(tmin, Math.Min(t1, t2));
                tmax = Math.Min(tmax, Math.Max(t1, t2));
            }
            return tmin <= tmax ? tmin : -1;
        }
    }
}

namespace Vintagestory.API.Common.Entities
{
    public abstract partial class EntityBehavior
    {
        public Entity entity;

        protected EntityBehavior(Entity entity) { this.entity = entity; }

        public abstract string PropertyName();
        public virtual void Initialize(EntityProperties properties, JsonObject attributes) { }
        public virtual void OnGameTick(float deltaTime) { }
        public virtual void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled) { }
        public virtual void OnEntitySpawn() { }
        public virtual void OnEntityLoaded() { }
        public virtual void OnEntityDespawn(EntityDespawnData despawn) { }
        public virtual void OnEntityDeath(DamageSource damageSourceForDeath) { }
    }

    public partial class Entity
    {
        public EntityProperties Properties;
        public List<EntityBehavior> Behaviors = new List<EntityBehavior>();

        /// <summary>Starts an entity of the given type in the world.</summary>
        public virtual void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d)
        {
            Properties = properties;
            Code ??= properties?.Code;
            Initialize(api);
        }

        public T GetBehavior<T>() where T : EntityBehavior => Behaviors.OfType<T>().FirstOrDefault();
        public bool HasBehavior<T>() where T : EntityBehavior => Behaviors.OfType<T>().Any();
        public void AddBehavior(EntityBehavior behavior) => Behaviors.Add(behavior);
        public void RemoveBehavior(EntityBehavior behavior) => Behaviors.Remove(behavior);

        public virtual void OnGameTick(float dt)
        {
            foreach (var behavior in Behaviors.ToList()) behavior.OnGameTick(dt);
        }

        /// <summary>A click on the entity: each behavior in turn, until one prevents the rest.</summary>
        public virtual void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode)
        {
            var handled = EnumHandling.PassThrough;
            foreach (var behavior in Behaviors.ToList())
            {
                behavior.OnInteract(byEntity, itemslot, hitPosition, mode, ref handled);
                if (handled == EnumHandling.PreventSubsequent) break;
            }
        }

        /// <summary>Whether the player can aim at and click the entity at all.</summary>
        public virtual bool IsInteractable => true;

        public virtual bool CanCollect(Entity byEntity) => false;

        /// <summary>The stack a collector gets for this entity, or null.</summary>
        public virtual ItemStack OnCollected(Entity byEntity) => null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual string GetName() => Lang.Get(Code.Domain + ":item-creature-" + Code.Path);

        /// <summary>Half the width and the height of the box the ray is tested against.</summary>
        public virtual double SelectionRadius => 0.25;

        /// <summary>Whether the ray hits the entity's selection box; the distance is where it enters.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool IntersectsRay(Ray ray, AABBIntersectionTest interesectionTester, ref double intersectionDistance, ref int selectionBoxIndex)
        {
            var pos = SidedPos;
            double r = SelectionRadius;
            double t = AABBIntersectionTest.RayHitsBox(ray, new Vec3d(pos.X - r, pos.Y - r, pos.Z - r), new Vec3d(pos.X + r, pos.Y + r, pos.Z + r));
            if (t < 0) return false;
            intersectionDistance = t;
            selectionBoxIndex = 0;
            return true;
        }

        public virtual void Die(EnumDespawnReason reason = EnumDespawnReason.Death)
        {
            if (!Alive) return;
            Alive = false;
            DespawnReason = reason;
            World.DespawnEntity(this, new EntityDespawnData { Reason = reason });
        }
    }

    public partial class EntityItem
    {
        /// <summary>A new drop waits this long before anything may collect it.</summary>
        public const long CollectDelayMs = 1000;
        public long itemSpawnedMilliseconds;

        public override void Initialize(EntityProperties properties, ICoreAPI api, long chunkindex3d)
        {
            base.Initialize(properties, api, chunkindex3d);
            itemSpawnedMilliseconds = api.World.ElapsedMilliseconds;
        }

        /// <summary>Drops are walked over, not clicked.</summary>
        public override bool IsInteractable => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CanCollect(Entity byEntity) => Alive && Itemstack != null && World.ElapsedMilliseconds - itemSpawnedMilliseconds >= CollectDelayMs;

        public override ItemStack OnCollected(Entity byEntity) => Itemstack;
    }
}

namespace Vintagestory.GameContent
{
    using Vintagestory.API.Common;
    using Vintagestory.API.Common.Entities;

    /// <summary>A thrown or shot projectile lying in the world; it gives back its stack when collected.</summary>
    public partial class EntityProjectile : Entity, IProjectile
    {
        public ItemStack ProjectileStack { get; set; }

        public override void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d)
        {
            base.Initialize(properties, api, InChunkIndex3d);
        }

        public override bool IsInteractable => false;

        public override bool CanCollect(Entity byEntity) => Alive && ProjectileStack != null;

        public override ItemStack OnCollected(Entity byEntity) => ProjectileStack;
    }

    /// <summary>The player's pickup: each tick it collects what lies within reach and may be collected.</summary>
    public class EntityBehaviorCollectEntities : EntityBehavior
    {
        public const double Reach = 1.5;

        public EntityBehaviorCollectEntities(Entity entity) : base(entity) { }

        public override string PropertyName() => "collectitems";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnGameTick(float deltaTime)
        {
            if (entity.World.Side != EnumAppSide.Server || !entity.Alive) return;
            var pos = entity.SidedPos.XYZ;
            foreach (var found in entity.World.GetEntitiesAround(pos, (float)Reach, (float)Reach, e => e != entity && e is EntityItem && e.CanCollect(entity)))
                OnFoundCollectible(found);
        }

        /// <summary>Gives the entity's stack to the player; the entity is gone once the stack is taken in full.</summary>
        public virtual bool OnFoundCollectible(Entity foundEntity)
        {
            var stack = foundEntity.OnCollected(entity);
            var player = (entity as EntityPlayer)?.Player;
            if (stack == null || player == null) return false;
            var given = stack.Clone();
            if (!player.InventoryManager.TryGiveItemstack(given, true)) return false;
            foundEntity.Die(EnumDespawnReason.PickedUp);
            return true;
        }
    }
}
