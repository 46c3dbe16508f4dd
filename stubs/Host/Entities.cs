// Stand-in for the engine's entity spawning and lookup: entity types come from the entities/ JSON assets
// (code, class); a spawned entity exists on the server and, with the same id, on the client.
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Host
{
    public abstract partial class CoreApi
    {
        public long ElapsedMilliseconds => Host.ElapsedMilliseconds;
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
            entity.Initialize(api);
            Entities.Add(entity);
            return entity;
        }

        public long NextEntityId() => nextEntityId++;
    }

    public partial class GameHost
    {
        /// <summary>The entities/ asset whose code (domain:code) is the given one.</summary>
        public JObject EntityType(AssetLocation code)
        {
            foreach (var asset in Assets.GetMany("entities/", code.Domain))
            {
                var json = JObject.Parse(asset.ToText());
                if (AssetLocation.Create((string)json["code"], asset.Location.Domain) == code) return json;
            }
            return null;
        }
    }
}
