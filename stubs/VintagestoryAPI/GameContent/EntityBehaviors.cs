// Stand-in for the engine's living-entity behaviors: health with damage over time, hunger, body
// temperature and breath.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.GameContent
{
    public class DamageOverTimeEffect
    {
        public EnumDamageSource DamageSource;
        public EnumDamageType DamageType;
        public int DamageTier;
        public float Damage;
        public TimeSpan TickDuration;
        public TimeSpan PreviousTickTime;
        public int TicksLeft;
        public int EffectType;
    }

    /// <summary>Health: damage lowers it, healing raises it, and at zero the entity dies.</summary>
    public class EntityBehaviorHealth : EntityBehavior
    {
        public float Health = 20f;
        public float MaxHealth = 20f;
        public float PreviousHealth = 20f;
        public List<DamageOverTimeEffect> ActiveDoTEffects = new List<DamageOverTimeEffect>();

        public EntityBehaviorHealth(Entity entity) : base(entity) { }

        public override string PropertyName() => "health";

        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            PreviousHealth = Health;
            if (damageSource.Type == EnumDamageType.Heal)
            {
                Health = Math.Min(MaxHealth, Health + damage);
                return;
            }
            if (damage <= 0) return;
            Health = Math.Max(0, Health - damage);
            if (Health <= 0) entity.Die(EnumDespawnReason.Death, damageSource);
        }

        /// <summary>Adds an effect that deals the total damage in equal ticks; returns its index.</summary>
        public int ApplyDoTEffect(EnumDamageSource damageSource, EnumDamageType damageType, int damageTier, float totalDamage, TimeSpan totalTime, int ticks, int effectType = 0)
        {
            ticks = Math.Max(1, ticks);
            ActiveDoTEffects.Add(new DamageOverTimeEffect
            {
                DamageSource = damageSource,
                DamageType = damageType,
                DamageTier = damageTier,
                Damage = totalDamage / ticks,
                TickDuration = TimeSpan.FromMilliseconds(totalTime.TotalMilliseconds / ticks),
                PreviousTickTime = TimeSpan.FromMilliseconds(entity.World?.ElapsedMilliseconds ?? 0),
                TicksLeft = ticks,
                EffectType = effectType
            });
            return ActiveDoTEffects.Count - 1;
        }

        /// <summary>Removes up to the given number of effects of the type.</summary>
        public void StopDoTEffect(int effectType, int amount)
        {
            foreach (var effect in ActiveDoTEffects.Where(e => e.EffectType == effectType).Take(amount).ToList()) ActiveDoTEffects.Remove(effect);
        }

        public override void OnGameTick(float deltaTime)
        {
            if (entity.World == null || entity.World.Side != EnumAppSide.Server) return;
            var now = TimeSpan.FromMilliseconds(entity.World.ElapsedMilliseconds);
            foreach (var effect in ActiveDoTEffects.ToList())
            {
                if (now - effect.PreviousTickTime < effect.TickDuration) continue;
                effect.PreviousTickTime = now;
                effect.TicksLeft--;
                entity.ReceiveDamage(new DamageSource { Source = effect.DamageSource, Type = effect.DamageType, DamageTier = effect.DamageTier }, effect.Damage);
                if (effect.TicksLeft <= 0) ActiveDoTEffects.Remove(effect);
            }
        }
    }

    public class EntityBehaviorHunger : EntityBehavior
    {
        public float Saturation = 1500f;
        public float MaxSaturation = 1500f;

        public EntityBehaviorHunger(Entity entity) : base(entity) { }

        public override string PropertyName() => "hunger";
    }

    public class EntityBehaviorBodyTemperature : EntityBehavior
    {
        public float CurBodyTemperature = 37f;
        public float NormalBodyTemperature = 37f;

        public EntityBehaviorBodyTemperature(Entity entity) : base(entity) { }

        public override string PropertyName() => "bodytemperature";
    }

    public class EntityBehaviorBreathe : EntityBehavior
    {
        public float Oxygen = 40000f;
        public float MaxOxygen = 40000f;

        public EntityBehaviorBreathe(Entity entity) : base(entity) { }

        public override string PropertyName() => "breathe";
    }
}

namespace Vintagestory.GameContent
{
    using Vintagestory.API.Common.Entities;

    /// <summary>Marks a boss creature.</summary>
    public class EntityBehaviorBoss : EntityBehavior
    {
        public EntityBehaviorBoss(Entity entity) : base(entity) { }

        public override string PropertyName() => "boss";
    }
}
