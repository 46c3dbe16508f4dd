using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace MinimalCompass;

/// <summary>
/// Loads and stores the two settings files in ModConfig: the client one on the client side and the
/// server one on the server side. A missing or unreadable file gives the defaults, written back.
/// </summary>
public class SettingsManager
{
    public const string            clientFile     = "minimalcompass-client.json";
    public const string            serverFile     = "minimalcompass-server.json";

    private readonly Mod           mod;
    private readonly MinimalCompassModSystem parent;
    private ICoreClientAPI         capi;
    private ICoreServerAPI         sapi;

    public ClientSettings          clientSettings = new();
    public ServerSettings          serverSettings = new();

    private SettingsManager(Mod mod, MinimalCompassModSystem parent)
    {
        this.mod    = mod;
        this.parent = parent;
    }

    public static SettingsManager Create(Mod mod, MinimalCompassModSystem parent)
    {
        return new SettingsManager(mod, parent);
    }

    public void StartClient(ICoreClientAPI capi)
    {
        this.capi = capi;
        LoadClientSettings();
    }

    public void StartServer(ICoreServerAPI sapi)
    {
        this.sapi = sapi;
        serverSettings = Read<ServerSettings>(sapi, serverFile);
    }

    /// <summary>
    /// Once the compass is up, reloaded settings are applied to the text and the block info HUD.
    /// </summary>
    public void LoadClientSettings()
    {
        clientSettings = Read<ClientSettings>(capi, clientFile);
        if (parent.text != null)
        {
            parent.UpdateTextAndBlockInfo();
        }
    }

    public void SaveClientSettings()
    {
        capi.StoreModConfig(clientSettings, clientFile);
    }

    /// <summary>
    /// Reads the file again and sends what it holds to every player.
    /// </summary>
    public void LoadServerSettings()
    {
        serverSettings = Read<ServerSettings>(sapi, serverFile);
        parent.BroadcastConfig();
    }

    public void SaveServerSettings()
    {
        sapi.StoreModConfig(serverSettings, serverFile);
    }

    private T Read<T>(ICoreAPI api, string file) where T : new()
    {
        T settings;
        try
        {
            settings = api.LoadModConfig<T>(file) ?? new T();
        }
        catch (System.Exception e)
        {
            mod.Logger.Warning("[minimalcompass] could not read {0}, using defaults: {1}", file, e.Message);
            settings = new T();
        }
        api.StoreModConfig(settings, file);
        return settings;
    }
}
