/*
 * Adds client-side wall kicks. On every physics tick of the local player, the code probes the four
 * horizontal sides of the player's collision box for a wall. It records the touched side as a wall
 * normal and keeps the fastest motion seen while airborne. When jump is freshly pressed in the air
 * next to a wall, that saved speed becomes either a straight-up kick or a reflected bounce steered
 * by pitch and yaw, and the result is written to the player's motion. Kick count, touch flags and
 * normals live in one singleton's fields and reset on landing.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;
using System.Runtime.CompilerServices;
using System.Runtime;

namespace WallKicksWillWork;

class WallKick
{
    /// <summary>
    /// Single live instance: Init builds the object only while this is null, so the ready handler
    /// is subscribed once, and Shutdown clears it so a later Init can build a new one.
    /// </summary>
    private static WallKick instance;   

    public static void Init(ICoreClientAPI api)
    {
        if (instance == null)
        {
            instance = new WallKick(api);
        }
    }

    public static void Shutdown()
    {
        var system = instance;
        if (system != null)
        {
            instance = null;
        }
    }

    private Random Rand = new Random();

    /// <summary>
    /// Fastest motion since landing or the last kick. Its Y is zeroed on a jump press, so only
    /// horizontal speed feeds the threshold and the kick strength.
    /// </summary>
    private Vec3d savedMotion = Vec3d.Zero;
    /// <summary>
    /// Points away from the touched wall, one unit per axis. When both X and Z are set (a corner)
    /// its length is about 1.41, which the kick code tests with Length() &gt; 1.
    /// </summary>
    private Vec3d wallNormal = Vec3d.Zero;
    /// <summary>
    /// Normal of the wall last kicked from. Probes toward that wall's side are skipped until
    /// landing, so the next kick needs a different wall.
    /// </summary>
    private Vec3d lastNormal = Vec3d.Zero;
    /// <summary>
    /// Kicks left before landing. resetValues refills it from config.maxKicks, and a fast fall sets
    /// it to zero.
    /// </summary>
    private int remainingKicks = 0;
    /// <summary>
    /// True while jump is released, so holding the key gives at most one kick attempt per press.
    /// </summary>
    private bool jumpToggle = true;
    /// <summary>
    /// Set by CheckWall when a wall's top is above the feet. Only a kick or landing clears it, so
    /// it stays set after the player moves off the wall.
    /// </summary>
    private bool touchedWall = false;
    /// <summary>
    /// Set when that wall box also reaches down to the feet. Only landing clears it.
    /// </summary>
    private bool goodHeight = false;
    /// <summary>
    /// Whether the current kick slipped. CheckWall plays the kick sound at 0.4 volume when this is
    /// set.
    /// </summary>
    private bool didSlip = false;
    
    private WallKick(ICoreClientAPI capi)
    {
        // Runs on each physics update once PerPhys hooks it up. It probes walls, tries a kick on a
        // fresh jump press, then updates fall and landing state.
        void OnPhysics(float accum, Vec3d prevPos)
        {    

            if (capi.World.Player.Entity != null)
            {
                float wallOffsetDist = WallKicksWillWorkModSystem.config.wallCheckOffset;
                // Each side is probed except the side of the last kicked wall. For example,
                // lastNormal.X of -1 means that wall was on +X, so the +X probe is skipped.
                if (lastNormal.X >= 0)
                {
                    CheckWall(capi, new Vec3d(wallOffsetDist, 0,0), false);
                }
                if (lastNormal.X <= 0)
                {
                    CheckWall(capi, new Vec3d(-wallOffsetDist, 0,0), false);
                }
                if (lastNormal.Z >= 0)
                {
                    CheckWall(capi, new Vec3d(0, 0,wallOffsetDist), false);
                }
                if (lastNormal.Z <= 0)
                {
                    CheckWall(capi, new Vec3d(0, 0,-wallOffsetDist), false);
                }
                if (!capi.Input.IsHotKeyPressed("jump"))
                {
                    jumpToggle = true;
                }
                if (capi.Input.IsHotKeyPressed("jump") && jumpToggle)
                {
                    jumpToggle = false;
                    savedMotion.Y = 0;
                    float minKickSpeed = WallKicksWillWorkModSystem.config.minKickSpeed;
                    // A kick needs a wall spanning the feet, kicks left, the player airborne and
                    // horizontal saved speed above minKickSpeed.
                    if (goodHeight && remainingKicks > 0 && !capi.World.Player.Entity.OnGround && touchedWall && savedMotion.Length() > minKickSpeed)
                    {
                        double playerYaw = float.RadiansToDegrees(capi.World.Player.Entity.Pos.Yaw);
                        // Angles are in degrees from +Z toward +X. wallAngle points away from the
                        // wall, so wallAngle + 180 points into it.
                        double savedMotionAngle = toAngleDeg(savedMotion.X, savedMotion.Z);
                        double wallAngle = toAngleDeg(wallNormal.X, wallNormal.Z);
                        double threshold = WallKicksWillWorkModSystem.config.maxJumpAngle;
                        double maxSideAngle = threshold;
                        double cornerMult = 1;
                        double slipMult = 1;
                        didSlip = false;   
                        // Both normal axes set means a corner. This applies cornerMult and widens
                        // the cone for a vertical kick by 45 degrees.
                        if (wallNormal.Length() > 1)
                        {
                            cornerMult = WallKicksWillWorkModSystem.config.cornerMult;
                            maxSideAngle += 45;
                        }
                        double wetness = capi.World.Player.Entity.WatchedAttributes.GetFloat("wetness");
                        if (wetness > WallKicksWillWorkModSystem.config.minSlipWetness)
                        {
                            if (wetness > WallKicksWillWorkModSystem.config.maxSlipWetness)
                            {
                                wetness = WallKicksWillWorkModSystem.config.maxSlipWetness;
                            }
                            // Wetness maps linearly onto the slip chance. Limits 0.1 and 0.9 with
                            // chances 0 and 0.5 turn wetness 0.5 into 0.25, so rolls 0 to 24 of 0
                            // to 99 slip.
                            float chance = (float)RemapRange(wetness, WallKicksWillWorkModSystem.config.minSlipWetness, WallKicksWillWorkModSystem.config.maxSlipWetness, WallKicksWillWorkModSystem.config.minSlipChance, WallKicksWillWorkModSystem.config.maxSlipChance);
                            int roll = Rand.Next(100);
                            if (roll < (int)MathF.Round(chance * 100))
                            {
                                slipMult = WallKicksWillWorkModSystem.config.slipMult;
                                didSlip = true;
                                capi.Logger.Debug("slipped");
                            }
                        }
                        if (capi.World.Player.InventoryManager.ActiveHotbarSlot.Itemstack != null)
                        {
                            if (WallKicksWillWorkModSystem.config.requireMainHandEmpty)
                            {
                                // Returning leaves OnPhysics for this tick, so the fall and
                                // landing checks below wait for the next tick. jumpToggle is
                                // already cleared, so jump must be released and pressed again.
                                return;
                            }
                        }
                        if (capi.World.Player.InventoryManager.OffhandHotbarSlot.Itemstack != null)
                        {
                            if (WallKicksWillWorkModSystem.config.requireOffHandEmpty)
                            {
                                return;
                            }
                        }
                        bool isVertical = false;
                        // A kick is vertical when both look yaw and saved motion lie within
                        // maxSideAngle of straight into the wall. With wallAngle 90 the inward
                        // angle is 270, and with 40 degrees a yaw of 250 passes but 220 does not.
                        if (Math.Abs(SignedDelta(playerYaw, Normalize360(wallAngle + 180))) < maxSideAngle && Math.Abs(SignedDelta(savedMotionAngle, Normalize360(wallAngle + 180))) < maxSideAngle)
                        {
                            isVertical = true;
                        }
                        Vec3d set = savedMotion.Clone();
                        if (isVertical && !WallKicksWillWorkModSystem.config.disableVertical)
                        {
                            // All horizontal speed turns upward. For example, 0.2 with
                            // verticalMult 1.5 gives Y 0.3 when the corner and slip multipliers
                            // are 1.
                            set = new Vec3d(0, Math.Abs(set.Length()), 0);
                            double vertMult = WallKicksWillWorkModSystem.config.verticalMult;
                            set *= vertMult * cornerMult * slipMult;
                        }
                        else
                        {
                            if (WallKicksWillWorkModSystem.config.disableHorizontal)
                            {
                                return;
                            }
                            // Motion is mirrored on each wall axis, so a corner flips both X and Z
                            // and sends the player back along their path.
                            if (wallNormal.X != 0)
                            {
                                set.X = -set.X;
                            }
                            if (wallNormal.Z != 0)
                            {
                                set.Z = -set.Z;
                            }
                            double horzMult = WallKicksWillWorkModSystem.config.horizontalMult;
                            set *= horzMult * cornerMult * slipMult;
                            // adjust to pitch and angle diff
                            double minPitch = WallKicksWillWorkModSystem.config.minPitchAngleDeg;
                            double maxPitch = WallKicksWillWorkModSystem.config.maxPitchAngleDeg;
                            double horzPitchAdd = WallKicksWillWorkModSystem.config.horizontalPitch;
                            // Config pitches become angles from vertical, so the defaults 15 and
                            // 35 give 75 and 55. Math.Clamp throws if minPitchAngleDeg exceeds
                            // maxPitchAngleDeg, because the lower bound would then be larger than
                            // the upper.
                            minPitch = 90 - minPitch;
                            maxPitch = 90 - maxPitch;
                            double hyp = set.Length();
                            // The clamped angle splits hyp into horizontal (sin) and vertical
                            // (cos) parts. At 55 degrees, hyp 0.23 gives horizontal 0.188 and,
                            // with upPitchMult 1.9, Y about 0.25.
                            double pitchSwing = capi.World.Player.Entity.Pos.Pitch - Math.PI / 2 - double.DegreesToRadians(horzPitchAdd);
                            pitchSwing = Math.Clamp(pitchSwing, double.DegreesToRadians(maxPitch), double.DegreesToRadians(minPitch));
                            set *= Math.Sin(pitchSwing);
                            set.Y = Math.Cos(pitchSwing) * hyp * WallKicksWillWorkModSystem.config.upPitchMult;
                            double setAngle = toAngleDeg(set.X, set.Z);

                            double yawAngleDiff = WallKicksWillWorkModSystem.config.yawAngleDiffDeg;
                            playerYaw = float.RadiansToDegrees(capi.World.Player.Entity.Pos.Yaw);
                            // Look yaw is limited to within 90 degrees of the wall normal (45 at
                            // corners), so a look back into the wall is replaced by the nearer
                            // bound.
                            if (wallNormal.Length() > 1)
                            {
                                playerYaw = ClampAngle(playerYaw, wallAngle - 45, wallAngle + 45);
                            }
                            else
                            {
                                playerYaw = ClampAngle(playerYaw, wallAngle - 90, wallAngle + 90);
                            }
                            double angleToPlayerYaw = SignedDelta(setAngle, playerYaw);
                            
                            if (wallNormal.Length() > 1)
                            {
                                // corners use a fixed yaw range
                                yawAngleDiff = 60;
                            }
                            // The bounce rotates by the signed gap between its direction and the
                            // limited look yaw, capped at ±yawAngleDiff. A 70 degree gap with the
                            // default 45 rotates it 45 degrees.
                            angleToPlayerYaw = Math.Clamp(angleToPlayerYaw, -yawAngleDiff, yawAngleDiff);
                            set = set.RotatedCopy((float)double.DegreesToRadians(-angleToPlayerYaw));
                        }
                        // Re-probes toward the wall with soundCheck on. A wall top above the feet
                        // confirms the kick, and the block's walk sound plays when that wall also
                        // reaches the feet.
                        bool didKick = false;
                        if (!wallNormal.X.Equals(0))
                        {
                            if (CheckWall(capi, new Vec3d(wallOffsetDist * -wallNormal.X, 0, 0), true))
                            {
                                didKick = true;
                            }
                        }
                        if (!wallNormal.Z.Equals(0))
                        {
                            if (CheckWall(capi, new Vec3d(0, 0, wallOffsetDist * -wallNormal.Z), true))
                            {
                                didKick = true;
                            }
                        }
                        if (didKick)
                        {
                            // Applies the kick and starts a new wall cycle. The used wall becomes
                            // lastNormal and is not probed again, and saved motion restarts from
                            // zero.
                            capi.World.Player.Entity.Pos.Motion = set;
                            lastNormal = wallNormal.Clone();
                            wallNormal = Vec3d.Zero;
                            savedMotion = Vec3d.Zero;
                            remainingKicks--;
                            touchedWall = false;
                        }
                    }
                }
                // Falling faster than maxFallSpeed (Y below -0.09 by default) removes all kicks
                // until the next landing.
                if (capi.World.Player.Entity.Pos.Motion.Y < -WallKicksWillWorkModSystem.config.maxFallSpeed)
                {
                    remainingKicks = 0;
                }
                if (capi.World.Player.Entity.OnGround)
                {
                    resetValues();
                }
                else if (remainingKicks > 0 && capi.World.Player.Entity.Pos.Motion.Length() > savedMotion.Length())
                {
                    // Keeps the peak motion since landing or the last kick, so a kick uses that
                    // speed rather than the current one.
                    savedMotion = capi.World.Player.Entity.Pos.Motion.Clone();
                }
            }
        }

        // Called through the client's IsPlayerReady event. It hooks OnPhysics to the player
        // entity's physics updates and returns true.
        bool PerPhys(ref EnumHandling handling)
        {
            capi.World.Player.Entity.PhysicsUpdateWatcher += OnPhysics;
            return true;
        }

        PhysicsTickDelegate perPhysicsTick = OnPhysics;
        IsPlayerReadyDelegate isReadyDelegate = PerPhys;
        capi.Event.IsPlayerReady += isReadyDelegate;
    }

    /// <summary>
    /// Moves the player's collision box by offsetVec and tests it against blocks. The box is shrunk
    /// by 0.1 at top and bottom and on the axis along the wall, so blocks beside the probe
    /// direction are less likely to count. It returns true when the hit box's top is above the
    /// feet, and it sets touchedWall, goodHeight and one wallNormal component on the way.
    /// </summary>
    private bool CheckWall(ICoreClientAPI capi, Vec3d offsetVec, bool soundCheck = false)
    {
        //Get a copy of the "feet" of the player
        Cuboidf feetCube = capi.World.Player.Entity.CollisionBox.Clone();
        float wallCheckOffset = 0.1f;
        feetCube.Y1 += wallCheckOffset;
        feetCube.Y2 -= wallCheckOffset;
        if (!offsetVec.X.Equals(0))
        {
            feetCube.Z1 += wallCheckOffset;
            feetCube.Z2 -= wallCheckOffset;
        }
        if (!offsetVec.Z.Equals(0))
        {
            feetCube.X1 += wallCheckOffset;
            feetCube.X2 -= wallCheckOffset;
        }
        //The CollisionTester is a built-in tool to evaluate if two collision boxes are intersecting. This is using the above feetCube as position 1
        //It gets the player's position and then checks to see if it is intersecting with any blocks from the blockAccessor.
        if (capi.World.CollisionTester.IsColliding(capi.World.BlockAccessor, feetCube, capi.World.Player.Entity.Pos.XYZ + offsetVec, true))
        {
            //There are multiple volumes that can be returned in the feetCube. The getCollidingCollisionBox helps us get the one specific area we are looking at.
            Cuboidd wallTouched = capi.World.CollisionTester.GetCollidingCollisionBox(capi.World.BlockAccessor, feetCube, capi.World.Player.Entity.Pos.XYZ + offsetVec, true);
            // Wall top above the feet Y counts as touching. A bottom at or below the feet Y also
            // makes the height good.
            if (wallTouched.Y2 > capi.World.Player.Entity.Pos.Y)
            {
                touchedWall = true;
                if (wallTouched.Y1 <= capi.World.Player.Entity.Pos.Y)
                {
                    goodHeight = true;
                    if (soundCheck)
                    {
                        // Block position is taken from the integer minimum corner of the hit box.
                        Vec3i collidingBlockPos = new Vec3i((int)wallTouched.X1, (int)wallTouched.Y1, (int)wallTouched.Z1);
                        Block wallBlock = capi.World.BlockAccessor.GetBlock(new BlockPos(collidingBlockPos, 0));

                        Vec3d soundPos = capi.World.Player.Entity.Pos.XYZ + offsetVec;
                        float soundVol = 1;
                        if (didSlip)
                        {
                            soundVol = 0.4f;
                        }
                        capi.World.PlaySoundAt(wallBlock.Sounds.Walk, soundPos.X, soundPos.Y, soundPos.Z, capi.World.Player.Entity.Pos.Dimension, null, soundVol);
                        return true;
                    }
                }
                // offsetVec has one nonzero axis, and the matching normal component is set to
                // minus its sign (a +X probe gives X = -1). The other component is kept, so X and
                // Z hits in one tick form a corner normal.
                if (offsetVec.Z == 0)
                {
                    wallNormal.X = -offsetVec.Normalize().X;
                }
                else
                {
                    wallNormal.Z = -offsetVec.Normalize().Z;
                }
                return true; 
            }
        }
        return false;
    }

    private double toAngleDeg(Vec2d vector)
    {
        return toAngleDeg(vector.X, vector.Y);
    }

    /// <summary>
    /// Returns an angle in [0, 360) measured from +y toward +x. (1,0) gives 90, (0,-1) gives 180,
    /// (-1,0) gives 270 and (1,-1) gives 135. The branches fix atan's half range per quadrant. y =
    /// 0 works through an infinite ratio, but (0,0) yields NaN.
    /// </summary>
    private double toAngleDeg(double x, double y)
    {
        double angle = double.RadiansToDegrees(Math.Atan(x/y));
        if (x < 0 && y >= 0)
        {
            angle = 360 + angle;
        }
        else if (x >= 0 && y >= 0)
        {
            angle = 0 + angle;
        }
        else
        {
            angle = 180 + angle;
        }
        angle = Normalize360(angle);
        return angle;
    }

    /// <summary>
    /// Called on every grounded tick. It refills kicks and clears all wall state, including
    /// lastNormal, so every side is probed again.
    /// </summary>
    private void resetValues()
    {
        touchedWall = false;
        goodHeight = false;
        remainingKicks = WallKicksWillWorkModSystem.config.maxKicks;
        savedMotion = Vec3d.Zero;
        wallNormal = Vec3d.Zero;
        lastNormal = Vec3d.Zero;
    }

    static double RemapRange(double input, double input_start, double input_end, double output_start, double output_end)
    {
        // Linear map, so 0.5 from [0.1, 0.9] to [0, 0.5] gives 0.25. Equal input limits divide by
        // zero.
        return output_start + ((output_end - output_start) / (input_end - input_start)) * (input - input_start);
    }

        // Normalize angle into [0, 360)
    static double Normalize360(double angle)
    {
        // % keeps the sign, so -30 stays -30 and is then moved to 330.
        angle %= 360.0;
        if (angle < 0) angle += 360.0;
        return angle;
    }

    // Signed shortest delta from "from" to "to" in degrees (-180, 180]
    static double SignedDelta(double from, double to)
    {
        // For example, from 350 to 10: 10 - 350 = -340, plus 360 gives 20.
        double delta = Normalize360(to) - Normalize360(from);
        if (delta <= -180.0) delta += 360.0;
        else if (delta > 180.0) delta -= 360.0;
        return delta;
    }
    /// <summary>
    /// An angle counts as inside when it lies 0 to 180 degrees above min, wrapping past 360.
    /// Otherwise the nearer bound is returned. With min 350, max 170 and value 200, the value is
    /// 150 from min and 30 from max, so 170 is returned.
    /// </summary>
    public static double ClampAngle(double angle, double minAngle, double maxAngle)
    {
        double value = Normalize360(angle);
        double min = Normalize360(minAngle);
        double max = Normalize360(maxAngle);
        double arcLength = Normalize360(max - min);
        bool inside = (min + 180 < 360) ? (value >= min && value <= min + 180) : (value >= min || value <= min + 180 - 360);
        if (inside) return value;
        double deltaMin = Math.Abs(SignedDelta(value, min));
        double deltaMax = Math.Abs(SignedDelta(value, max));

        return (deltaMin <= deltaMax) ? min : max;
    }
}
