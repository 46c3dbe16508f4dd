// Stand-in for the engine's damage sources and the entity death event.
using Vintagestory.API.Common.Entities;

namespace Vintagestory.API.Common
{
    public enum EnumDamageSource { Block, Player, Fall, Drown, Revive, Void, Suicide, Internal, Entity, Explosion, Machine, Unknown, Weather, Bleed }

    public enum EnumDamageType { Gravity, Fire, BluntAttack, SlashingAttack, PiercingAttack, Suffocation, Heal, Poison, Hunger, Crushing, Frost, Electricity, Heat, Injury }

    public class DamageSource
    {
        public EnumDamageSource Source;
        public EnumDamageType Type;
        public Entity SourceEntity;
        public Entity CauseEntity;

        /// <summary>Who is to blame: the cause (the shooter of a projectile), else the source.</summary>
        public Entity GetCauseEntity() => CauseEntity ?? SourceEntity;
    }

    public delegate void EntityDeathDelegate(Entity entity, DamageSource damageSource);

    public delegate void EntityDelegate(Entity entity);
}
