/*
 * Drives the layer through the mod lifecycle. Start loads config, configures support rules and
 * applies the attribute-based patches; AssetsFinalize, once the block list exists, discovers
 * storage carriers and runs the patchers that need concrete blocks. Clients take placement deltas
 * and server config from one shared channel, and the server sends its config to each player who
 * starts playing. Dispose detaches events, resets the static helpers and removes every patch under
 * the mod id.
 */
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace ChiseledGroundPlacement;

/// <summary>
/// System bootstrap for the chiseled ground placement compatibility layer.
///
/// Placement is persisted once on the server and synchronized to clients.
/// </summary>
public sealed class ChiseledGroundPlacementModSystem : ModSystem
{
    public const string ModId = "chiseledgroundplacement";
    private const string ChannelName = "chiseledgroundplacement-sync";

    private Harmony? harmony;
    /// <summary>
    /// Initialized to defaults so a value exists before Start assigns the loaded config.
    /// </summary>
    private GroundPlacementConfig config = new GroundPlacementConfig();
    private ICoreClientAPI? clientApi;
    private ICoreServerAPI? serverApi;
    private IServerNetworkChannel? serverChannel;

    public override void Start(ICoreAPI api)
    {
        config = GroundPlacementConfigLoader.Load(api);
        GroundPlacementSupport.Configure(config);
        ModCompatibility.Configure(api);

        harmony = new Harmony(ModId);
        harmony.PatchAll(typeof(ChiseledGroundPlacementModSystem).Assembly);
    }

    public override void AssetsFinalize(ICoreAPI api)
    {
        GroundPlacementSupport.DiscoverGroundStorageCarriers(api.World.Blocks);
        // The patchers below need the Harmony instance created in Start; without it, only carrier
        // discovery runs.
        if (harmony == null) return;

        GroundRuntimePatcher.PatchBlocks(harmony, api.World.Blocks);
        GroundRuntimePatcher.PatchWorldEffects(harmony);
        GroundRuntimePatcher.PatchStackInitializers(harmony);

        GenericGroundStoragePatcher.Patch(harmony);
        FirepitDiagnosticsPatcher.PatchOverrides(harmony);
        AdditiveChiselingCompatibilityPatcher.Patch(harmony);
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        clientApi = api;
        ClientPlacementCache.Clear();
        api.Event.ChunkDirty += OnChunkDirty;
        api.Network.RegisterChannel(ChannelName)
            .RegisterMessageType<GroundPlacementDelta>()
            .RegisterMessageType<GroundPlacementConfig>()
            .SetMessageHandler<GroundPlacementDelta>(delta =>
                GroundPlacementRuntime.ApplyClientDelta(api, delta))
            .SetMessageHandler<GroundPlacementConfig>(serverConfig =>
            {
                // The server's config replaces the local one and support is reconfigured, then
                // blocks are re-patched so the patched set follows the server's rules rather than
                // the locally loaded ones.
                config = serverConfig.Copy();
                GroundPlacementSupport.Configure(config);
                if (harmony != null)
                {
                    GroundRuntimePatcher.PatchBlocks(
                        harmony, api.World.Blocks);
                }
            });

        // Saved chunks may be meshed before the synchronized client data has
        // been received. Invalidate only placement-bearing tesselators after
        // that arrives, keeping ordinary chunk meshing unaffected.
        if (harmony != null)
            GroundRuntimePatcher.PatchTesselators(harmony);
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        serverApi = api;
        serverChannel = api.Network.RegisterChannel(ChannelName)
            .RegisterMessageType<GroundPlacementDelta>()
            .RegisterMessageType<GroundPlacementConfig>();
        // Hands the channel to the runtime for its server-side sends.
        GroundPlacementRuntime.ConfigureServer(serverChannel);
        api.Event.PlayerNowPlaying += OnPlayerNowPlaying;
    }

    public override void Dispose()
    {
        if (clientApi != null)
            clientApi.Event.ChunkDirty -= OnChunkDirty;
        if (serverApi != null)
            serverApi.Event.PlayerNowPlaying -= OnPlayerNowPlaying;
        clientApi = null;
        serverApi = null;
        serverChannel = null;
        // These helpers are called statically, so their state outlives this instance and is reset
        // here before the patches are removed.
        GroundPlacementRuntime.Reset();
        GroundPlacementSupport.ResetConfiguration();
        ModCompatibility.Reset();
        harmony?.UnpatchAll(ModId);
        harmony = null;
    }

    private static void OnChunkDirty(
        Vec3i pos, IWorldChunk chunk, EnumChunkDirtyReason reason)
    {
        ClientPlacementCache.PrimeChunk(chunk);
    }

    private void OnPlayerNowPlaying(IServerPlayer player)
    {
        // Sends a copy of the current config only to the player who just joined.
        serverChannel?.SendPacket(
            config.Copy(), new[] { player });
    }
}
