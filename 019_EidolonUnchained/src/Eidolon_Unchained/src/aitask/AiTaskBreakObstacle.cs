using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using System;
using System.Collections.Generic;

namespace Eidolon_Unchained.src.aitask
{
    /// <summary>
    /// Allows combat monsters to break in-the-way blocks while they are
    /// chasing a player.  Scans the area in front of the mob across several
    /// side offsets and heights; the first breakable, low-resistance block
    /// that is not a container wins.
    ///
    /// AI-task JSON config (already parsed before the constructor runs):
    ///   checkRangeBlocks       float  (1.6)   how far ahead to scan
    ///   breakDurationMs        float  (900)   ms of animation per block
    ///   maxResistanceSeconds   double (30)    skip anything harder to break
    ///   extraWidthBlocks       float  (2)     width of the perpendicular scan
    ///   extraHeightBlocks      float  (1)     height of the perpendicular scan
    ///   blacklistCodes         string[]       case-insensitive code path filters
    /// </summary>
    public class AiTaskBreakObstacle : AiTaskBase
    {
        // ---- config ----
        private readonly float checkRangeBlocks;
        private readonly float breakDurationMs;
        private readonly double maxResistanceSeconds;
        private readonly float extraWidthBlocks;
        private readonly float extraHeightBlocks;
        private readonly HashSet<string> blacklistCodes;

        // ---- per-execution state ----
        private BlockPos targetPos;
        private bool isBreaking;
        private long breakStartTotalMs = -1;

        // Blacklist is the safety net — keeps bedrock, chests, signs and
        // other special blocks from being chewed on even when we can
        // technically break them.
        private static readonly string[] defaultBlacklist = new string[]
        {
            "bedrock", "rock-bedrock", "meta", "translocator",
            "statictranslocator", "teleporter", "protected", "claim",
            "bloomery", "anvil", "chest-", "wolftrap", "trader",
            "beehive", "sign-", "bookshelf"
        };

