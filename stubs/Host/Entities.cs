// Stand-in for the engine's entity handling: entities spawned on the server get a copy on the client (with the
// same id), entity types come from entities/ JSON (code, class, tags, behaviors for both sides or under
// client/server), with the "add" operations of the mods' patches/ assets applied (and, for the types written as
// entitytypes/ with per-side behaviors, from there); every live server entity ticks as game time passes; each player
// collects what lies near, and the player's aim and right-click on entities. Watched attributes marked dirty on the
// server reach the client copy, whose listeners are told.
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Host
{
    public abstract partial class CoreApi
    {
        public long ElapsedMilliseconds => Host.ElapsedMilliseconds;
        public Dictionary<string, Type> EntityBehaviorClasses => ClassRegistryImpl.EntityBehaviors;
        public IEntityTagRegistry EntityTagRegistry => Host.Tags;
    }

    public class EntityTagRegistry : IEntityTagRegistry
    {
        readonly Dictionary<string, int> ids = new();

        public TagSetFast TagSet(IEnumerable<string> tags)
        {
            ulong bits = 0;
            foreach (var tag in tags)
            {
                if (!ids.TryGetValue(tag, out var id)) ids[tag] = id = ids.Count;
                bits |= 1UL << id;
            }
            return new TagSetFast(bits);
        }

        public bool TryCreateTagSetAndLogIssues(out TagSetFast tagSet, params string[] tags)
        {
            tagSet = TagSet(tags);
            return true;
        }
    }

    public class AmbientManager : IAmbientManager
    {
        /// <summary>
        /// Both fog values are fixed at 0 in this stub; the game's ambient manager blends them from
        /// the active ambient modifiers.
        /// </summary>
        public float BlendedFlatFogDensity => 0;
        public float BlendedFlatFogYPosForShader => 0;
    }

    public partial class ClientCoreApi
    {
        public bool IsShuttingDown => Host.Quit;
        public IAmbientManager Ambient { get; } = new AmbientManager();
    }

    public partial class EventApi
    {
        public event EntityDespawnDelegate OnEntityDespawn;
        public event BlockChangedDelegate BlockChanged;

        public void RaiseEntityDespawn(Entity entity, EntityDespawnData reason) => OnEntityDespawn?.Invoke(entity, reason);
        public void RaiseBlockChanged(BlockPos pos, Block oldBlock) => BlockChanged?.Invoke(pos, oldBlock);
    }

    public partial class Player
    {
        /// <summary>
        /// The message key is translated here with Lang.Get and printed, and the group id is
        /// ignored; the game sends the message to the player in that chat group.
        /// </summary>
        public void SendLocalisedMessage(int groupId, string message, params object[] args) => host.Print("[chat] " + Lang.Get(message, args));
    }

    public static class EntityLoader
    {
        /// <summary>The base game's entity classes and behaviors, unless a mod registered its own under the name.</summary>
        public static void RegisterBaseGame(CoreApi api)
        {
            var registry = api.ClassRegistryImpl;
            registry.EntityClasses.TryAdd("EntityAgent", typeof(EntityAgent));
            registry.EntityBehaviors.TryAdd("taskai", typeof(Vintagestory.GameContent.EntityBehaviorTaskAI));
            registry.EntityClasses.TryAdd("EntityTradingHumanoid", typeof(Vintagestory.GameContent.EntityTradingHumanoid));
            registry.EntityBehaviors.TryAdd("conversable", typeof(Vintagestory.GameContent.EntityBehaviorConversable));
            registry.EntityBehaviors.TryAdd("emotionstates", typeof(Vintagestory.GameContent.EntityBehaviorEmotionStates));
            registry.BlockEntities.TryAdd("GroundStorage", typeof(Vintagestory.GameContent.BlockEntityGroundStorage));
            registry.BlockEntities.TryAdd("ToolRack", typeof(Vintagestory.GameContent.BlockEntityToolrack));
        }

        /// <summary>The JSON of the entity type with this code, from any entitytypes/ asset.</summary>
        public static JObject FindType(CoreApi api, AssetLocation code)
        {
            foreach (var asset in api.AssetsImpl.GetMany("entitytypes/"))
            {
                var json = JObject.Parse(asset.ToText());
                if (AssetLocation.Create((string)json["code"], asset.Location.Domain) == code) return json;
            }
            return null;
        }

        /// <summary>Builds the entity with its class and this side's behaviors, places it and adds it to the world.</summary>
        public static Entity Spawn(CoreApi api, AssetLocation code, Vec3d pos, long mirrorOfId = 0)
        {
            var json = FindType(api, code);
            if (json == null) return null;
            string className = (string)json["class"] ?? "EntityAgent";
            if (!api.ClassRegistryImpl.EntityClasses.TryGetValue(className, out var type))
            {
                api.Logger.Error("{0}: no entity class {1} registered", code, className);
                return null;
            }
            var entity = (Entity)Activator.CreateInstance(type);
            entity.Code = code;
            entity.Properties = new EntityProperties { Code = code, Class = className, Attributes = new JsonObject(json["attributes"]) };
            if (json["selectionBoxSize"] is JObject box) entity.SelectionBox = new Cuboidf(0, 0, 0, (float?)box["x"] ?? 0.5f, (float?)box["y"] ?? 1.8f, (float?)box["x"] ?? 0.5f);
            entity.Pos.SetPos(pos);
            entity.ServerPos.SetPos(pos);
            api.WorldImpl.AddEntity(entity);
            if (mirrorOfId > 0) entity.EntityId = mirrorOfId;
            entity.Initialize(api);
            var side = json[api.Side == EnumAppSide.Server ? "server" : "client"];
            foreach (var entry in side?["behaviors"] as JArray ?? new JArray())
            {
                if (!api.ClassRegistryImpl.EntityBehaviors.TryGetValue((string)entry["code"], out var behaviorType))
                {
                    api.Logger.Error("{0}: no entity behavior {1} registered", code, (string)entry["code"]);
                    continue;
                }
                var behavior = (EntityBehavior)Activator.CreateInstance(behaviorType, entity);
                entity.Behaviors.Add(behavior);
                behavior.Initialize(entity.Properties, new JsonObject(entry));
            }
            if (api is ServerCoreApi) api.EventImpl.RaiseEntitySpawn(entity);
            return entity;
        }
    }
}

