/*
 * Wires the compass mod together on both client and server. On the client it builds the settings,
 * ConfigLib and Cartographer helpers, the compass text and renderer, the HUD patcher, timers and
 * hotkeys. It also keeps a copy of the server settings, which decides whether a hotbar item is
 * required. On the server it answers config requests and pushes settings to each joining player.
 * For operators only, it replaces, saves or reloads the server settings and broadcasts the result.
 * The protobuf classes at the end are the packets both sides exchange over the channel named after
 * the mod id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace MinimalCompass;

public class MinimalCompassModSystem : ModSystem
{
    /// <summary>
    /// Shared interval in milliseconds for the waypoint refresh, the held-item check and the
    /// one-off waypoint population delay.
    /// </summary>
    private static readonly int tick       = 500;
    
           public  Version      cartographerMinVersion = new("2.0.11");

    public      SettingsManager settingsManager;
    private     CommandsManager commandsManager;

    private ConfigLibSupport    configLibSupport;
    public  CartographerSupport cartographerSupport;

    /// <summary>
    /// Set on each held-item tick: true unless the server requires an item and no hotbar slot holds
    /// one.
    /// </summary>
    public bool                         canDisplay = true;

    private ICoreClientAPI              capi;
    public  IClientNetworkChannel       clientChannel;
    private IClientNetworkChannel       worldMapClientChannel;
    public  HudRenderer                 renderer;
    public  CompassText                 text;
    private Patcher                     patcher;

    /// <summary>
    /// Filled only from a ServerConfigResponse. Until the first one arrives, serverHasMod stays
    /// false, which keeps RequestServerSettings, SendServerSettings and the ConfigLib server tab
    /// inactive.
    /// </summary>
    public string                       serverVersion = "";
    public bool                         serverHasMod;
    /// <summary>
    /// Passed by ref into the Patcher constructor, which sets it to false when another mod already
    /// patches the block info HUD.
    /// </summary>
    public bool                         canPatchHud   = true;

    private ICoreServerAPI              sapi;
    private IServerNetworkChannel       serverChannel;
    
    /// <summary>
    /// Runs on both sides, so client and server register the same four message types in the same
    /// order; the side-specific starts then only fetch the channel. ConfigLib support stays null
    /// when ConfigLib is not enabled, and later calls go through the null-conditional operator.
    /// </summary>
    public override void Start(ICoreAPI api)
    {
        api.Network.RegisterChannel(Mod.Info.ModID)
            .RegisterMessageType(typeof(RequestServerConfig))
            .RegisterMessageType(typeof(ServerConfigResponse))
            .RegisterMessageType(typeof(UpdateServerConfig))
            .RegisterMessageType(typeof(ServerInternalCommand));
        
        settingsManager   = SettingsManager.Create(Mod, this);
        commandsManager   = CommandsManager.Create(Mod, this);
        if (api.ModLoader.IsModEnabled("configlib"))
        {
            configLibSupport  = new(Mod, this);
        }
        cartographerSupport = new();
    }
    public override void StartClientSide(ICoreClientAPI capi)
    {
        this.capi         = capi;
        
        settingsManager.StartClient(capi);
        
        configLibSupport?.StartClient(capi);
        
        // Cartographer support is initialised only when that mod is present at or above
        // cartographerMinVersion. An older version logs and posts a warning and leaves support
        // uninitialised.
        if (capi.ModLoader.IsModEnabled("nbcartographer"))
        {
            if (CheckVersion(capi, "nbcartographer", cartographerMinVersion))
            {
                cartographerSupport.Init(this, capi);
            }
            else
            {
                string message        = $"[minimalcompass] Cartographer mod has to be at least v{cartographerMinVersion} to be compatible";
                capi.Logger.Warning(message);
                capi.SendChatMessage(message);
            }
        }
        
        clientChannel         = capi.Network.GetChannel(Mod.Info.ModID)
            .SetMessageHandler<ServerConfigResponse>(OnServerResponse);
        
        worldMapClientChannel = capi.Network.GetChannel("worldmap")
            .RegisterMessageType(typeof(OnMapToggle));

        // Order matters below: UpdateTextAndBlockInfo uses both the text and the patcher, and the
        // HUD check that follows reads canPatchHud after Patcher has set it.
        text     = new(capi, settingsManager.clientSettings.verticalOffset, settingsManager.clientSettings.textSize);
        text.TryOpen();
        renderer = new(capi, this);
        capi.Event.RegisterRenderer(renderer, EnumRenderStage.Ortho);
        // Waypoints refresh every 500 ms, starting after 500 ms; the waypoint population step runs
        // once after the same delay.
        capi.Event.RegisterGameTickListener(UpdateWaypointLayer, MinimalCompassModSystem.tick, MinimalCompassModSystem.tick);
        capi.Event.RegisterCallback(PopulateWaypointLayer, MinimalCompassModSystem.tick);

        patcher = new(capi, Mod.Info.ModID,
            settingsManager.clientSettings.verticalOffset,
            ref canPatchHud,
            settingsManager.clientSettings.overrideHudCheck,
            settingsManager.clientSettings.ignoreHudWarnings);

        UpdateTextAndBlockInfo();

        if (!canPatchHud && settingsManager.clientSettings.overrideHudCheck && capi.Settings.Bool["showBlockInfoHud"])
        {
            capi.Settings.Bool["showBlockInfoHud"] = false;
            capi.Settings.Bool["showBlockInfoHud"] = true; // rechecks the harmony patches
        }

        commandsManager.StartClient(capi);

        capi.Event.RegisterGameTickListener(CheckHeldItem, MinimalCompassModSystem.tick);

        // Hotkeys start unbound (GlKeys.Unknown), so a player must assign keys before using them.
        capi.Input.RegisterHotKey("togglecompass", "toggle the minimal compass", GlKeys.Unknown, HotkeyType.CharacterControls, false, false, false);
        capi.Input.SetHotKeyHandler("togglecompass", ToggleCompass);
        
        capi.Input.RegisterHotKey("togglewaypoints", "toggle the minimal compass' waypoints", GlKeys.Unknown, HotkeyType.CharacterControls, false, false, false);
        capi.Input.SetHotKeyHandler("togglewaypoints", ToggleWaypoints);
        
        capi.Input.RegisterHotKey("mmcreloadconfig", "reload minimal compass' settings", GlKeys.Unknown, HotkeyType.CharacterControls, false, false, false);
        capi.Input.SetHotKeyHandler("mmcreloadconfig", _ =>
        {
            settingsManager.LoadClientSettings();
            return true;
        });
    }

    /// <summary>
    /// Any response marks the server as having the mod. Settings are taken only when the version
    /// strings match exactly; otherwise the local serverSettings stay as they were and a notice is
    /// shown.
    /// </summary>
    private void OnServerResponse(ServerConfigResponse res)
    {
        serverHasMod            = true;
        serverVersion           = res.serverVersion;
        if (serverVersion == Mod.Info.Version)
        {
             settingsManager.serverSettings = res.settings;
        }
        else
        {
            capi.World.Player.ShowChatNotification($"server has mod, but on different version, client: {Mod.Info.Version}, server: {serverVersion}");
        }
    }
    public void RequestServerSettings()
    {
        if (!serverHasMod)
        {
            return;
        }

        RequestServerConfig req = new();
        
        clientChannel.SendPacket(req);
    }
    /// <summary>
    /// Sends the whole local server settings object; the server repeats the privilege check before
    /// applying it.
    /// </summary>
    public void SendServerSettings()
    {
        if (!serverHasMod)
        {
            return;
        }

        if (!capi.World.Player.Privileges.Contains(Privilege.controlserver))
        {
            return;
        }
        
        UpdateServerConfig req    = new() { settings = settingsManager.serverSettings };
        
        clientChannel.SendPacket(req);
    }
    
    private void PopulateWaypointLayer(float _)
    {
        // Returns early when the minimap HUD is already on, since the toggle below would leave it
        // switched off.
        if (capi.Settings.Bool["showMinimapHud"])
        {
            return;
        }

        // Toggling the internal wold map mod (or the world map display gui I don't know) lets the world map dto 
        // go through its update process, thus setting internal related booke like the one
        // that handles the showing the map in the HUD which forcibly toggle to OFF for some reason? there must
        // be something else related but this is enough to read the needed waypoints info
        capi.Settings.Bool["showMinimapHud"] = true;
        capi.Settings.Bool["showMinimapHud"] = false;
    }
    private void UpdateWaypointLayer(float _)
    {
        renderer.UpdateWaypoints();
        renderer.DebugInfo();
    }

    private bool ToggleCompass(KeyCombination _)
    {
        settingsManager.clientSettings.hideCompass = !settingsManager.clientSettings.hideCompass;

        if (settingsManager.clientSettings.hideCompass)
        {
            text.Clear();
        }
        
        return true;
    }
    private bool ToggleWaypoints(KeyCombination _)
    {
        settingsManager.clientSettings.showWaypoints = !settingsManager.clientSettings.showWaypoints;

        if (!settingsManager.clientSettings.showWaypoints)
        {
            text.Clear();
        }
        
        return true;
    }

    public void UpdateTextAndBlockInfo()
    {
        text.SetTopMargin(settingsManager.clientSettings.verticalOffset, settingsManager.clientSettings.iconScale);
        text.SetTextSize(settingsManager.clientSettings.textSize);
        patcher.RepatchOffset(settingsManager.clientSettings.verticalOffset, settingsManager.clientSettings.iconScale);
    }
    
    /// <summary>
    /// Without the server requirement the compass is always allowed. Otherwise the hotbar slots are
    /// scanned in order, and the loop stops at the first slot whose domain:path code is in
    /// requiredItems. With no match, the text is cleared and display stays blocked until a later
    /// tick finds one.
    /// </summary>
    private void CheckHeldItem(float _)
    {
        if (!settingsManager.serverSettings.requiresItem)
        {
            canDisplay                = true;
            return;
        }
        
        bool hasItem = false;

        foreach (ItemSlot item in capi.World.Player.InventoryManager.GetHotbarInventory())
        {
            hasItem                   = settingsManager.serverSettings.requiredItems.Contains(SlotItemTrueName(item));
            if (hasItem)
            {
                break;
            }
        }

        if (hasItem)
        {
            canDisplay                = true;
        }
        else
        {
            canDisplay                = false;
            text.Clear();
        }
    }

    /// <summary>
    /// An empty slot yields an empty string. Otherwise the collectible code is joined as
    /// domain:path, so domain mymod and path widget give mymod:widget.
    /// </summary>
    public static string SlotItemTrueName(ItemSlot slot)
    {
        if (slot.Itemstack == null)
        {
            return "";
        }
        return $"{slot.Itemstack.Collectible.Code.Domain}:{slot.Itemstack.Collectible.Code.Path}";
    }
    
    /// <summary>
    /// True when any loaded mod with that id has a version at or above the minimum: 2.1.0 passes
    /// against 2.0.11, and 2.0.9 fails. System.Version throws on a version string it cannot parse.
    /// </summary>
    public static bool CheckVersion(ICoreClientAPI api, string mod, Version version)
    {
        return api.ModLoader.Mods
            .Where(m => m.Info.ModID == mod)
            .Where(m => new Version(m.Info.Version) >= version)
            .Any();
    }
    
    public override void StartServerSide(ICoreServerAPI sapi)
    {
        this.sapi             = sapi;

        settingsManager.StartServer(sapi);
        commandsManager.StartServer(sapi);
        
        serverChannel         = sapi.Network.GetChannel(Mod.Info.ModID)
            .SetMessageHandler<RequestServerConfig>(OnConfigRequest)
            .SetMessageHandler<UpdateServerConfig>(OnUpdateServerSettings)
            .SetMessageHandler<ServerInternalCommand>(OnInternalCommand);

        // Each joining player gets the settings and server version without asking; this is the
        // packet that first sets serverHasMod on the client.
        sapi.Event.PlayerJoin += player =>
        {
            ServerConfigResponse res  = new()
            {
                settings = settingsManager.serverSettings,
                serverVersion = Mod.Info.Version,
            };
            
            serverChannel.SendPacket(res, player);
        };
    }

    /// <summary>
    /// Only players with controlserver may run these. Any command other than save or load is
    /// ignored, and the packet's argument lists are not read here.
    /// </summary>
    private void OnInternalCommand(IServerPlayer from, ServerInternalCommand com)
    {
        if (!from.Privileges.Contains(Privilege.controlserver))
        {
            from.SendMessage(GlobalConstants.GeneralChatGroup, "you're not a server operator, you can't do that!", EnumChatType.Notification);
            return;
        }

        string? inst              = com.command;
        switch (inst)
        {
            case "save":
                settingsManager.SaveServerSettings();
                return;

            case "load":
                settingsManager.LoadServerSettings();
                return;
            default:
                return;
        }
    }

    private void OnConfigRequest(IServerPlayer from, RequestServerConfig req)
    {
        ServerConfigResponse res      = new()
        {
            settings    = settingsManager.serverSettings,
            serverVersion = Mod.Info.Version,
        };

        serverChannel.SendPacket(res, from);
    }
    /// <summary>
    /// Replaces the whole server settings object with the client's copy, then broadcasts it so
    /// every client, the sender included, receives the new values.
    /// </summary>
    private void OnUpdateServerSettings(IServerPlayer from, UpdateServerConfig req)
    {
        if (!from.Privileges.Contains(Privilege.controlserver))
        {
            from.SendMessage(GlobalConstants.GeneralChatGroup, "you're not a server operator, you can't do that!", EnumChatType.Notification);
            return;
        }

        settingsManager.serverSettings = req.settings;
        BroadcastConfig();
    }
    
    public void BroadcastConfig()
    {
        ServerConfigResponse res      = new()
        {
            settings    = settingsManager.serverSettings,
            serverVersion = Mod.Info.Version,
        };
        
        serverChannel.BroadcastPacket(res);
    }

    public static ItemSlot CurrentSlot(IPlayer player)
    {
        return player.InventoryManager.ActiveHotbarSlot;
    }
}

/// <summary>
/// Carries no fields; its arrival alone asks the server to reply with a ServerConfigResponse.
/// </summary>
[ProtoContract]
public class RequestServerConfig
{}
/// <summary>
/// ProtoMember numbers define the wire fields, so client and server must use the same numbering to
/// decode each other's packets.
/// </summary>
[ProtoContract]
public class ServerConfigResponse
{
    [ProtoMember(1)]
    public ServerSettings settings;

    [ProtoMember(2)]
    public string serverVersion;
}
[ProtoContract]
public class UpdateServerConfig
{
    [ProtoMember(1)]
    public ServerSettings         settings;
}
[ProtoContract]
public class ServerInternalCommand
{
    [ProtoMember(1)]
    public string                command;
    [ProtoMember(2)]
    public List<string>?         stringArgs;
    [ProtoMember(3)]
    public List<double>?         doubleArgs;
    [ProtoMember(4)]
    public List<bool>?           boolArgs;
}
