// Stand-in for the engine's entity behaviors, entity properties, animations, tags and despawn data.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public class AnimationMetaData
    {
        public string Code;
        public string Animation;
        public float AnimationSpeed = 1;
    }

    public delegate bool StartAnimationDelegate(ref AnimationMetaData animationMeta, ref EnumHandling handling);

    public interface IAnimationManager
    {
        Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode { get; }
        event StartAnimationDelegate OnStartAnimation;
        event Action<string> OnAnimationStopped;
        bool StartAnimation(string configCode);
        bool StartAnimation(AnimationMetaData animdata);
        void StopAnimation(string code);
    }

    /// <summary>Keeps the running animations; the start handlers may veto a start, stops are announced.</summary>
    public class AnimationManager : IAnimationManager
    {
        public Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode { get; } = new Dictionary<string, AnimationMetaData>();
        public event StartAnimationDelegate OnStartAnimation;
        public event Action<string> OnAnimationStopped;

        public bool StartAnimation(string configCode) => StartAnimation(new AnimationMetaData { Code = configCode, Animation = configCode });

        public bool StartAnimation(AnimationMetaData animdata)
        {
            var handling = EnumHandling.PassThrough;
            if (OnStartAnimation != null)
            {
                foreach (StartAnimationDelegate handler in OnStartAnimation.GetInvocationList())
                {
                    if (!handler(ref animdata, ref handling)) return false;
                    if (handling == EnumHandling.PreventSubsequent) break;
                }
            }
            ActiveAnimationsByAnimCode[animdata.Code] = animdata;
            return true;
        }

        public void StopAnimation(string code)
        {
            if (ActiveAnimationsByAnimCode.Remove(code)) OnAnimationStopped?.Invoke(code);
        }
    }
}

namespace Vintagestory.API.Common.Entities
{
    public class EntityClientProperties
    {
        public float SizeGrowthFactor;
    }

    /// <summary>An entity type read from an entities/ JSON asset.</summary>
    public class EntityProperties
    {
        public AssetLocation Code;
        public string Class;
        public JsonObject Attributes;
        public EntityClientProperties Client = new EntityClientProperties();
    }
}

namespace Vintagestory.API.Datastructures
{
    /// <summary>A set of up to 64 entity tags, as bits of the ids the tag registry gives them.</summary>
    public struct TagSetFast
    {
        public ulong Bits;

        public TagSetFast(ulong bits) { Bits = bits; }

        public bool IsEmpty => Bits == 0;

        /// <summary>Every tag of this set is also in the other.</summary>
        public bool IsFullyContainedIn(ref TagSetFast other) => (Bits & other.Bits) == Bits;
    }

    public interface IEntityTagRegistry
    {
        bool TryCreateTagSetAndLogIssues(out TagSetFast tagSet, params string[] tags);
    }
}
