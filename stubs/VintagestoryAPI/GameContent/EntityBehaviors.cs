// Stand-in for the engine's living-entity behaviors: health with damage over time, hunger, body
// temperature and breath.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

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

    /// <summary>Health, kept in the watched "health" tree (currenthealth, maxhealth; 20 unless set): damage lowers it,
    /// healing raises it, and at zero the entity dies.</summary>
    public class EntityBehaviorHealth : EntityBehavior
    {
        ITreeAttribute Tree => entity.WatchedAttributes.GetOrAddTreeAttribute("health");
        public float Health { get => Tree.GetFloat("currenthealth"); set => Tree.SetFloat("currenthealth", value); }
        public float MaxHealth { get => Tree.GetFloat("maxhealth"); set => Tree.SetFloat("maxhealth", value); }
        public float PreviousHealth = 20f;
        public List<DamageOverTimeEffect> ActiveDoTEffects = new List<DamageOverTimeEffect>();

        public EntityBehaviorHealth(Entity entity) : base(entity)
        {
            // Health starts at 20 of 20 here whatever the entity type. In the game, the starting
            // and maximum health come from the entity type's health behavior properties.
            if (!Tree.HasAttribute("currenthealth")) { Health = 20f; MaxHealth = 20f; }
        }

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

    /// <summary>Hunger, kept in the watched "hunger" tree (currentsaturation, maxsaturation; 1500 unless set). On the server
    /// a starving entity takes 0.5 Hunger damage every 10 seconds.</summary>
    public class EntityBehaviorHunger : EntityBehavior
    {
        public const float StarvationDamage = 0.5f, StarvationIntervalSeconds = 10f;
        ITreeAttribute Tree => entity.WatchedAttributes.GetOrAddTreeAttribute("hunger");
        public float Saturation { get => Tree.GetFloat("currentsaturation"); set => Tree.SetFloat("currentsaturation", value); }
        public float MaxSaturation { get => Tree.GetFloat("maxsaturation"); set => Tree.SetFloat("maxsaturation", value); }
        float starvingSeconds;

        public EntityBehaviorHunger(Entity entity) : base(entity)
        {
            if (!Tree.HasAttribute("currentsaturation")) { Saturation = 1500f; MaxSaturation = 1500f; }
        }

        public override string PropertyName() => "hunger";

        /// <summary>
        /// This stub never lowers saturation over time, unlike the game, where saturation drains as
        /// time passes. Here only a saturation set to zero elsewhere makes the entity starve.
        /// </summary>
        public override void OnGameTick(float deltaTime)
        {
            if (entity.World?.Side != EnumAppSide.Server || Saturation > 0 || !entity.Alive) { starvingSeconds = 0; return; }
            if ((starvingSeconds += deltaTime) < StarvationIntervalSeconds) return;
            starvingSeconds -= StarvationIntervalSeconds;
            entity.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Internal, Type = EnumDamageType.Hunger }, StarvationDamage);
        }
    }

    public class EntityBehaviorBodyTemperature : EntityBehavior
    {
        /// <summary>
        /// These temperatures are fixed values that nothing in this stub updates, unlike the game,
        /// where body temperature changes with the surroundings.
        /// </summary>
        public float CurBodyTemperature = 37f;
        public float NormalBodyTemperature = 37f;

        public EntityBehaviorBodyTemperature(Entity entity) : base(entity) { }

        public override string PropertyName() => "bodytemperature";
    }

    public class EntityBehaviorBreathe : EntityBehavior
    {
        /// <summary>
        /// Oxygen is never used up here, unlike the game, where staying underwater drains it and
        /// running out deals suffocation damage.
        /// </summary>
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
