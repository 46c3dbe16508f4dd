// Stand-in for the engine's event bus: game time, tick listeners, callbacks and the server's lifecycle events.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using PlayerDelegate = Vintagestory.API.Server.PlayerDelegate;

namespace Host
{
    public partial class EventApi : IServerEventAPI, IClientEventAPI
    {
        class Listener { public long Id; public Action<float> Handler; public long Interval; public long Next; public bool Once; }

        readonly GameHost host;
        readonly List<Listener> listeners = new();
        readonly Queue<Action> mainThreadTasks = new();
        long nextId = 1;

        public EventApi(GameHost host) { this.host = host; }

        public event Action SaveGameLoaded;
        public event Action GameWorldSave;
        public event Vintagestory.API.Server.PlayerDelegate PlayerJoin;
        public event Vintagestory.API.Server.PlayerDelegate PlayerNowPlaying;
        public event Vintagestory.API.Server.PlayerDelegate PlayerDisconnect;
        public event Action<Vec3i, IWorldChunk, EnumChunkDirtyReason> ChunkDirty;
        public event MouseEventDelegate MouseDown;
        public event ChunkColumnLoadedDelegate ChunkColumnLoaded;
        public event ChunkColumnUnloadDelegate ChunkColumnUnloaded;

        public void RaiseSaveGameLoaded() => SaveGameLoaded?.Invoke();
        public void RaiseGameWorldSave() => GameWorldSave?.Invoke();
        public void RaisePlayerJoin(IPlayer player) => PlayerJoin?.Invoke((IServerPlayer)player);
        public void RaisePlayerNowPlaying(IPlayer player) => PlayerNowPlaying?.Invoke((IServerPlayer)player);
        public void RaisePlayerDisconnect(IPlayer player) => PlayerDisconnect?.Invoke((IServerPlayer)player);
        public void RaiseChunkDirty(Vec3i chunkPos, IWorldChunk chunk, EnumChunkDirtyReason reason) => ChunkDirty?.Invoke(chunkPos, chunk, reason);

        public event TestBlockAccessDelegate OnTestBlockAccess;
        public event EntityDeathDelegate OnEntityDeath;
        public event EntityDelegate OnEntitySpawn;
        public event EntityDelegate OnEntityLoaded;

        public void RunMainThreadTasks()
        {
            while (mainThreadTasks.Count > 0) mainThreadTasks.Dequeue()();
        }

        public void RaiseEntitySpawn(Vintagestory.API.Common.Entities.Entity entity) => OnEntitySpawn?.Invoke(entity);

        public EnumWorldAccessResponse RaiseTestBlockAccess(IPlayer player, BlockSelection blockSel, EnumBlockAccessFlags accessType, ref string claimant, EnumWorldAccessResponse response)
        {
            if (OnTestBlockAccess == null) return response;
            foreach (TestBlockAccessDelegate handler in OnTestBlockAccess.GetInvocationList()) response = handler(player, blockSel, accessType, ref claimant, response);
            return response;
        }

        public void RaiseEntityDeath(Vintagestory.API.Common.Entities.Entity entity, DamageSource damageSource) => OnEntityDeath?.Invoke(entity, damageSource);

        /// <summary>
        /// Listeners fall due only when RunDue is called with the host's time, so they fire as far
        /// as the host advances that time, not with the wall clock as in the game.
        /// </summary>
        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
            => Add(onGameTick, Math.Max(1, millisecondInterval), millisecondInterval + initialDelayOffsetMs, false);

        public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay)
            => Add(onDelayedCallback, millisecondDelay, millisecondDelay, true);

        long Add(Action<float> handler, long interval, long delay, bool once)
        {
            var listener = new Listener { Id = nextId++, Handler = handler, Interval = interval, Next = host.ElapsedMilliseconds + delay, Once = once };
            listeners.Add(listener);
            return listener.Id;
        }

        public void UnregisterGameTickListener(long listenerId) => listeners.RemoveAll(l => l.Id == listenerId);
        public void UnregisterCallback(long listenerId) => listeners.RemoveAll(l => l.Id == listenerId);
        /// <summary>
        /// The code argument is ignored, and the action runs only when RunMainThreadTasks or RunDue
        /// empties the queue, not on a running main thread as in the game.
        /// </summary>
        public void EnqueueMainThreadTask(Action action, string code) => mainThreadTasks.Enqueue(action);

        /// <summary>Runs every listener and callback that is due at the given game time.</summary>
        public void RunDue(long nowMs)
        {
            while (mainThreadTasks.Count > 0) mainThreadTasks.Dequeue()();
            foreach (var listener in listeners.Where(l => l.Next <= nowMs).OrderBy(l => l.Next).ToList())
            {
                if (!listeners.Contains(listener)) continue;
                float dt = (listener.Once ? listener.Interval : Math.Max(listener.Interval, nowMs - listener.Next + listener.Interval)) / 1000f;
                if (listener.Once) listeners.Remove(listener);
                else listener.Next = nowMs + listener.Interval;
                listener.Handler(dt);
            }
        }

        public event Action BlockTexturesLoaded;
        public event IsPlayerReadyDelegate IsPlayerReady;

        public void RaiseBlockTexturesLoaded() => BlockTexturesLoaded?.Invoke();

        public void RaiseIsPlayerReady()
        {
            var handling = EnumHandling.PassThrough;
            foreach (IsPlayerReadyDelegate handler in IsPlayerReady?.GetInvocationList() ?? new Delegate[0]) handler(ref handling);
        }

        /// <summary>Raises a mouse button press; true when a handler marked it handled.</summary>
        public bool RaiseMouseDown(MouseEvent e)
        {
            MouseDown?.Invoke(e);
            return e.Handled;
        }

        public void RaiseChunkColumnLoaded(Vec2i chunkCoord, IWorldChunk[] chunks) => ChunkColumnLoaded?.Invoke(chunkCoord, chunks);
        public void RaiseChunkColumnUnloaded(Vec3i chunkCoord) => ChunkColumnUnloaded?.Invoke(chunkCoord);

        public readonly List<(IRenderer renderer, EnumRenderStage stage, string name)> Renderers = new();

        public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null)
            => Renderers.Add((renderer, renderStage, profilingName ?? renderer.GetType().Name));

        public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage)
            => Renderers.RemoveAll(r => r.renderer == renderer && r.stage == renderStage);

        ChunkDirtyDelegate serverChunkDirty;
        /// <summary>
        /// Handlers added through IServerEventAPI.ChunkDirty are kept in serverChunkDirty, and
        /// RaiseChunkDirty does not reach them; it raises only the public ChunkDirty event.
        /// </summary>
        event ChunkDirtyDelegate IServerEventAPI.ChunkDirty { add => serverChunkDirty += value; remove => serverChunkDirty -= value; }
        public event Action LeaveWorld;
    }
}
