/*
 * Wires the footprint mod into both game sides and holds the static state other classes read, such
 * as the client API, the renderer and the two configs. StartPre reads the config for the current
 * side, and on the client it also initialises compatibility and textures. Start then registers the
 * entity behaviors on both sides. The client registers three channels, builds the renderer and
 * tracker, and applies server packets. The server registers the same channels and sends settings
 * to each joining player. Dispose tears down the renderer, tracker and static managers.
 */
using System.Numerics;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Footprints;
using Footprints.src;
using Footprints.src.behaviors.client;
using Footprints.src.behaviors.server;
using Footprints.src.Config;
using Footprints.src.configs;
using Footprints.src.eventsListeners;
using Footprints.src.managers;
using Footprints.src.managers.rendering;

public class Core : ModSystem
{
    public const string ConfigServerName = "Footprints-Server.json";
    public const string ConfigClientName = "Footprints-Client.json";

    /// <summary>
    /// Static so Footprint can read the live decal count. It is only assigned on the client, and is
    /// null again after Dispose.
    /// </summary>
    public static FootprintRenderer renderer;

    private PlayerFootprintTracker tracker;
    public static ICoreClientAPI cApi;
    public static ICoreAPI Api;
    public static ICoreServerAPI sApi;

    public static ConfigServer OriginalConfigServer { get; set; }
    public static ConfigServer ConfigServer { get; set; }
    public static ConfigClient ConfigClient { get; set; }

    public override void StartClientSide(ICoreClientAPI capi)
    {
        cApi = capi;

        // The same three channels and message types are registered in StartServerSide, so packets
        // the server sends can be decoded here.
        capi.Network
            .RegisterChannel(PlayerFootprintsSync.FootprintsPlayerToggleChannel)
            .RegisterMessageType(typeof(PlayerFootprintsSync.NetworkApiConfigAffectPlayerMsg));


        capi.Network
            .RegisterChannel(ServerConfigsSync.ServerConfigsSyncChannel)
            .RegisterMessageType(typeof(ServerConfigsSync.NetworkApiConfigServerSync));

        capi.Network
            .RegisterChannel(ClientServerConfigSync.Channel)
            .RegisterMessageType(typeof(ClientServerConfigSync.NetworkApiConfigClientServerSync));

        // The renderer must exist before the tracker, which is constructed with it.
        renderer = new FootprintRenderer(capi);

        tracker = new PlayerFootprintTracker(capi, renderer);
        capi.Event.BlockChanged += BlockChangeListener.OnBlockChanged;

        capi.Network.GetChannel(PlayerFootprintsSync.FootprintsPlayerToggleChannel).
            SetMessageHandler<PlayerFootprintsSync.NetworkApiConfigAffectPlayerMsg>(data =>
            {
                // The server sends this toggle on every join, so the tracker's AffectPlayer
                // follows the server's ConfigServer.AffectPlayer.
                tracker.AffectPlayer = data.value;
            });

        capi.Network.GetChannel(ServerConfigsSync.ServerConfigsSyncChannel).
            SetMessageHandler<ServerConfigsSync.NetworkApiConfigServerSync>(data =>
            {
                // The log lines appear whenever the server broadcasts, even if the client then
                // refuses the values.
                if (data.BroadcastServerConfigs)
                {
                    capi.Logger.Notification($"[Footprints->ServerConfigsSync] Broadcast of server configs is enabled.");
                    var accept = ConfigClient.AcceptServerConfig ? "accepted" : "refused";
                    capi.Logger.Notification($"[Footprints->ServerConfigsSync] Configs synchronization status: {accept}.");
                }

                // Both the server flag and the client's AcceptServerConfig must be true. Only the
                // two lifespans and the surface list are overwritten, in memory, and Footprint
                // reads exactly these for expiry and surface checks.
                if (data.BroadcastServerConfigs && ConfigClient.AcceptServerConfig)
                {
                    ConfigClient.PlayerFootprintLifespan = data.PlayerFootprintLifespan;
                    ConfigClient.AnimalFootprintLifespan = data.AnimalFootprintLifespan;
                    ConfigClient.SurfaceMaterials = data.SurfaceMaterials;
                }
            });


        // Kept in a static field so ClientServerConfigSync can use the client channel outside this
        // method.
        ClientServerConfigSync.clientChannel = capi.Network.GetChannel(ClientServerConfigSync.Channel);
        ClientServerConfigSync.clientChannel.SetMessageHandler<ClientServerConfigSync.NetworkApiConfigClientServerSync>(ClientServerConfigSync.OnClientReceivedConfig);
    }

