// Stand-in for the engine's entity animations (a manager that keeps which animations run), animation poses and the
// head controller that turns an entity's head.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;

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

    public delegate bool StartAnimationDelegate(ref AnimationMetaData animationMeta, ref EnumHandling handling);

    public interface IAnimationManager
    {
        Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode { get; }
        event StartAnimationDelegate OnStartAnimation;
        event Action<string> OnAnimationStopped;
        bool StartAnimation(string configCode);
        bool StartAnimation(AnimationMetaData animdata);
        void StopAnimation(string code);
        bool IsAnimationActive(params string[] anims);
    }

    /// <summary>Keeps the running animations by code; the start handlers may veto a start, stops are announced; nothing is drawn.</summary>
    public class AnimationManager : IAnimationManager
    {
        public Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode { get; } = new Dictionary<string, AnimationMetaData>();
        public event StartAnimationDelegate OnStartAnimation;
        public event Action<string> OnAnimationStopped;

        public bool StartAnimation(string configCode) => StartAnimation(new AnimationMetaData { Code = configCode, Animation = configCode });

        public virtual bool StartAnimation(AnimationMetaData animdata)
        {
            if (animdata?.Code == null) return false;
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

        public virtual void StopAnimation(string code)
        {
            if (code != null && ActiveAnimationsByAnimCode.Remove(code)) OnAnimationStopped?.Invoke(code);
        }

        public bool IsAnimationActive(params string[] anims)
        {
            foreach (var anim in anims) if (ActiveAnimationsByAnimCode.ContainsKey(anim)) return true;
            return false;
        }
    }

    /// <summary>The pose of one shape element: extra rotations in degrees on top of the animation.</summary>
    public class ElementPose
    {
        public float degOffX, degOffY, degOffZ;
        public override string ToString() => $"{degOffX:0.##}, {degOffY:0.##}, {degOffZ:0.##}";
    }

    /// <summary>Turns the head and neck of an entity each frame toward where it looks.</summary>
    public class EntityHeadController
    {
        protected EntityAgent entity;
        public ElementPose headPose = new ElementPose();
        public ElementPose neckPose = new ElementPose();

        /// <summary>Radians the head is turned and tilted away from the body.</summary>
        public float YawOffset, PitchOffset;

        public EntityHeadController(EntityAgent entity) { this.entity = entity; }

        /// <summary>The head takes the offsets, the neck stays straight.</summary>
        public virtual void OnFrame(float dt)
        {
            headPose.degOffY = -YawOffset * MathTools.GameMath.RAD2DEG;
            headPose.degOffZ = PitchOffset * MathTools.GameMath.RAD2DEG;
            neckPose.degOffY = neckPose.degOffZ = 0;
        }
    }
}
