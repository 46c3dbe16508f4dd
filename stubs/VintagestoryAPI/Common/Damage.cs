// Stand-in for the engine's damage sources, the entity death event and small interaction types (slot change events, block layers).
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumDamageSource { Block, Player, Fall, Drown, Revive, Void, Suicide, Internal, Entity, Explosion, Machine, Unknown, Weather, Bleed }

    public enum EnumDamageType { Gravity, Fire, BluntAttack, SlashingAttack, PiercingAttack, Suffocation, Heal, Poison, Hunger, Crushing, Frost, Electricity, Heat, Injury, Acid }

    public partial class DamageSource
    {
        public EnumDamageSource Source;
        public EnumDamageType Type;
        public Entity SourceEntity;
        public Entity CauseEntity;
        public Block SourceBlock;
        public Vec3d SourcePos;
        public int DamageTier;
        public float KnockbackStrength = 1f;
        public bool IgnoreInvFrames;
        public float YDirKnockbackDiv = 1f;

        /// <summary>Who is to blame: the cause (the shooter of a projectile), else the source.</summary>
        public Entity GetCauseEntity() => CauseEntity ?? SourceEntity;
    }

    public delegate void EntityDeathDelegate(Entity entity, DamageSource damageSource);

    public class ActiveSlotChangeEventArgs
    {
        public int FromSlot { get; }
        public int ToSlot { get; }

        public ActiveSlotChangeEventArgs(int fromSlot, int toSlot) { FromSlot = fromSlot; ToSlot = toSlot; }
    }

    public enum EnumMouseButton { Left, Middle, Right, Button4, Button5, Button6, Button7, Button8, None = 255 }

    /// <summary>One line of the held-item or block interaction help.</summary>
    public static class BlockLayersAccess
    {
        public const int Default = 0;
        public const int Solid = 1;
        public const int Fluid = 2;
        public const int SolidBlocks = 1;
        public const int FluidOrSolid = 3;
        public const int MostSolid = 4;
    }
}
