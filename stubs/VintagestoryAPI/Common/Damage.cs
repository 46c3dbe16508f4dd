// Stand-in for the engine's damage, access and small interaction types: damage sources, claim access flags, slot events, held help.
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumDamageType { Gravity, Fire, BluntAttack, SlashingAttack, PiercingAttack, Suffocation, Heal, Poison, Hunger, Crushing, Frost, Electricity, Heat, Injury, Acid }

    public enum EnumDamageSource { Block, Player, Fall, Drown, Revive, Void, Explosion, Suicide, Internal, Entity, Unknown, Weather, Machine }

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

        public Entity GetCauseEntity() => CauseEntity ?? SourceEntity;
    }

    public enum EnumBlockAccessFlags { None = 0, BuildOrBreak = 1, Use = 2, Traverse = 4 }

    public enum EnumWorldAccessResponse { Granted, InSpawnProtection, NoPrivilege, NotEnoughFlags, LandClaimed, DeniedByMod }

    public enum EnumMouseButton { Left, Middle, Right, Button4, Button5, None = 255 }

    public class ActiveSlotChangeEventArgs
    {
        public int FromSlot { get; }
        public int ToSlot { get; }

        public ActiveSlotChangeEventArgs(int fromSlot, int toSlot) { FromSlot = fromSlot; ToSlot = toSlot; }
    }

    public interface ISlotProvider
    {
        ItemSlot[] Slots { get; }
    }

    /// <summary>One line of the held-item or block interaction help.</summary>
    public class WorldInteraction
    {
        public string ActionLangCode;
        public EnumMouseButton MouseButton;
        public string HotKeyCode;
        public string[] HotKeyCodes;
        public ItemStack[] Itemstacks;
        public bool RequireFreeHand;
    }

    public class BlockLayersAccess
    {
        public const int Default = 0;
        public const int Solid = 1;
        public const int Fluid = 2;
        public const int SolidBlocks = 1;
        public const int FluidOrSolid = 3;
        public const int MostSolid = 4;
    }
}
