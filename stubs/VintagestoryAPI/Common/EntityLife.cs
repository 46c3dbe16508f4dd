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
        public float SizeGrowthFactor;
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
        public double InternalY => Y + Dimension * 32768;
        public void SetPosWithDimension(Vec3d pos) { X = pos.X; Y = pos.Y % 32768; Z = pos.Z; Dimension = (int)(pos.Y / 32768); }

    }

    public abstract partial class EntityBehavior
    {
        public virtual void OnEntityReceiveDamage(DamageSource damageSource, ref float damage) { }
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
        public event Action AfterPhysicsTick;

        /// <summary>
        /// This stub builds a new object on every read, sharing the entity's behavior list and its
        /// type's attributes, unlike the engine, which hands back the entity type's client or
        /// server properties for the current side.
        /// </summary>
        public EntitySidedProperties SidedProperties => new EntitySidedProperties { Behaviors = Behaviors, Attributes = Properties?.Attributes };

        /// <summary>Runs after the entity moved this tick; physics-ticked entities raise it.</summary>
        public void OnAfterPhysicsTick() => AfterPhysicsTick?.Invoke();


        public virtual void Ignite()
        {
            if (!IsOnFire) OnFireBeginTotalMs = World?.ElapsedMilliseconds ?? 0;
            IsOnFire = true;
        }

        public T GetInterface<T>() where T : class => this as T ?? Behaviors.OfType<T>().FirstOrDefault();
    }
}

namespace Vintagestory.API.Common
{
    using Vintagestory.API.Common.Entities;

    public partial class EntityAgent
    {
        readonly ItemSlot leftHandItemSlot = new ItemSlot(null);
        /// <summary>The left hand: a player's off-hand hotbar slot, another agent's own slot.</summary>
        public ItemSlot LeftHandItemSlot => (this as EntityPlayer)?.Player?.InventoryManager?.OffhandHotbarSlot ?? leftHandItemSlot;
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
            // This stub always gives 1 and ignores groundDragFactor, unlike the engine, which
            // works the factor out from sneaking and sprinting, liquid at the feet, the walk speed
            // of the blocks under and at the agent, and the walkspeed stat.
            return 1.0;
        }

        /// <summary>Visits every slot the agent carries (a player's inventories hold its left hand), until the callback returns false.</summary>
        public virtual void WalkInventory(OnInventorySlot handler)
        {
            var inventories = (this as EntityPlayer)?.Player?.InventoryManager?.Inventories;
            if (inventories == null) { handler(LeftHandItemSlot); return; }
            foreach (var inventory in inventories.Values.ToList())
                foreach (var slot in inventory)
                    if (!handler(slot)) return;
        }

        /// <summary>Refreshes the server's behavior lookup after behaviors were added.</summary>
        public void CacheServerBehaviors() { }
    }

}
