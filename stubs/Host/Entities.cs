// Stand-in for the engine's entity spawning and lookup: entity types come from the entities/ JSON assets
// (code, class, tags, behaviors for both sides or under client/server), with the "add" operations of the
// mods' patches/ assets applied; a spawned entity exists on the server and, with the same id, on the client.
// Watched attributes marked dirty on the server reach the client copy, whose listeners are told.
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Host
{
    public abstract partial class CoreApi
    {
        public long ElapsedMilliseconds => Host.ElapsedMilliseconds;
        public readonly Dictionary<string, Type> EntityBehaviorClasses = new();
        public void RegisterEntityBehaviorClass(string className, Type entityBehavior) => EntityBehaviorClasses[className] = entityBehavior;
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
        public float BlendedFlatFogDensity => 0;
        public float BlendedFlatFogYPosForShader => 0;
    }

    public partial class ClientCoreApi
    {
        public bool IsGamePaused => false;
        public bool IsShuttingDown => Host.Quit;
        public IAmbientManager Ambient { get; } = new AmbientManager();
    }

    public partial class EventApi
    {
        public event EntityDelegate OnEntitySpawn;
        public event EntityDelegate OnEntityLoaded;
        public event EntityDespawnDelegate OnEntityDespawn;
        public event BlockChangedDelegate BlockChanged;

        public void RaiseEntitySpawn(Entity entity) => OnEntitySpawn?.Invoke(entity);
        public void RaiseEntityDespawn(Entity entity, EntityDespawnData reason) => OnEntityDespawn?.Invoke(entity, reason);
        public void RaiseBlockChanged(BlockPos pos, Block oldBlock) => BlockChanged?.Invoke(pos, oldBlock);
    }

    public partial class Player
    {
        public void SendLocalisedMessage(int groupId, string message, params object[] args) => host.Print("[chat] " + Lang.Get(message, args));
    }

    public partial class GameWorld
    {
        public Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null)
            => Entities.Where(e => Math.Abs(e.Pos.X - position.X) <= horRange && Math.Abs(e.Pos.Z - position.Z) <= horRange
                && Math.Abs(e.Pos.Y - position.Y) <= vertRange && (matches == null || matches(e))).ToArray();

        /// <summary>Creates an entity of the type's class at the position and adds it to this world.</summary>
        public Entity SpawnEntityOfType(JObject type, AssetLocation code, Vec3d pos, long entityId)
        {
            string className = (string)type["class"] ?? (string)type["entityClass"] ?? "Entity";
            var cls = className == "Entity" ? typeof(Entity) : api.ClassRegistryImpl.EntityClasses.GetValueOrDefault(className);
            if (cls == null) { Logger.Error("No entity class " + className + " registered"); return null; }
            var entity = (Entity)Activator.CreateInstance(cls);
            entity.EntityId = entityId;
            entity.Code = code;
            entity.Pos.SetPos(pos);
            entity.ServerPos.SetPos(pos);
            entity.Properties = new EntityProperties { Code = code, Class = className, Attributes = new JsonObject(type["attributes"]) };
            entity.Properties.Client.SizeGrowthFactor = (float?)type["client"]?["sizeGrowthFactor"] ?? 0;
            entity.Tags = Host.Tags.TagSet((type["tags"] as JArray)?.Select(t => (string)t) ?? Enumerable.Empty<string>());
            entity.AnimManager = new AnimationManager();
            entity.Initialize(api);
            var side = IsServer ? "server" : "client";
            foreach (var b in (type["behaviors"] as JArray ?? new JArray()).Concat(type[side]?["behaviors"] as JArray ?? new JArray()))
            {
                string bname = (string)b["code"] ?? (string)b["name"];
                if (!api.EntityBehaviorClasses.TryGetValue(bname, out var btype)) continue;
                var behavior = (EntityBehavior)Activator.CreateInstance(btype, entity);
                behavior.Initialize(entity.Properties, new JsonObject(b));
                entity.Behaviors.Add(behavior);
            }
            Entities.Add(entity);
            foreach (var behavior in entity.Behaviors) behavior.OnEntitySpawn();
            if (!IsServer) api.EventImpl.RaiseEntitySpawn(entity);
            return entity;
        }

        public long NextEntityId() => nextEntityId++;
    }

    public partial class GameHost
    {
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
