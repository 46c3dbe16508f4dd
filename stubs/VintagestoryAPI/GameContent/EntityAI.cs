// Stand-in for the engine's entity task AI: the task registry, tasks, the task manager and the taskai behavior,
// with the base-game tasks seekentity (chases the nearest player) and meleeattack (hits the entity an emotion state names).
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public interface IAiTask
    {
        string Id { get; }
        int Slot { get; }
        float Priority { get; }
        bool ShouldExecute();
        void StartExecute();
        bool ContinueExecute(float dt);
        void FinishExecute(bool cancelled);
    }

    public abstract class AiTaskBase : IAiTask
    {
        protected EntityAgent entity;
        protected IWorldAccessor world;
        protected JsonObject taskConfig;

        protected AiTaskBase(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
        {
            this.entity = entity;
            world = entity.World;
            this.taskConfig = taskConfig;
            Id = taskConfig["code"].AsString();
            Slot = taskConfig["slot"].AsInt(0);
            Priority = taskConfig["priority"].AsFloat(1f);
        }

        public string Id { get; }
        public int Slot { get; }
        public float Priority { get; }

        public abstract bool ShouldExecute();
        public virtual void StartExecute() { }
        public virtual bool ContinueExecute(float dt) => true;
        public virtual void FinishExecute(bool cancelled) { }
    }

    public abstract class AiTaskBaseTargetable : AiTaskBase
    {
        protected AiTaskBaseTargetable(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig) { }

        public Entity TargetEntity { get; protected set; }
    }

    /// <summary>Task codes of the AI configs and the classes they build.</summary>
    public static class AiTaskRegistry
    {
        public static readonly Dictionary<string, Type> TaskTypes = new Dictionary<string, Type> { ["seekentity"] = typeof(AiTaskSeekEntity), ["meleeattack"] = typeof(AiTaskMeleeAttack) };
        public static readonly Dictionary<Type, string> TaskCodes = new Dictionary<Type, string> { [typeof(AiTaskSeekEntity)] = "seekentity", [typeof(AiTaskMeleeAttack)] = "meleeattack" };

        public static void Register(string code, Type type)
        {
            TaskTypes[code] = type;
            TaskCodes[type] = code;
        }

        public static void Register<T>(string code) where T : AiTaskBase => Register(code, typeof(T));
    }

    /// <summary>Runs at most one task per slot: the highest-priority one that wants to run, until it ends.</summary>
    public class AiTaskManager
    {
        readonly Entity entity;
        public readonly List<IAiTask> AllTasks = new List<IAiTask>();
        public readonly Dictionary<int, IAiTask> ActiveTasksBySlot = new Dictionary<int, IAiTask>();

        public AiTaskManager(Entity entity) { this.entity = entity; }

        public void AddTask(IAiTask task) => AllTasks.Add(task);

        public void OnGameTick(float dt)
        {
            foreach (var task in AllTasks.OrderByDescending(t => t.Priority))
            {
                // A busy slot takes no new task here, even one of higher priority, so a running
                // task keeps its slot until ContinueExecute returns false; the game's manager lets
                // a higher-priority task cancel the one running in its slot.
                if (ActiveTasksBySlot.ContainsKey(task.Slot) || !task.ShouldExecute()) continue;
                ActiveTasksBySlot[task.Slot] = task;
                task.StartExecute();
            }
            foreach (var (slot, task) in ActiveTasksBySlot.ToList())
            {
                if (task.ContinueExecute(dt)) continue;
                ActiveTasksBySlot.Remove(slot);
                task.FinishExecute(false);
            }
        }
    }

    /// <summary>The "taskai" behavior: builds the tasks listed under "aitasks" through the registry and runs them on ticks.</summary>
    public class EntityBehaviorTaskAI : EntityBehavior
    {
        public AiTaskManager TaskManager;

        public EntityBehaviorTaskAI(Entity entity) : base(entity) { TaskManager = new AiTaskManager(entity); }

        public override void Initialize(EntityProperties properties, JsonObject aiConfig)
        {
            foreach (var taskConfig in aiConfig["aitasks"].AsArray() ?? new JsonObject[0])
            {
                string code = taskConfig["code"].AsString();
                if (!AiTaskRegistry.TaskTypes.TryGetValue(code, out var type))
                {
                    entity.World.Logger.Error("Entity {0}: no ai task with code {1}", entity.Code, code);
                    continue;
                }
                TaskManager.AddTask((IAiTask)Activator.CreateInstance(type, (EntityAgent)entity, taskConfig, aiConfig));
            }
        }

        public override void OnGameTick(float deltaTime) => TaskManager.OnGameTick(deltaTime);
        public override string PropertyName() => "taskai";
    }

    /// <summary>Chases the nearest live player within seekingRange: turns to face them and walks until a solid block stands in the way.</summary>
    public class AiTaskSeekEntity : AiTaskBaseTargetable
    {
        readonly float seekingRange, moveSpeed;

        public AiTaskSeekEntity(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig)
        {
            seekingRange = taskConfig["seekingRange"].AsFloat(25f);
            moveSpeed = taskConfig["movespeed"].AsFloat(2f);
        }

        public override bool ShouldExecute()
        {
            // Only online players are candidates in this stub; the game's seekentity chooses
            // targets by the entity codes in its config and reaches them by pathfinding.
            TargetEntity = world.AllOnlinePlayers.Select(p => (Entity)p.Entity)
                .Where(e => e != null && e.Alive && e.Pos.XYZ.DistanceTo(entity.Pos.XYZ) <= seekingRange)
                .OrderBy(e => e.Pos.XYZ.DistanceTo(entity.Pos.XYZ)).FirstOrDefault();
            return TargetEntity != null;
        }

        public override bool ContinueExecute(float dt)
        {
            if (TargetEntity == null || !TargetEntity.Alive) return false;
            double dx = TargetEntity.Pos.X - entity.Pos.X, dz = TargetEntity.Pos.Z - entity.Pos.Z;
            double dist = Math.Sqrt(dx * dx + dz * dz);
            if (dist > seekingRange) return false;
            // Facing along (sin yaw, cos yaw).
            entity.Pos.Yaw = entity.ServerPos.Yaw = (float)Math.Atan2(dx, dz);
            entity.Controls.Forward = dist > 1.5;
            if (!entity.Controls.Forward) return true;
            double step = Math.Min(moveSpeed * dt, dist - 1.5);
            double nx = entity.Pos.X + dx / dist * step, nz = entity.Pos.Z + dz / dist * step;
            if (Blocked(nx, nz)) return true;
            // Moves the entity by setting both positions directly, with no physics, gravity or
            // pathfinding, unlike the game, where the entity walks under its controls and physics.
            entity.Pos.SetPos(nx, entity.Pos.Y, nz);
            entity.ServerPos.SetPos(nx, entity.Pos.Y, nz);
            return true;
        }

        /// <summary>A block with collision boxes at the feet or the head of the new place.</summary>
        bool Blocked(double x, double z)
        {
            float height = entity.SelectionBox?.Y2 ?? 2f;
            for (double h = 0.1; h < height; h += 1)
            {
                var block = world.BlockAccessor.GetBlock(new BlockPos((int)Math.Floor(x), (int)Math.Floor(entity.Pos.Y + h), (int)Math.Floor(z), entity.Pos.Dimension));
                if (block != null && block.Id != 0 && block.CollisionBoxes?.Length > 0) return true;
            }
            return false;
        }

        public override void FinishExecute(bool cancelled)
        {
            entity.Controls.Forward = false;
            TargetEntity = null;
        }
    }

    /// <summary>While the entity is in the configured emotion state toward an entity, it walks up to it and hits it
    /// every attackIntervalMs for the configured damage.</summary>
    public class AiTaskMeleeAttack : AiTaskSeekEntity
    {
        readonly string whenInEmotionState;
        readonly float damage;
        readonly int attackIntervalMs;
        long lastAttackMs = -1;

        public AiTaskMeleeAttack(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig)
        {
            whenInEmotionState = taskConfig["whenInEmotionState"].AsString();
            damage = taskConfig["damage"].AsFloat(2f);
            attackIntervalMs = taskConfig["attackIntervalMs"].AsInt(1000);
        }

        public override bool ShouldExecute()
        {
            var states = entity.GetBehavior<EntityBehaviorEmotionStates>();
            if (whenInEmotionState == null || states == null || !states.ActiveStatesById.TryGetValue(whenInEmotionState, out long targetId)) return false;
            TargetEntity = world.AllOnlinePlayers.Select(p => (Entity)p.Entity).FirstOrDefault(e => e != null && e.EntityId == targetId && e.Alive);
            return TargetEntity != null;
        }

        public override bool ContinueExecute(float dt)
        {
            // In this stub the attack task walks up to its target through the seekentity steps;
            // the game's meleeattack does not move the entity and leaves the approach to other
            // tasks.
            if (!base.ContinueExecute(dt)) return false;
            if (TargetEntity.Pos.XYZ.DistanceTo(entity.Pos.XYZ) > 2.5 || world.ElapsedMilliseconds - lastAttackMs < attackIntervalMs) return true;
            lastAttackMs = world.ElapsedMilliseconds;
            entity.AnimManager?.StartAnimation("attack");
            TargetEntity.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Entity, Type = EnumDamageType.BluntAttack, SourceEntity = entity, CauseEntity = entity }, damage);
            return true;
        }
    }
}