    // Called on server and client
    // Useful for registering block/entity classes on both sides
    public override void Start(ICoreAPI api)
    {
        base.Start(api);

        Api = api;

        // Registered in Start so the behavior codes resolve on both client and server.
        api.RegisterEntityBehaviorClass("EntityFootprintsBehavior", typeof(EntityFootprintsBehavior));
        api.RegisterEntityBehaviorClass("EntityFootprintsBehaviorSync", typeof(EntityFootprintsBehaviorSync));
    }

    public override void StartPre(ICoreAPI api)
    {
        // Configs are read in StartPre, ahead of Start and the side-specific starts, so they are
        // already loaded when the message handlers and join events read them.
        switch (api.Side)
        {
            case EnumAppSide.Server:
                ConfigServer = ModConfig.ReadConfig<ConfigServer>(api, ConfigServerName);
                break;

            case EnumAppSide.Client:
                ConfigClient = ModConfig.ReadConfig<ConfigClient>(api, ConfigClientName);
                CompatibilityManager.init(api);
                TexturesManager.Init();
                break;
        }
        // Runs on both sides whenever configlib is enabled.
        if (api.ModLoader.IsModEnabled("configlib")) new ConfigLibCompatibility(api);
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        sApi = api;
        api.Network
            .RegisterChannel(PlayerFootprintsSync.FootprintsPlayerToggleChannel)
            .RegisterMessageType(typeof(PlayerFootprintsSync.NetworkApiConfigAffectPlayerMsg));

        api.Network
            .RegisterChannel(ServerConfigsSync.ServerConfigsSyncChannel)
            .RegisterMessageType(typeof(ServerConfigsSync.NetworkApiConfigServerSync));

        api.Network
            .RegisterChannel(ClientServerConfigSync.Channel)
            .RegisterMessageType(typeof(ClientServerConfigSync.NetworkApiConfigClientServerSync));


        // Stored statically so the sync classes can send on these channels later.
        PlayerFootprintsSync.serverChannel = api.Network.GetChannel(PlayerFootprintsSync.FootprintsPlayerToggleChannel);
        ServerConfigsSync.serverChannel = api.Network.GetChannel(ServerConfigsSync.ServerConfigsSyncChannel);

        ClientServerConfigSync.serverChannel = api.Network.GetChannel(ClientServerConfigSync.Channel);
        ClientServerConfigSync.serverChannel.SetMessageHandler<ClientServerConfigSync.NetworkApiConfigClientServerSync>(ClientServerConfigSync.OnServerReceivedConfig);

        // Each joining player gets the AffectPlayer packet, then the lifespan and material packet
        // if broadcasting is enabled, then the full config.
        api.Event.PlayerJoin += player =>
        {
            PlayerFootprintsSync.serverChannel.SendPacket(new PlayerFootprintsSync.NetworkApiConfigAffectPlayerMsg()
            {
                value = ConfigServer.AffectPlayer,
            }, player);

            if (ConfigServer.BroadcastServerConfigs)
            {
                ServerConfigsSync.serverChannel.SendPacket(new ServerConfigsSync.NetworkApiConfigServerSync()
                {
                    BroadcastServerConfigs = ConfigServer.BroadcastServerConfigs,
                    PlayerFootprintLifespan = ConfigServer.PlayerFootprintLifespan,
                    AnimalFootprintLifespan = ConfigServer.AnimalFootprintLifespan,
                    SurfaceMaterials = ConfigServer.SurfaceMaterials,
                }, player);
            }

            // The whole ConfigServer goes out as JSON on every join, whatever
            // BroadcastServerConfigs is set to.
            ClientServerConfigSync.serverChannel.SendPacket(new ClientServerConfigSync.NetworkApiConfigClientServerSync()
            {
                ConfigData = JsonConvert.SerializeObject(ConfigServer)
            }, player);
        };
    }

    public override void Dispose()
    {
        // Stops the tracker's background expiry loop and unhooks the players.
        tracker?.Dispose();
        renderer?.Dispose();
        renderer = null;
        // These static managers are disposed on both sides, including ones that only the client
        // initialised.
        FootprintTickManager.Dispose();
        TexturesManager.Dispose();
        UVCoordStorage.Dispose();

        try
        {
            // On a server-only run cApi is never assigned, so this line throws and the empty catch
            // swallows it.
            cApi.Event.BlockChanged -= BlockChangeListener.OnBlockChanged;
        }
        catch { }
    }
}
