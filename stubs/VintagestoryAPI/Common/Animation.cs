// Stand-in for the engine's entity animations: an animation manager that keeps which animations run.
using System.Collections.Generic;

namespace Vintagestory.API.Common
{
    public enum EnumAnimationBlendMode { Add, Average, AddAverage }

    public class AnimationMetaData
    {
        public string Code;
        public string Animation;
        public float Weight = 1;
        public float EaseInSpeed = 1;
        public float EaseOutSpeed = 1;
        public float AnimationSpeed = 1;
        public EnumAnimationBlendMode BlendMode = EnumAnimationBlendMode.Add;
        public Dictionary<string, float> ElementWeight = new Dictionary<string, float>();
        public Dictionary<string, EnumAnimationBlendMode> ElementBlendMode = new Dictionary<string, EnumAnimationBlendMode>();

        /// <summary>Readies the animation for playing: the code defaults to the animation's name.</summary>
        public AnimationMetaData Init()
        {
            Code = (Code ?? Animation)?.ToLowerInvariant();
            Animation = (Animation ?? Code)?.ToLowerInvariant();
            return this;
        }
    }

    public interface IAnimationManager
    {
        Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode { get; }
        bool StartAnimation(AnimationMetaData animdata);
        bool StartAnimation(string configCode);
        void StopAnimation(string code);
        bool IsAnimationActive(params string[] anims);
    }

    /// <summary>Keeps the running animations by code; nothing is drawn.</summary>
    public class AnimationManager : IAnimationManager
    {
        public Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode { get; } = new Dictionary<string, AnimationMetaData>();

        public virtual bool StartAnimation(AnimationMetaData animdata)
        {
            if (animdata?.Code == null || ActiveAnimationsByAnimCode.ContainsKey(animdata.Code)) return false;
            ActiveAnimationsByAnimCode[animdata.Code] = animdata;
            return true;
        }

        public bool StartAnimation(string configCode) => StartAnimation(new AnimationMetaData { Code = configCode }.Init());

        public virtual void StopAnimation(string code)
        {
            if (code != null) ActiveAnimationsByAnimCode.Remove(code);
        }

        public bool IsAnimationActive(params string[] anims)
        {
            foreach (var anim in anims) if (ActiveAnimationsByAnimCode.ContainsKey(anim)) return true;
            return false;
        }
    }
}
