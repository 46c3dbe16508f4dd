// Stand-in for the engine's animation poses and the head controller that turns an entity's head.
using Vintagestory.API.Common.Entities;

namespace Vintagestory.API.Common
{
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
