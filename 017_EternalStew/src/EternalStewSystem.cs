/*
 * Wires the mod into the game: registers its block, item, behavior and block-entity classes and a
 * network channel on both sides, loads config and asset-driven registries, then splits into server
 * and client roles. The server pushes its config to each player as they begin playing, and the
 * client applies that packet when it arrives. On the client, a half-second tick listener shows,
 * refreshes or hides the buff HUD, and ShowBlockInfoDialog renders a block entity's info text into
 * one reused dialog. When chunk-retention logging is on at server start, chunk events are scanned
 * for stew pots and stoves and logged with per-chunk throttling.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
namespace EternalStew;
public class EternalStewSystem : ModSystem
{
    private GuiHudEternalStewBuffs? stewHud;
    private long stewHudTickId = -1;
    /// <summary>
    /// Last log time per 3D chunk index, in world elapsed milliseconds, used by OnChunkDirty to
    /// throttle its output.
    /// </summary>
    private readonly Dictionary<long, long> chunkRetentionLogMs = [];
    /// <summary>
    /// 2D map-chunk indices of columns that held a pot or stove when they loaded; only these
    /// columns get an unload log line, and each one is removed when it unloads.
    /// </summary>
    private readonly HashSet<long> trackedColumns = [];
    private ICoreClientAPI? capi;
    private ICoreServerAPI? sapi;
    private GuiDialogEternalStewInfo? infoDialog;
    private const long ChunkRetentionLogIntervalMs = 2000;
    private const string NetworkChannelName = "eternalstew";
    private IServerNetworkChannel? serverChannel;
    private IClientNetworkChannel? clientChannel;
    /// <summary>
    /// Start runs on both sides, so the channel and its packet type are registered identically for
    /// server and client before StartServerSide and StartClientSide fetch the channel by the same
    /// name. Config is loaded here first so both sides hold values before any sync arrives.
    /// </summary>
    public override void Start(ICoreAPI api)
    {
        base.Start(api);
        if (EsDebugFlags.LogDebug)
        {
            api.Logger.Notification("[EternalStew] EternalStewSystem.Start() called.");
        }
        EsConfig.Load(api);
        api.Network
            .RegisterChannel(NetworkChannelName)
            .RegisterMessageType<EsConfigSyncPacket>();
        api.RegisterBlockClass("BlockEternalStewPot", typeof(BlockEternalStewPot));
        api.RegisterBlockClass("BlockEternalStewStove", typeof(BlockEternalStewStove));
        api.RegisterBlockClass("BlockMealEternalStewBowl", typeof(BlockMealStewBonus));
        api.RegisterCollectibleBehaviorClass("EternalStewBowlInfo", typeof(BehaviorEternalStewBowlInfo));
        api.RegisterItemClass("ItemEternalStewNutritionPortion", typeof(ItemEternalStewNutritionPortion));
        api.RegisterBlockEntityClass("BlockEntityEternalStewPot", typeof(BlockEntityEternalStewPot));
        api.RegisterBlockEntityClass("BlockEntityEternalStewStove", typeof(BlockEntityEternalStewStove));
    }
    public override void AssetsLoaded(ICoreAPI api)
    {
        base.AssetsLoaded(api);
        // Loaded here rather than in Start because both registries read game assets, which are
        // available from this stage.
        EsVisualTokenRegistry.Load(api);
        EsIngredientResolver.Load(api);
    }
    public override void StartServerSide(ICoreServerAPI api)
    {
        base.StartServerSide(api);
        sapi = api;
        serverChannel = api.Network.GetChannel(NetworkChannelName);
        api.Event.PlayerNowPlaying += OnPlayerNowPlaying;
        if (EsDebugFlags.LogDebug)
        {
            api.Logger.Notification("[EternalStew] Server side init OK.");
        }
        // The chunk handlers are subscribed only if the flag is already set at this point; setting
        // it later adds no subscriptions, and each handler still re-checks it.
        if (EsDebugFlags.LogChunkRetention)
        {
            api.Event.ChunkDirty += OnChunkDirty;
            api.Event.ChunkColumnLoaded += OnChunkColumnLoaded;
            api.Event.ChunkColumnUnloaded += OnChunkColumnUnloaded;
        }
    }
    public override void StartClientSide(ICoreClientAPI api)
    {
        base.StartClientSide(api);
        capi = api;
        clientChannel = api.Network.GetChannel(NetworkChannelName);
        clientChannel.SetMessageHandler<EsConfigSyncPacket>(OnServerConfigSync);
        if (EsDebugFlags.LogDebug)
        {
            api.Logger.Notification("[EternalStew] Client side init OK.");
        }
        stewHud = new GuiHudEternalStewBuffs(api);
        // Polls every 500 ms; the HUD text includes a seconds countdown, so this interval keeps it
        // close to current.
        stewHudTickId = api.World
            .RegisterGameTickListener((_) => UpdateStewHud(api), 500);
    }
    /// <summary>
    /// Sends the current server config to one player when they start playing; the client receives
    /// it in OnServerConfigSync.
    /// </summary>
    private void OnPlayerNowPlaying(IServerPlayer player)
    {
        if (serverChannel == null)
        {
            sapi?.Logger.Error("[EternalStew] Config sync channel is unavailable.");
            return;
        }
        serverChannel
            .SendPacket(EsConfig.ToSyncPacket(), player);
    }
    private void OnServerConfigSync(EsConfigSyncPacket packet)
    {
        EsConfig.ApplySyncedServerConfig(capi, packet);
    }
    /// <summary>
    /// Works only on the client; returns without a dialog when the client API or world is missing
    /// or no block entity exists at pos. Text comes from the block entity's GetBlockInfo with
    /// trailing whitespace trimmed, and a localized placeholder is used when nothing printable
    /// remains. One dialog instance is kept and retitled through SetText, then opened if it is not
    /// already open.
    /// </summary>
    public void ShowBlockInfoDialog(BlockPos pos, string title, IPlayer player)
    {
        if (capi?.World == null) return;
        BlockEntity? be = capi.World.BlockAccessor.GetBlockEntity(pos);
        if (be == null) return;

        StringBuilder sb = new();
        be.GetBlockInfo(player, sb);
        string text = sb.ToString().TrimEnd();
        if (string.IsNullOrWhiteSpace(text))
        {
            text = Lang.Get("eternalstew:blockinfo-unavailable");
        }

        if (infoDialog == null)
        {
            infoDialog = new GuiDialogEternalStewInfo(capi, title, text);
        }
        else
        {
            infoDialog.SetText(title, text);
        }

        if (!infoDialog.IsOpened())
        {
            infoDialog.TryOpen();
        }
    }
    /// <summary>
    /// Opens the HUD and refreshes its text while any stew buff is active, and closes it once none
    /// is, so the HUD stays hidden without a buff.
    /// </summary>
    private void UpdateStewHud(ICoreClientAPI api)
    {
        if (stewHud == null || api?.World == null) return;
        bool hasStewBuff = stewHud.HasActiveEffects();
        if (hasStewBuff)
        {
            if (!stewHud.IsOpened())
            {
                stewHud.TryOpen();
            }
            stewHud.UpdateHud();
        }
        else if (stewHud.IsOpened())
        {
            stewHud.TryClose();
        }
    }
    /// <summary>
    /// Counts pot and stove block entities in the dirtied chunk, remembering the first position of
    /// each, and logs nothing when neither is present. Each chunk is logged at most once per
    /// ChunkRetentionLogIntervalMs: if it was logged at 10000 ms, a dirty event at 11500 is skipped
    /// (1500 &lt; 2000), while one at 12000 is logged and becomes the new reference time.
    /// </summary>
    private void OnChunkDirty(Vec3i chunkCoord, IWorldChunk chunk, EnumChunkDirtyReason reason)
    {
        if (!EsDebugFlags.LogChunkRetention || sapi == null || chunk == null)
        {
            return;
        }
        Dictionary<BlockPos, BlockEntity>? blockEntities = chunk.BlockEntities;
        if (blockEntities == null || blockEntities.Count == 0)
        {
            return;
        }
        int potCount = 0;
        int stoveCount = 0;
        BlockPos? firstPotPos = null;
        BlockPos? firstStovePos = null;
        foreach (KeyValuePair<BlockPos, BlockEntity> kvp in blockEntities)
        {
            if (kvp.Value is BlockEntityEternalStewPot)
            {
                potCount++;
                firstPotPos ??= kvp.Key;
            }
            else if (kvp.Value is BlockEntityEternalStewStove)
            {
                stoveCount++;
                firstStovePos ??= kvp.Key;
            }
        }
        if (potCount == 0 && stoveCount == 0)
        {
            return;
        }
        // Throttling is keyed by 3D chunk index, so different chunks in the same column are
        // throttled independently.
        long nowMs = sapi.World.ElapsedMilliseconds;
        long key = sapi.WorldManager.ChunkIndex3D(chunkCoord.X, chunkCoord.Y, chunkCoord.Z);
        if (chunkRetentionLogMs.TryGetValue(key, out long lastLogMs) && nowMs - lastLogMs < ChunkRetentionLogIntervalMs)
        {
            return;
        }
        chunkRetentionLogMs[key] = nowMs;
        string potPos = firstPotPos == null ? "-" : $"{firstPotPos.X},{firstPotPos.Y},{firstPotPos.Z}";
        string stovePos = firstStovePos == null ? "-" : $"{firstStovePos.X},{firstStovePos.Y},{firstStovePos.Z}";
        sapi.Logger.Notification("[EternalStew] ChunkDirty reason={0} chunk={1},{2},{3} pots={4} stoves={5} potPos={6} stovePos={7}",
            reason, chunkCoord.X, chunkCoord.Y, chunkCoord.Z, potCount, stoveCount, potPos, stovePos);
    }
    /// <summary>
    /// Scans every chunk of the loaded column and skips chunks that are null or have no block
    /// entities. Only columns containing at least one pot or stove are logged and remembered in
    /// trackedColumns.
    /// </summary>
    private void OnChunkColumnLoaded(Vec2i chunkCoord, IWorldChunk[] chunks)
    {
        if (!EsDebugFlags.LogChunkRetention || sapi == null || chunks == null) return;
        int potCount = 0;
        int stoveCount = 0;
        BlockPos? firstPotPos = null;
        BlockPos? firstStovePos = null;
        foreach (IWorldChunk chunk in chunks)
        {
            if (chunk?.BlockEntities == null || chunk.BlockEntities.Count == 0)
            {
                continue;
            }
            foreach (KeyValuePair<BlockPos, BlockEntity> kvp in chunk.BlockEntities)
            {
                if (kvp.Value is BlockEntityEternalStewPot)
                {
                    potCount++;
                    firstPotPos ??= kvp.Key;
                }
                else if (kvp.Value is BlockEntityEternalStewStove)
                {
                    stoveCount++;
                    firstStovePos ??= kvp.Key;
                }
            }
        }
        if (potCount == 0 && stoveCount == 0)
        {
            return;
        }
        long key = sapi.WorldManager.MapChunkIndex2D(chunkCoord.X, chunkCoord.Y);
        trackedColumns.Add(key);
        string potPos = firstPotPos == null ? "-" : $"{firstPotPos.X},{firstPotPos.Y},{firstPotPos.Z}";
        string stovePos = firstStovePos == null ? "-" : $"{firstStovePos.X},{firstStovePos.Y},{firstStovePos.Z}";
        sapi.Logger.Notification("[EternalStew] ChunkColumnLoaded col={0},{1} pots={2} stoves={3} potPos={4} stovePos={5}",
            chunkCoord.X, chunkCoord.Y, potCount, stoveCount, potPos, stovePos);
    }
    /// <summary>
    /// The column index is built from X and Z of this Vec3i, matching the Vec2i X,Y used on load,
    /// so the keys agree with those stored in trackedColumns.
    /// </summary>
    private void OnChunkColumnUnloaded(Vec3i chunkCoord)
    {
        if (!EsDebugFlags.LogChunkRetention || sapi == null)
        {
            return;
        }
        long key = sapi.WorldManager.MapChunkIndex2D(chunkCoord.X, chunkCoord.Z);
        if (!trackedColumns.Contains(key))
        {
            return;
        }
        trackedColumns.Remove(key);
        sapi.Logger.Notification("[EternalStew] ChunkColumnUnloaded col={0},{1}",
            chunkCoord.X, chunkCoord.Z);
    }
}
