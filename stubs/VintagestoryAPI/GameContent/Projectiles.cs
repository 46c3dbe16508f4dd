// Stand-in for the engine's flying projectiles: launch state, straight flight, entity and block hits,
// and the aim direction of a shooter.
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public partial interface IProjectile
    {
        void PreInitialize();
    }
}

namespace Vintagestory.GameContent
{
    public partial class EntityProjectile
    {
        public Entity FiredBy;
        public float Damage;
        public int DamageTier;
        public EnumDamageType DamageType = EnumDamageType.PiercingAttack;
        public bool IgnoreInvFrames;
        public float DropOnImpactChance;
        public bool DamageStackOnImpact;
        public bool Collectible = true;
        public bool Stuck;
        public long msLaunch;
        public AssetLocation impactSound;
        public float Weight = 0.1f;

        public virtual void PreInitialize()
        {
            msLaunch = World?.ElapsedMilliseconds ?? 0;
        }

        /// <summary>Flies along its motion each tick; hits the first entity it may damage, or a solid block.</summary>
        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            if (!Alive || Stuck || World == null || World.Side != EnumAppSide.Server) return;
            var motion = Pos.Motion;
            if (motion.LengthSq() == 0) return;
            int steps = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(motion.LengthSq()) / 0.25));
            for (int i = 0; i < steps && Alive && !Stuck; i++)
            {
                // Motion is never changed here, so the projectile keeps flying in a straight line
                // with no gravity or drag, unlike the game's projectiles, which fall and arc
                // downward as they fly.
                Pos.SetPos(Pos.X + motion.X / steps, Pos.Y + motion.Y / steps, Pos.Z + motion.Z / steps);
                ServerPos.SetPos(Pos.XYZ);
                var hit = World.GetEntitiesAround(Pos.XYZ, 1f, 1f, e => e != this && e != FiredBy && e.Alive && !(e is EntityProjectile))
                    .OrderBy(e => e.Pos.XYZ.DistanceTo(Pos.XYZ))
                    .FirstOrDefault(CanDealDamage);
                if (hit != null)
                {
                    DealDamage(hit);
                    if (Alive) Die(EnumDespawnReason.Death);
                    break;
                }
                var block = World.BlockAccessor.GetBlock(Pos.AsBlockPos);
                if (block != null && block.BlockId != 0 && !block.IsLiquid())
                {
                    Stuck = true;
                    Pos.Motion.Set(0, 0, 0);
                    OnCollided();
                }
            }
            OnAfterPhysicsTick();
        }

        public virtual void OnCollided()
        {
            if (impactSound != null) World.PlaySoundAt(impactSound, this);
        }

        protected virtual bool CanDealDamage(Entity target) => target != FiredBy;

        protected virtual bool DealDamage(Entity target)
        {
            return target.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Entity, SourceEntity = this, CauseEntity = FiredBy, Type = DamageType, DamageTier = DamageTier, IgnoreInvFrames = IgnoreInvFrames }, Damage);
        }
    }

    public static class EntityProjectileBase
    {
        /// <summary>Where a shot from the entity's eyes starts and the unit direction it flies along its view.</summary>
        public static (Vec3d position, Vec3d direction) GetProjectileDirection(EntityAgent byEntity, double spreadYaw, double spreadPitch, double offsetX, double offsetY, double offsetZ)
        {
            var view = byEntity.Pos.GetViewVector();
            var eye = byEntity.Pos.XYZ.Add(0, (byEntity as EntityPlayer)?.LocalEyePos.Y ?? 1.6, 0);
            return (eye.Add(offsetX, offsetY, offsetZ), new Vec3d(view.X, view.Y, view.Z));
        }
    }

    public class BlockWater : Block
    {
        public string Flow => Variant["flow"];
        public int Height => int.TryParse(Variant["height"], out var height) ? height : 7;
    }

    public class BlockLakeIce : Block { }
}

namespace Vintagestory.GameContent
{
    /// <summary>A burning fire block: it remembers the face it was lit from and who lit it.</summary>
    public class BEBehaviorBurning : BlockEntityBehavior
    {
        public BlockFacing FromFacing;
        public string StartedByPlayerUid;

        public BEBehaviorBurning(BlockEntity blockentity) : base(blockentity) { }

        public void OnFirePlaced(BlockFacing fromFacing, string startedByPlayerUid)
        {
            FromFacing = fromFacing;
            StartedByPlayerUid = startedByPlayerUid;
        }
    }
}