namespace Host
{
    public partial class GameWorld
    {
        /// <summary>Starts the entity in this world; on the server it gets an id and a copy on the client.</summary>
        public void SpawnEntity(Entity entity)
        {
            if (IsServer) entity.EntityId = nextEntityId++;
            if (entity.ServerPos.X == 0 && entity.ServerPos.Y == 0 && entity.ServerPos.Z == 0) entity.ServerPos.SetPos(entity.Pos.XYZ);
            entity.Initialize(entity.Properties ?? new EntityProperties { Code = entity.Code, Class = entity.GetType().Name }, api, 0);
            var type = entity.Code != null ? Host.EntityType(entity.Code) : null;
            if (type != null) ConfigureFromType(entity, type);
            AddTypeBehaviors(entity);
            Entities.Add(entity);
            foreach (var behavior in entity.Behaviors.ToList()) behavior.OnEntitySpawn();
            api.EventImpl.RaiseEntitySpawn(entity);
            if (!IsServer) return;
            if (entity is not EntityItem) Host.Print("Spawned " + entity.Code + " at " + entity.Pos.XYZ);
            // The client copy is spawned in the same process right away, with the server's entity
            // id; the game sends spawned entities to clients over the network.
            var copy = CopyForClient(entity);
            if (copy != null) Host.Client.WorldImpl.SpawnEntity(copy);
        }

        /// <summary>What the entity type's JSON gives the entity: its tags, an animation manager and the behaviors for this side.</summary>
        void ConfigureFromType(Entity entity, JObject type)
        {
            entity.Properties.Attributes ??= new JsonObject(type["attributes"]);
            entity.Properties.Client.SizeGrowthFactor = (float?)type["client"]?["sizeGrowthFactor"] ?? 0;
            entity.Tags = Host.Tags.TagSet((type["tags"] as JArray)?.Select(t => (string)t) ?? Enumerable.Empty<string>());
            entity.AnimManager ??= new AnimationManager();
            var side = IsServer ? "server" : "client";
            foreach (var b in (type["behaviors"] as JArray ?? new JArray()).Concat(type[side]?["behaviors"] as JArray ?? new JArray()))
            {
                string bname = (string)b["code"] ?? (string)b["name"];
                if (bname == null || !api.EntityBehaviorClasses.TryGetValue(bname, out var btype)) continue;
                var behavior = (EntityBehavior)Activator.CreateInstance(btype, entity);
                behavior.Initialize(entity.Properties, new JsonObject(b));
                entity.Behaviors.Add(behavior);
            }
        }