        public AiTaskBreakObstacle(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
            : base(entity, taskConfig, aiConfig)
        {
            checkRangeBlocks     = taskConfig["checkRangeBlocks"].AsFloat(1.6f);
            breakDurationMs      = taskConfig["breakDurationMs"].AsFloat(900f);
            maxResistanceSeconds = taskConfig["maxResistanceSeconds"].AsDouble(30);
            extraWidthBlocks     = taskConfig["extraWidthBlocks"].AsFloat(2.0f);
            extraHeightBlocks    = taskConfig["extraHeightBlocks"].AsFloat(1.0f);

            // A configured list replaces the defaults entirely rather than adding to them; when
            // the key is missing the defaults apply.
            string[] configured = taskConfig["blacklistCodes"]?.AsArray<string>(null, "game");
            blacklistCodes = new HashSet<string>(
                configured ?? defaultBlacklist, StringComparer.OrdinalIgnoreCase);
        }

        // ============================================================
        // ShouldExecute — target must be alive and actively chasing.
        // ============================================================
        public override bool ShouldExecute()
        {
            // Both a live player target and movement intent are required before any scan happens.
            if (!HasLivePlayerTarget())
                return false;

            // Only scan when the mob is actively trying to move.
            if (!entity.ServerControls.TriesToMove && !entity.ServerControls.Forward)
                return false;

            BlockPos hit = FindBlockingObstacle();
            if (hit == null) return false;
            // Kept for StartExecute/ContinueExecute, which act on this position and not on a fresh
            // scan.
            targetPos = hit;
            return true;
        }

        // ============================================================
        // HasLivePlayerTarget — looks through the entity's AiTaskManager
        // for a targeting task whose TargetEntity is a live player.
        // ============================================================
        private bool HasLivePlayerTarget()
        {
            // The task manager lives on the task AI behaviour; without it there is nothing to
            // check.
            EntityBehaviorTaskAI taskAi = entity.GetBehavior<EntityBehaviorTaskAI>();
            AiTaskManager manager = taskAi?.TaskManager;
            if (manager == null) return false;

            // Any targetable task whose TargetEntity is a live
            // EntityPlayer counts as having a player to chase.
            foreach (IAiTask t in manager.AllTasks)
            {
                if (t is AiTaskBaseTargetable targetable &&
                    targetable.TargetEntity is EntityPlayer player &&
                    player.Alive)
                {
                    return true;
                }
            }
            return false;
        }

        // ============================================================
        // FindBlockingObstacle — samples several side offsets and heights
        // at each step along the mob's facing direction.  Returns the
        // first breakable block, or null if none.
        // ============================================================
        private BlockPos FindBlockingObstacle()
        {
            EntityPos p = entity.Pos;
            double yaw   = p.Yaw;
            // Forward is (sin yaw, cos yaw); at yaw 0 that is (0, 1), straight along +Z.
            double dirX  = Math.Sin(yaw);
            double dirZ  = Math.Cos(yaw);
            // Perpendicular to the facing vector, so (0, 1) gives a side axis of (1, 0) along +X.
            double sideX = dirZ;
            double sideZ = -dirX;

            IBlockAccessor acc = entity.World.BlockAccessor;
            double originX = p.X;
            double originZ = p.Z;

            // Scan heights: near the feet (y + 0.3), half the selection box
            // height, head height, and then extra blocks above the head.
            float cuboidY2 = entity.SelectionBox != null ? entity.SelectionBox.Y2 : 2.0f;
            // Half the selection box top; the default 2.0 gives 1.0, and head height then becomes
            // max(1.6, 1.2) = 1.6.
            float mobHeight = cuboidY2 * 0.5f;
            double headHeight = Math.Max(mobHeight * 1.6, 1.2);
            var heights = new List<double> { 0.3, mobHeight, headHeight };
            int extraHeightSteps = (int)Math.Ceiling(extraHeightBlocks);
            // With extraHeightBlocks 1 the heights are 0.3, 1.0, 1.6 and 2.6 for a 2.0 box; a
            // fractional value rounds up, so 0.5 still adds one row.
            for (int i = 1; i <= extraHeightSteps; i++) heights.Add(headHeight + i * 1.0);

            // 0 = center, ± = alternating left / right.  Sidestep magnitudes
            // span the configured extraWidthBlocks range.
            var sides = new List<double> { 0.0 };
            int sideSteps = (int)Math.Round(extraWidthBlocks);
            int sign = 1;
            for (int i = 0; i < sideSteps; i++)
            {
                // Magnitudes pair up as 1, 1, 2, 2...; with the sign flipping, extraWidthBlocks 2
                // gives sides 0, +1, -1 and 3 gives 0, +1, -1, +2.
                int magnitude = (i / 2) + 1;
                sides.Add(sign * magnitude);
                sign = -sign;
            }

            // Steps start one block out and advance by whole blocks, so the default range 1.6
            // samples only distance 1; a range below 1 scans nothing.
            for (float dist = 1.0f; dist <= checkRangeBlocks; dist += 1.0f)
            {
                foreach (double s in sides)
                {
                    // Side offsets are unitless multiples of the perpendicular axis, which has
                    // length 1, so s counts in blocks.
                    double sampleX = originX + (dirX * dist) + (sideX * s);
                    double sampleZ = originZ + (dirZ * dist) + (sideZ * s);

                    foreach (double h in heights)
                    {
                        // Floor rather than a cast, so negative coordinates round down to the
                        // block that holds them instead of toward zero.
                        var check = new BlockPos(
                            (int)Math.Floor(sampleX),
                            (int)Math.Floor(p.Y + h),
                            (int)Math.Floor(sampleZ),
                            p.Dimension
                        );

                        Block block = acc.GetBlock(check);
                        // Must have actual collision shape — empty air or
                        // vegetation with no collision boxes is skipped.
                        if (block == null || block.Id == 0) continue;
                        if (block.CollisionBoxes == null || block.CollisionBoxes.Length == 0) continue;

                        // Search order is distance, then side, then height; the first breakable
                        // block found is the target, so nearer and centred blocks win.
                        if (IsBreakable(block)) return check;
                    }
                }
            }
            return null;
        }

        private bool IsBreakable(Block block)
        {
            string codePath = block.Code?.Path;
            if (string.IsNullOrEmpty(codePath)) return false;

            foreach (string banned in blacklistCodes)
            {
                // Filters match as substrings anywhere in the code path, so "sign-" hits any path
                // containing it, not just ones starting with it.
                if (codePath.IndexOf(banned, StringComparison.OrdinalIgnoreCase) >= 0)
                    return false;
            }

            // Zero or negative resistance is refused along with anything harder than the limit.
            if (block.Resistance <= 0 || block.Resistance > maxResistanceSeconds)
                return false;

            // Block entities that look like chests or storage containers
            // are never broken.
            if (block.EntityClass != null)
            {
                if (block.EntityClass.IndexOf("Chest", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    block.EntityClass.IndexOf("Container", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    block.EntityClass.IndexOf("Genericstorage", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return false;
                }
            }
            return true;
        }

        // ============================================================
        // StartExecute / ContinueExecute / FinishExecute
        // ============================================================
        public override void StartExecute()
        {
            base.StartExecute();
            isBreaking = true;
            // World elapsed time is the clock for the break delay, so it runs against the same
            // clock ContinueExecute reads.
            breakStartTotalMs = entity.World.ElapsedMilliseconds;

            entity.AnimManager?.StartAnimation("stand-slash");
        }

        public override bool ContinueExecute(float dt)
        {
            if (targetPos == null || !isBreaking) return false;
            if (!HasLivePlayerTarget())          return false;

            Block current = entity.World.BlockAccessor.GetBlock(targetPos);
            // Stop without breaking if the block is already gone, e.g. removed by someone else
            // during the delay.
            if (current == null || current.Id == 0) return false;

            long elapsed = entity.World.ElapsedMilliseconds - breakStartTotalMs;
            // Keep running until breakDurationMs has passed since StartExecute; 900 ms by default.
            if (elapsed < breakDurationMs) return true;

            // A null player with drop multiplier 1 breaks the block as world-caused;
            // MarkBlockDirty then flags the position for resending.
            entity.World.BlockAccessor.BreakBlock(targetPos, null, 1f);
            entity.World.BlockAccessor.MarkBlockDirty(targetPos);
            // Returning false after the break ends the task; a fresh ShouldExecute scan picks the
            // next block.
            return false;
        }

        public override void FinishExecute(bool cancelled)
        {
            base.FinishExecute(cancelled);
            isBreaking = false;
            // Clear state so a cancelled run cannot resume on a stale position.
            targetPos = null;
        }
    }
}
