/*
 * Registers the client and server "mmc" chat commands and routes each one to the mod system's
 * settings manager, hotkeys or network channel. On the client, the two toggle subcommands run the
 * handler of the hotkey with the same code, so a command and a key press act the same way. The
 * reload subcommand re-reads the client settings file. The "server" subcommand sends a save or
 * load request to the server as a packet. On the server, the same save and load are offered
 * directly, but only to players with the controlserver privilege.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace MinimalCompass;

/// <summary>
/// Chat commands for what the mod already offers: on the client the two toggles, reloading the
/// client settings and asking the server to save or load its settings; on the server the same save
/// and load for operators.
/// </summary>
public class CommandsManager
{
    /// <summary>
    /// Held so the handlers can reach the settings manager, the client channel and the serverHasMod
    /// flag at the time a command runs, not when it is registered.
    /// </summary>
    private readonly Mod                     mod;
    private readonly MinimalCompassModSystem parent;

    private CommandsManager(Mod mod, MinimalCompassModSystem parent)
    {
        this.mod    = mod;
        this.parent = parent;
    }

    public static CommandsManager Create(Mod mod, MinimalCompassModSystem parent)
    {
        return new CommandsManager(mod, parent);
    }

    public void StartClient(ICoreClientAPI capi)
    {
        var parsers = capi.ChatCommands.Parsers;
        // The toggle messages are chosen from the flag's value before Hotkey runs the handler. For
        // example, "shown" is picked while hideCompass is still true.
        capi.ChatCommands.Create("mmc")
            .WithDescription("minimal compass")
            .BeginSubCommand("togglecompass")
                .WithDescription("show or hide the compass")
                .HandleWith(_ => Hotkey(capi, "togglecompass", "compass " + (parent.settingsManager.clientSettings.hideCompass ? "shown" : "hidden")))
            .EndSubCommand()
            .BeginSubCommand("togglewaypoints")
                .WithDescription("show or hide the waypoints on the compass")
                .HandleWith(_ => Hotkey(capi, "togglewaypoints", "waypoints " + (parent.settingsManager.clientSettings.showWaypoints ? "hidden" : "shown")))
            .EndSubCommand()
            .BeginSubCommand("reload")
                .WithDescription("reload the client settings file")
                .HandleWith(_ =>
                {
                    parent.settingsManager.LoadClientSettings();
                    return TextCommandResult.Success("[minimal compass] client settings reloaded");
                })
            .EndSubCommand()
            .BeginSubCommand("server")
                .WithDescription("ask the server to save or load its settings file (operators)")
                .WithArgs(parsers.WordRange("action", "save", "load"))
                .HandleWith(args =>
                {
                    // The check comes first so that no packet goes out on the channel when the
                    // server lacks the mod.
                    if (!parent.serverHasMod)
                    {
                        return TextCommandResult.Error("[minimal compass] the server doesn't have the mod");
                    }
                    // WordRange only accepts "save" or "load", so args[0] is always one of those
                    // two words. The server decides what to do with it, so the reply here has no
                    // text.
                    parent.clientChannel.SendPacket(new ServerInternalCommand { command = (string)args[0] });
                    return TextCommandResult.Success();
                })
            .EndSubCommand();
    }

    public void StartServer(ICoreServerAPI sapi)
    {
        var parsers = sapi.ChatCommands.Parsers;
        // The privilege requirement sits on the root command, so it covers the single save/load
        // argument as well.
        sapi.ChatCommands.Create("mmc")
            .WithDescription("minimal compass server settings")
            .RequiresPrivilege(Privilege.controlserver)
            .WithArgs(parsers.WordRange("action", "save", "load"))
            .HandleWith(args =>
            {
                if ((string)args[0] == "save")
                {
                    parent.settingsManager.SaveServerSettings();
                    return TextCommandResult.Success("[minimal compass] server settings saved");
                }
                // Anything other than "save" lands here, which with the WordRange parser can only
                // be "load". Loading also re-broadcasts the settings to players.
                parent.settingsManager.LoadServerSettings();
                return TextCommandResult.Success("[minimal compass] server settings loaded");
            });
    }

    /// <summary>
    /// The toggles run the same handler as their hotkey.
    /// </summary>
    private static TextCommandResult Hotkey(ICoreClientAPI capi, string code, string message)
    {
        // Passing null as the key combination reuses the hotkey's own handler, so the toggle logic
        // lives in one place.
        capi.Input.GetHotKeyByCode(code).Handler(null);
        return TextCommandResult.Success("[minimal compass] " + message);
    }
}