        /// <summary>A copy of the entity for the client, or null when its class has no plain constructor to make one with.</summary>
        Entity CopyForClient(Entity entity)
        {
            if (entity.GetType().GetConstructor(Type.EmptyTypes) == null) return null;
            var copy = (Entity)Activator.CreateInstance(entity.GetType());
            copy.EntityId = entity.EntityId;
            copy.Code = entity.Code;
            copy.Properties = entity.Properties;
            copy.Pos.SetPos(entity.Pos.XYZ);
            copy.ServerPos.SetPos(entity.ServerPos.XYZ);
            copy.WatchedAttributes = new Vintagestory.API.Datastructures.SyncedTreeAttribute();
            foreach (var pair in entity.WatchedAttributes) copy.WatchedAttributes[pair.Key] = pair.Value?.Clone();
            if (entity is EntityItem item) ((EntityItem)copy).Itemstack = Host.ToClientStack(item.Itemstack);
            var stackProperty = entity.GetType().GetProperty("ProjectileStack");
            if (stackProperty?.CanWrite == true) stackProperty.SetValue(copy, Host.ToClientStack((ItemStack)stackProperty.GetValue(entity)));
            return copy;
        }

        public void DespawnEntity(Entity entity, EntityDespawnData despawnData)
        {
            if (!Entities.Remove(entity)) return;
            entity.Alive = false;
            if (!IsServer) { api.EventImpl.RaiseEntityDespawn(entity, despawnData); return; }
            Host.Print(despawnData?.Reason == EnumDespawnReason.PickedUp ? "Picked up " + entity.GetName() : entity.GetName() + " despawned (" + despawnData?.Reason + ")");
            // The client copy is found by the same entity id and despawned directly, where the
            // game tells clients over the network.
            var copy = Host.Client.WorldImpl.GetEntityById(entity.EntityId);
            if (copy != null) Host.Client.WorldImpl.DespawnEntity(copy, despawnData);
        }

        public Entity GetEntityById(long entityId) => Entities.FirstOrDefault(e => e.EntityId == entityId) ?? (Player?.Entity.EntityId == entityId ? Player.Entity : null);

