// Stand-in for more of the engine's world services: entity classes and behaviors by name, entity
// events, land claims (none: the player may do anything), collision and ray tests against the block
// grid, block layers, and the client's open dialogs and pause state.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Host
{
    public abstract partial class CoreApi
    {
        /// <summary>Adds or replaces the entity type of that code.</summary>
        public void RegisterEntityClass(string entityClassName, EntityProperties config)
        {
            WorldImpl.EntityTypes.RemoveAll(t => t.Code == config.Code);
            WorldImpl.EntityTypes.Add(config);
        }
    }

    public partial class ClientCoreApi
    {
        public List<GuiDialog> OpenedGuis => Gui.OpenedGuis;
        public bool IsGamePaused => false;
    }

    public partial class EventApi
    {
        public event ActiveSlotChangeDelegate AfterActiveSlotChanged;
        public event OnKeyDelegate KeyDown;

        public void RaiseAfterActiveSlotChanged(IServerPlayer player, ActiveSlotChangeEventArgs args) => AfterActiveSlotChanged?.Invoke(player, args);
        public void RaiseKeyDown(KeyEvent args) => KeyDown?.Invoke(args);
    }

    public partial class GameWorld
    {
        public List<CollectibleObject> Collectibles => BlockList.Cast<CollectibleObject>().Concat(ItemList).ToList();
        public string SavegameIdentifier => Host.Save.SavegameIdentifier;

        public void SpawnPriorityEntity(Entity entity) => SpawnEntity(entity);

        public bool IsValidPos(BlockPos pos) => pos.Y >= 0 && pos.Y < 256;
        public void SetBlock(int blockId, BlockPos pos, int layer) => SetBlock(blockId, pos);

        /// <summary>Walks the line in small steps: the first solid block, and the nearest entity the filter lets through before it.</summary>
        public void RayTraceForSelection(Vec3d fromPos, Vec3d toPos, ref BlockSelection blockSelection, ref EntitySelection entitySelection, BlockFilter bfilter = null, EntityFilter efilter = null)
        {
            blockSelection = null;
            entitySelection = null;
            var dir = new Vec3d(toPos.X - fromPos.X, toPos.Y - fromPos.Y, toPos.Z - fromPos.Z);
            double length = Math.Sqrt(dir.LengthSq());
            if (length <= 0) return;
            double blockDistance = length;
            for (double t = 0; t <= length; t += 0.05)
            {
                var p = new BlockPos((int)Math.Floor(fromPos.X + dir.X * t / length), (int)Math.Floor(fromPos.Y + dir.Y * t / length), (int)Math.Floor(fromPos.Z + dir.Z * t / length));
                var block = GetBlock(p);
                if (block == null || block.BlockId == 0 || block.IsLiquid() || bfilter != null && !bfilter(p, block)) continue;
                blockSelection = new BlockSelection(p, BlockFacing.UP, block) { HitPosition = new Vec3d(fromPos.X + dir.X * t / length - p.X, fromPos.Y + dir.Y * t / length - p.Y, fromPos.Z + dir.Z * t / length - p.Z) };
                blockDistance = t;
                break;
            }
            var ray = new Ray(fromPos, new Vec3d(dir.X / length, dir.Y / length, dir.Z / length));
            var tester = new AABBIntersectionTest();
            double best = blockDistance;
            foreach (var entity in Entities.Where(e => e.Alive).ToList())
            {
                if (efilter != null && !efilter(entity)) continue;
                double distance = 0;
                int box = 0;
                if (!entity.IntersectsRay(ray, tester, ref distance, ref box) || distance > best) continue;
                best = distance;
                entitySelection = new EntitySelection { Entity = entity, Position = new Vec3d(fromPos.X + ray.dir.X * distance, fromPos.Y + ray.dir.Y * distance, fromPos.Z + ray.dir.Z * distance) };
            }
            if (entitySelection != null) blockSelection = null;
        }
    }
}

namespace Host
{
    using Vintagestory.GameContent;

    public partial class GameHost
    {
        /// <summary>The player's entity on each side lives: health, hunger, body temperature and breath; then it counts as spawned. Client entities tick too.</summary>
        public const long PlayerEntityId = 1_000_000;

