// Stand-in for the engine's interaction types: hand animations, creature kinds for pathing, entity selections.
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumHandInteract { None, HeldItemAttack, HeldItemInteract, BlockInteract }

    public enum EnumAICreatureType { Default, LandCreature, Humanoid, HeavyCreature, Aquatic }

    public class EntitySelection
    {
        public Entity Entity;
        public Vec3d Position;
        public BlockFacing Face;
        public Vec3d HitPosition;
    }
}
