// Stand-in for the engine's entity physics, for the player: gravity, jumping, moving with block collisions
// over the flat world's ground, liquids at the feet, landing (the impact, then fall damage on the server)
// and the physics watchers. The client moves the player; the server's copy follows, as the game's network does.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Host
{
    public partial class GameHost
    {
        public const double Gravity = 9.81 / (60.0 * 60.0);   // blocks per physics tick (1/60 s), squared: a block is a metre
        public const double JumpSpeed = 0.08;                   // lifts the player a little over one block
        public const double GroundLevel = 1;                    // the flat world: below y = 1 everything is solid ground
        public const double SafeFallHeight = 3.5;               // blocks; each block fallen past it costs one health point
        const double GroundFriction = 0.6;

        /// <summary>The client has the player: the player gets its body and health, the HUD and the view are set up, the load events run,
        /// and the client's player ticks, then its physics.</summary>
        void ClientReady()
        {
            foreach (var api in new CoreApi[] { Server, Client })
            {
                var entity = api.Player.Entity;
                entity.CollisionBox = new Cuboidf(-0.3f, 0, -0.3f, 0.3f, 1.85f, 0.3f);
                entity.SelectionBox = new Cuboidf(-0.3f, 0, -0.3f, 0.3f, 1.85f, 0.3f);
                entity.OnGround = true;
                var health = entity.WatchedAttributes.GetOrAddTreeAttribute("health");
                health.SetFloat("currenthealth", 15);
                health.SetFloat("maxhealth", 15);
            }
            ComposeHud();
            StartView();
            Client.EventImpl.RaiseBlockTexturesLoaded();
            Client.EventImpl.RaiseIsPlayerReady();
            Client.EventImpl.RegisterGameTickListener(dt => { Client.Player.Entity.OnGameTick(dt); for (int i = Math.Max(1, (int)Math.Round(dt * 60)); i > 0; i--) PhysicsTick(); }, 50);
        }

        Vec3d mirroredPos;

        /// <summary>One physics tick (1/60 s) of the client's player, moving across at its walk speed multiplier; where the server moved the
        /// player since the last tick, the client follows first.</summary>
        public void PhysicsTick()
        {
            var entity = Client.Player.Entity;
            var pos = entity.Pos;
            var serverEntity = Server.Player.Entity;
            mirroredPos ??= pos.XYZ;
            foreach (var serverPos in new[] { serverEntity.ServerPos, serverEntity.Pos })
                if (mirroredPos != null && !serverPos.XYZ.Equals(mirroredPos)) { pos.SetPos(serverPos.XYZ); break; }
            var motion = pos.Motion;
            var prevPos = pos.XYZ;
            bool wasOnGround = entity.OnGround;
            if (entity.Controls.Jump && entity.OnGround) motion.Y = JumpSpeed;
            motion.Y -= Gravity;
            double fallSpeed = motion.Y;

            bool blockedY = Move(entity, 1, motion.Y);
            entity.OnGround = blockedY && motion.Y < 0;
            if (blockedY) motion.Y = 0;
            double walkSpeed = entity.GetWalkSpeedMultiplier();
            if (Move(entity, 0, motion.X * walkSpeed)) motion.X = 0;
            if (Move(entity, 2, motion.Z * walkSpeed)) motion.Z = 0;
            if (entity.OnGround)
            {
                motion.X = Math.Abs(motion.X) < 0.001 ? 0 : motion.X * GroundFriction;
                motion.Z = Math.Abs(motion.Z) < 0.001 ? 0 : motion.Z * GroundFriction;
            }
            entity.FeetInLiquid = Client.WorldImpl.GetBlock(pos.AsBlockPos).IsLiquid();
            bool swimming = Client.WorldImpl.GetBlock(pos.AsBlockPos.UpCopy()).IsLiquid();
            entity.CurrentControls = swimming ? EnumEntityActivity.Swim : motion.Length() > 0 ? EnumEntityActivity.Move : EnumEntityActivity.Idle;

            foreach (var serverPos in new[] { serverEntity.Pos, serverEntity.ServerPos })
            {
                serverPos.SetPos(pos.X, pos.Y, pos.Z);
                serverPos.Yaw = pos.Yaw;
                serverPos.Pitch = pos.Pitch;
                serverPos.Motion = pos.Motion.Clone();
            }
            serverEntity.OnGround = entity.OnGround;
            serverEntity.FeetInLiquid = entity.FeetInLiquid;
            serverEntity.CurrentControls = entity.CurrentControls;
            mirroredPos = pos.XYZ;

            entity.PhysicsUpdateWatcher?.Invoke(1 / 60f, prevPos);
            if (!wasOnGround && entity.OnGround) Land(fallSpeed);
        }

        /// <summary>Moves the player along one axis (0 = X, 1 = Y, 2 = Z); when something is in the way it stops at it and returns true.</summary>
        bool Move(EntityPlayer entity, int axis, double delta)
        {
            if (delta == 0) return false;
            var pos = entity.Pos;
            var box = entity.CollisionBox;
            var to = new Vec3d(pos.X + (axis == 0 ? delta : 0), pos.Y + (axis == 1 ? delta : 0), pos.Z + (axis == 2 ? delta : 0));
            const float eps = 1e-4f;   // rounding leaves a box a hair inside the wall it stopped at
            var inner = new Cuboidf(box.X1 + eps, box.Y1 + eps, box.Z1 + eps, box.X2 - eps, box.Y2 - eps, box.Z2 - eps);
            var hit = Client.World.CollisionTester.GetCollidingCollisionBox(Client.WorldImpl, inner, to, false);
            bool inGround = axis == 1 && delta < 0 && to.Y + box.Y1 < GroundLevel;
            if (hit == null && !inGround) { pos.SetPos(to); return false; }
            if (axis == 1 && delta < 0) pos.Y = Math.Max(hit?.Y2 ?? GroundLevel, inGround ? GroundLevel : double.MinValue) - box.Y1;
            else if (hit != null)
            {
                double stop = axis switch
                {
                    0 => delta > 0 ? hit.X1 - box.X2 : hit.X2 - box.X1,
                    1 => hit.Y1 - box.Y2,
                    _ => delta > 0 ? hit.Z1 - box.Z2 : hit.Z2 - box.Z1
                };
                double from = axis == 0 ? pos.X : axis == 1 ? pos.Y : pos.Z;
                if ((stop - from) * Math.Sign(delta) > 0 && Math.Abs(stop - from) < Math.Abs(delta))
                {
                    if (axis == 0) pos.X = stop; else if (axis == 1) pos.Y = stop; else pos.Z = stop;
                }
            }
            return true;
        }

        /// <summary>The player landed: the client's impact handlers run, then the server deals the fall damage.</summary>
        void Land(double fallSpeed)
        {
            Client.Player.Entity.OnImpact?.Invoke(fallSpeed);
            Hub.Pump();
            double height = fallSpeed * fallSpeed / (2 * Gravity);
            if (height <= SafeFallHeight) return;
            var entity = Server.Player.Entity;
            var health = entity.WatchedAttributes.GetTreeAttribute("health");
            float before = health?.GetFloat("currenthealth") ?? 0;
            entity.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Fall, Type = EnumDamageType.Gravity }, (float)(height - SafeFallHeight));
            float after = health?.GetFloat("currenthealth") ?? 0;
            Log("server", null, EnumLogType.Notification, $"Player fell {height:0.0} blocks and took {before - after:0.##} damage, health {after:0.##}");
        }

        /// <summary>`pos [x y z [yaw pitch]]`: puts the player there (yaw and pitch in degrees), then prints where it is.</summary>
        void PlayerPos(string[] words)
        {
            var entity = Client.Player.Entity;
            if (words.Length >= 4)
            {
                foreach (var e in new[] { entity, Server.Player.Entity })
                    foreach (var p in new[] { e.Pos, e.ServerPos })
                    {
                        p.SetPos(Num(words[1]), Num(words[2]), Num(words[3]));
                        if (words.Length >= 6) { p.Yaw = (float)(Num(words[4]) * Math.PI / 180); p.Pitch = (float)(Num(words[5]) * Math.PI / 180); }
                    }
            }
            var pos = entity.Pos;
            var health = Server.Player.Entity.WatchedAttributes.GetTreeAttribute("health");
            Print($"Player at {pos.X:0.###}, {pos.Y:0.###}, {pos.Z:0.###}, yaw {pos.Yaw * 180 / Math.PI:0.#}, pitch {pos.Pitch * 180 / Math.PI:0.#}, motion {pos.Motion.X:0.###}, {pos.Motion.Y:0.###}, {pos.Motion.Z:0.###}"
                + (entity.OnGround ? ", on the ground" : ", in the air") + ", health " + health?.GetFloat("currenthealth"));
        }

        /// <summary>`motion x y z`: sets the player's motion, in blocks per physics tick.</summary>
        void PlayerMotion(string[] words)
        {
            foreach (var e in new[] { Client.Player.Entity, Server.Player.Entity })
                e.Pos.Motion = new Vec3d(Num(words[1]), Num(words[2]), Num(words[3]));
            PlayerPos(new[] { "pos" });
        }

        static double Num(string word) => double.Parse(word, System.Globalization.CultureInfo.InvariantCulture);
    }
}
