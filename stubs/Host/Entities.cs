// Stand-in for the engine's entity loading and simulation: entity types come from the entitytypes/ JSON
// (class, attributes, and per side the behaviors), spawned entities get their behaviors, and every live
// server entity ticks as game time passes.
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Host
{
    public static class EntityLoader
    {
        /// <summary>The base game's own mod systems, started beside the mods'.</summary>
        public static IEnumerable<ModSystem> BaseGameSystems() => new ModSystem[] { new Vintagestory.GameContent.WorldMapManager() };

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

    public partial class GameHost
    {
        /// <summary>One game tick of every live server entity.</summary>
        void TickEntities(float dt)
        {
            foreach (var entity in Server.WorldImpl.Entities.ToList())
                if (entity.Alive) entity.OnGameTick(dt);
        }
    }
}

namespace Host
{
    public partial class GameHost
    {
        /// <summary>The player entity's watched attributes marked dirty on the server reach the client's copy.</summary>
        void SyncWatchedAttributes()
        {
            if (Server.Player.Entity.WatchedAttributes is not Vintagestory.API.Datastructures.TreeAttribute server) return;
            var client = Client.Player.Entity.WatchedAttributes;
            foreach (var path in server.DirtyPaths)
            {
                if (server.HasAttribute(path)) client[path] = server[path].Clone();
                else client.RemoveAttribute(path);
            }
            server.DirtyPaths.Clear();
        }
    }
}