        void StartPlayerEntities()
        {
            foreach (var api in new CoreApi[] { Server, Client })
            {
                var entity = api.Player.Entity;
                entity.EntityId = PlayerEntityId;
                entity.AddBehavior(new EntityBehaviorHealth(entity));
                entity.AddBehavior(new EntityBehaviorHunger(entity));
                entity.AddBehavior(new EntityBehaviorBodyTemperature(entity));
                entity.AddBehavior(new EntityBehaviorBreathe(entity));
                api.EventImpl.RaiseEntitySpawn(entity);
            }
            Client.Event.RegisterGameTickListener(dt =>
            {
                foreach (var entity in Client.WorldImpl.Entities.ToList()) if (entity.Alive) entity.OnGameTick(dt);
            }, 50);
        }
    }
}

namespace Host
{
    using Vintagestory.GameContent;

    public partial class GameWorld
    {
        /// <summary>The behaviors an entity type's JSON names: the engine's living ones, "boss", or one a mod registered.</summary>
        void AddTypeBehaviors(Entity entity)
        {
            foreach (var json in entity.Properties?.BehaviorsJson ?? Array.Empty<Vintagestory.API.Datastructures.JsonObject>())
            {
                string code = json["code"].AsString();
                if (code == null || entity.Behaviors.Any(b => b.PropertyName() == code)) continue;
                EntityBehavior behavior = code switch
                {
                    "health" => new EntityBehaviorHealth(entity) { Health = json["currenthealth"].AsFloat(20), MaxHealth = json["maxhealth"].AsFloat(20) },
                    "boss" => new EntityBehaviorBoss(entity),
                    _ => api.ClassRegistryImpl.EntityBehaviors.TryGetValue(code, out var type) ? (EntityBehavior)Activator.CreateInstance(type, entity) : null
                };
                if (behavior == null) continue;
                entity.AddBehavior(behavior);
            }
        }
    }

    public partial class GameHost
    {
        /// <summary>The player turns to face the point on both sides, and selects the entity aimed at.</summary>
        void FaceAndSelect(Vec3d point, Entity clientTarget)
        {
            foreach (var api in new CoreApi[] { Server, Client })
            {
                var entity = api.Player.Entity;
                double dx = point.X - entity.Pos.X, dy = point.Y - (entity.Pos.Y + 1.6), dz = point.Z - entity.Pos.Z;
                double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (length > 0)
                {
                    entity.Pos.Yaw = entity.ServerPos.Yaw = (float)Math.Atan2(dx, dz);
                    entity.Pos.Pitch = entity.ServerPos.Pitch = (float)Math.Asin(dy / length);
                }
                var target = clientTarget == null ? null : api.WorldImpl.GetEntityById(clientTarget.EntityId);
                api.Player.CurrentEntitySelection = target == null ? null : new EntitySelection { Entity = target, Position = target.Pos.XYZ };
            }
        }
    }
}

namespace Host
{
    public partial class GameHost
    {
        /// <summary>An entity's watched attributes reach its client copy, as the game sends them.</summary>
        void SyncWatchedAttributes()
        {
            CopyAttributes(Server.Player.Entity.WatchedAttributes, Client.Player.Entity.WatchedAttributes);
            foreach (var entity in Server.WorldImpl.Entities.ToList())
            {
                var copy = Client.WorldImpl.Entities.FirstOrDefault(e => e.EntityId == entity.EntityId);
                if (copy != null) CopyAttributes(entity.WatchedAttributes, copy.WatchedAttributes);
            }
        }

        /// <summary>The server's values last sent, by server tree and key.</summary>
        readonly Dictionary<object, Dictionary<string, string>> sentAttributes = new();

        /// <summary>The client's tree takes the server's values that changed since the last sync (and loses the keys the server
        /// removed); it stays the same object, so its watchers stay, and what the client set itself stays too.</summary>
        void CopyAttributes(Vintagestory.API.Datastructures.TreeAttribute from, Vintagestory.API.Datastructures.TreeAttribute to)
        {
            if (from == to) return;
            if (!sentAttributes.TryGetValue(from, out var sent)) sentAttributes[from] = sent = new();
            foreach (var key in sent.Keys.ToList()) if (from[key] == null) { to.RemoveAttribute(key); sent.Remove(key); }
            foreach (var (key, value) in from)
            {
                string text = value is Vintagestory.API.Datastructures.ITreeAttribute tree ? tree.ToJsonToken().ToString() : value?.GetValue()?.ToString();
                if (sent.TryGetValue(key, out var last) && last == text) continue;
                sent[key] = text;
                to[key] = value.Clone();
            }
        }
    }
}