        public Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null)
            => Entities.Where(e => e.Alive && Math.Abs(e.SidedPos.Y - position.Y) <= vertRange
                && Math.Sqrt((e.SidedPos.X - position.X) * (e.SidedPos.X - position.X) + (e.SidedPos.Z - position.Z) * (e.SidedPos.Z - position.Z)) <= horRange
                && (matches == null || matches(e))).ToArray();
    }

    public partial class GameHost
    {
        public ItemStack ToClientStack(ItemStack stack) => ToClient(stack);

        /// <summary>Each player who joins collects items near by, as the game's player does; server entities tick with the game.</summary>
        void StartEntities()
        {
            Server.EventImpl.PlayerJoin += player => player.Entity.AddBehavior(new EntityBehaviorCollectEntities(player.Entity));
            Server.Event.RegisterGameTickListener(dt =>
            {
                Server.Player.Entity.OnGameTick(dt);
                foreach (var entity in Server.WorldImpl.Entities.ToList()) if (entity.Alive) entity.OnGameTick(dt);
            }, 50);
        }

        /// <summary>Spawns an entity type from an entities/ asset; a projectile or drop is given the named stack.</summary>
        void Spawn(string code, Vec3d pos, string stackCode, int quantity)
        {
            var type = Server.WorldImpl.GetEntityType(AssetLocation.Create(code));
            if (type == null && EntityLoader.FindType(Server, AssetLocation.Create(code)) != null)
            {
                var loaded = EntityLoader.Spawn(Server, AssetLocation.Create(code), pos);
                if (loaded == null) return;
                EntityLoader.Spawn(Client, loaded.Code, loaded.Pos.XYZ, loaded.EntityId);
                Print("Spawned " + loaded.Code + " #" + loaded.EntityId + " at " + loaded.Pos.XYZ);
                return;
            }
            if (type == null) { Print("[error] No such entity type: " + code); return; }
            if (type.Class != null && Server.ClassRegistryImpl.GetEntityClass(type.Class) == null) { Print("[error] No entity class " + type.Class + " registered"); return; }
            var entity = Server.ClassRegistryImpl.CreateEntity(type);
            if (stackCode != null)
            {
                var collectible = Server.WorldImpl.GetCollectible(AssetLocation.Create(stackCode));
                if (collectible == null) { Print("[error] No such block or item: " + stackCode); return; }
                var stack = collectible is Block block ? new ItemStack(block, quantity) : new ItemStack((Item)collectible, quantity);
                if (entity is EntityItem item) item.Itemstack = stack;
                else entity.GetType().GetProperty("ProjectileStack")?.SetValue(entity, stack);
            }
            entity.Pos.SetPos(pos);
            entity.ServerPos.SetPos(pos);
            Server.WorldImpl.SpawnEntity(entity);
            Print("Spawned " + entity.GetName() + " #" + entity.EntityId + " at " + pos);
        }

        /// <summary>What the client's aim hits on the line from the player's eyes to the point: the nearest interactable entity.</summary>
        Entity AimAt(Vec3d point, out Vec3d hitPosition)
        {
            // The eye height is a fixed 1.6 blocks above the entity's feet in this stub; the game
            // aims from the entity's own eye position.
            var eye = Client.Player.Entity.Pos.XYZ.Add(0, 1.6, 0);
            var ray = new Ray(eye, new Vec3d(point.X - eye.X, point.Y - eye.Y, point.Z - eye.Z));
            var tester = new AABBIntersectionTest();
            Entity best = null;
            double bestDistance = double.MaxValue;
            foreach (var entity in Client.WorldImpl.Entities.Where(e => e.Alive).ToList())
            {
                double distance = 0;
                int box = 0;
                if (!entity.IsInteractable || !entity.IntersectsRay(ray, tester, ref distance, ref box) || distance >= bestDistance) continue;
                best = entity;
                bestDistance = distance;
            }
            hitPosition = best == null ? null : new Vec3d(eye.X + ray.dir.X * bestDistance, eye.Y + ray.dir.Y * bestDistance, eye.Z + ray.dir.Z * bestDistance);
            return best;
        }

        void Aim(Vec3d point)
        {
            var target = AimAt(point, out _);
            FaceAndSelect(point, target);
            Print(target == null ? "Aiming at nothing" : "Aiming at " + target.GetName() + " #" + target.EntityId);
        }

        /// <summary>Right-click at the point: the button is held while aiming, and the entity hit is interacted with on both sides.</summary>
        void Interact(Vec3d point)
        {
            Client.InputImpl.InWorldMouseButton.Right = true;
            try
            {
                var target = AimAt(point, out var hit);
                if (target == null) { Print("Nothing to interact with"); return; }
                Print("Interacting with " + target.GetName() + " #" + target.EntityId);
                target.OnInteract(Client.Player.Entity, Client.Player.InventoryManager.ActiveHotbarSlot, hit, EnumInteractMode.Interact);
                Server.WorldImpl.GetEntityById(target.EntityId)?.OnInteract(Server.Player.Entity, Server.Player.InventoryManager.ActiveHotbarSlot, hit, EnumInteractMode.Interact);
            }
            finally
            {
                Client.InputImpl.InWorldMouseButton.Right = false;
            }
        }

        public readonly EntityTagRegistry Tags = new();

        /// <summary>The entities/ asset whose code (domain:code) is the given one, patched.</summary>
        public JObject EntityType(AssetLocation code)
        {
            foreach (var asset in Assets.GetMany("entities/", code.Domain))
            {
                var json = JObject.Parse(asset.ToText());
                if (AssetLocation.Create((string)json["code"], asset.Location.Domain) != code) continue;
                ApplyPatches(json, asset.Location);
                return json;
            }
            return null;
        }

        /// <summary>Applies the "add" operations of every patches/ asset aimed at the file: a path ending in "/-" appends to an array.</summary>
        void ApplyPatches(JObject json, AssetLocation file)
        {
            foreach (var asset in Assets.GetMany("patches/"))
            {
                foreach (JObject patch in JArray.Parse(asset.ToText()))
                {
                    // Only "add" is applied, and only to the file named exactly; the game's asset
                    // patcher also handles other operations such as replace, remove, addmerge and
                    // addeach, which are skipped here.
                    if ((string)patch["op"] != "add" || AssetLocation.Create((string)patch["file"]) != file) continue;
                    var parts = ((string)patch["path"]).Trim('/').Split('/');
                    JToken node = json;
                    for (int i = 0; i < parts.Length - 1; i++)
                    {
                        var next = node[parts[i]];
                        if (next == null) node[parts[i]] = next = i + 1 == parts.Length - 1 && parts[^1] == "-" ? new JArray() : new JObject();
                        node = next;
                    }
                    if (parts[^1] == "-") ((JArray)node).Add(patch["value"].DeepClone());
                    else node[parts[^1]] = patch["value"].DeepClone();
                }
            }
        }

        /// <summary>Watched attributes the server marked dirty go to the client's copy of the entity, whose listeners are told.</summary>
        void SyncEntities()
        {
            // Dirty watched attributes are written straight into the client copy and the dirty
            // paths cleared on every pass, even when no copy is found; the game sends such changes
            // in network packets.
            foreach (var entity in Server.WorldImpl.Entities.Where(e => e.WatchedAttributes.DirtyPaths.Count > 0))
            {
                var copy = Client.WorldImpl.Entities.FirstOrDefault(e => e.EntityId == entity.EntityId);
                foreach (var path in entity.WatchedAttributes.DirtyPaths.ToList())
                {
                    if (copy == null) continue;
                    copy.WatchedAttributes[path] = entity.WatchedAttributes[path]?.Clone();
                    copy.WatchedAttributes.OnModified(path);
                }
                entity.WatchedAttributes.DirtyPaths.Clear();
            }
        }
    
    }
}
