/*
 * Loads wall kick settings from WallKickConfig.json on each side and writes them back, using
 * defaults when the file is absent or unreadable. The server sends its settings to each joining
 * player over the wallkick_config channel, and the client replaces its copy with them. The client
 * builds the WallKick singleton once block textures are loaded. Dispose clears the shared static
 * config and the singleton.
 */
using System;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace WallKicksWillWork;

/// <summary>
/// Public fields become protobuf members, so the whole config travels as one packet and both sides
/// need the same field set.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]

public class WallKickConfig{
    public bool disableVertical = false;
    public bool disableHorizontal = false;
    public bool requireMainHandEmpty = false;
    public bool requireOffHandEmpty = false;
    public int maxKicks = 1;
    public double verticalMult = 1.5;
    public double horizontalMult = 1.15;
    public double upPitchMult = 1.9;
    public double cornerMult = 1;
    public double slipMult = 0.75;
    public double minSlipWetness = 0.1;
    public double maxSlipWetness = 0.9;
    public double minSlipChance = 0;
    /// <summary>
    /// Both slip chances default to 0, so no slip happens unless the file raises them.
    /// </summary>
    public double maxSlipChance = 0;
    public float minKickSpeed = 0.02f;
    /// <summary>
    /// Compared each tick against downward motion, and faster falls cancel the remaining kicks.
    /// </summary>
    public double maxFallSpeed = 0.09;
    public double maxJumpAngle = 40;
    public double minPitchAngleDeg = 15;
    public double maxPitchAngleDeg = 35;
    public double horizontalPitch = 15;
    public double yawAngleDiffDeg = 45;
    public float wallCheckOffset = 0.125f;
}

public class WallKicksWillWorkModSystem : ModSystem
{
    /// <summary>
    /// WallKick reads this static on every tick without a null check, so it must be set before
    /// WallKick.Init runs.
    /// </summary>
    public static WallKickConfig? config;


    public override void Start(ICoreAPI api)
    {
        TryToLoadConfig(api);
    }

    private void TryToLoadConfig(ICoreAPI api)
    {
        try
        {
            Mod.Logger.Debug("Loading Config");
            config = api.LoadModConfig<WallKickConfig>("WallKickConfig.json");
            if (config == null)
            {
                Mod.Logger.Debug("Creating new config file");
                config = new WallKickConfig();
            }
            // Storing after a load writes every field back to the file, including defaults for
            // fields it lacked.
            api.StoreModConfig(config, "WallKickConfig.json");
        }
        catch(Exception ex)
        {
            Mod.Logger.Error("Could not load config! Loading default settings instead.");
            Mod.Logger.Error(ex);  
            config = new WallKickConfig();
        }
    }


    public override void StartClientSide(ICoreClientAPI api)
    {
    base.StartClientSide(api);

    // Load config if needed
    if (config == null)
    {
        TryToLoadConfig(api);
    }

    // Name and message type match the server's registration, so the packet sent on join reaches
    // OnConfigReceived.
    var channel = api.Network.RegisterChannel("wallkick_config")
        .RegisterMessageType<WallKickConfig>();

    channel.SetMessageHandler<WallKickConfig>(
        config => OnConfigReceived(config, api)
    );

    api.Event.BlockTexturesLoaded += () =>
    {
        WallKick.Init(api);
    };
}

    public override void StartServerSide(ICoreServerAPI api)
    {
        base.StartServerSide(api);

        if (config == null)
        {
            TryToLoadConfig(api);
        }
        var serverChannel = api.Network.RegisterChannel("wallkick_config")
            .RegisterMessageType<WallKickConfig>();

        // Each joining player receives the server's config, which replaces the values from their
        // own file.
        api.Event.PlayerJoin += (player) =>
        {
            serverChannel.SendPacket(config, player);
        };
    }

    private void OnConfigReceived(WallKickConfig cfg, ICoreAPI api)
    {
        config = cfg; // replace default config
        api.Logger.Chat("Hello world");
    }

    public override void Dispose()
    {
        config = null;
        WallKick.Shutdown();
    }
}
