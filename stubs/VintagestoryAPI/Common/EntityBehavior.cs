// Stand-in for the engine's entity types, entity behaviors and the animation manager.
using System.Collections.Generic;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common.Entities
{
    /// <summary>An entity type as its JSON gives it.</summary>
    public class EntityProperties
    {
        public AssetLocation Code;
        public string Class;
        public JsonObject Attributes;
    }

    public abstract class EntityBehavior
    {
        public Entity entity;

        protected EntityBehavior(Entity entity) { this.entity = entity; }

        public virtual void Initialize(EntityProperties properties, JsonObject attributes) { }
        public virtual void OnGameTick(float deltaTime) { }
        public abstract string PropertyName();

        public virtual void OnReceivedClientPacket(Vintagestory.API.Server.IServerPlayer player, int packetid, byte[] data, ref EnumHandling handled) { }
    }
}

namespace Vintagestory.API.Common
{
    public interface IAnimationManager
    {
        bool StartAnimation(string configCode);
        void StopAnimation(string code);
        bool IsAnimationActive(params string[] anims);
    }

    /// <summary>Records which animations run; nothing is drawn.</summary>
    public class AnimationManager : IAnimationManager
    {
        public readonly HashSet<string> ActiveAnimations = new HashSet<string>();

        public bool StartAnimation(string configCode) => ActiveAnimations.Add(configCode);
        public void StopAnimation(string code) => ActiveAnimations.Remove(code);

        public bool IsAnimationActive(params string[] anims)
        {
            foreach (var anim in anims) if (ActiveAnimations.Contains(anim)) return true;
            return false;
        }
    }
}
