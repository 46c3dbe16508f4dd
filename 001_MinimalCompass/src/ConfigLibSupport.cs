/*
 * Draws the mod's settings panel inside ConfigLib's window with ImGui and writes each control's
 * value straight back into the client settings held by the mod system. ConfigLib calls EditConfig
 * as its draw callback. EditConfig handles the Save and Defaults buttons, then hands over to Edit,
 * which shows either the client view alone or a two-tab view for server operators. Client values
 * take effect locally, and margin and icon changes wait behind an apply button. Each server
 * settings edit is pushed to the server through the mod system's channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConfigLib;
using ImGuiNET;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace MinimalCompass;

/// <summary>
/// Keeps only UI state across frames: the active tab, the pending-apply flag and the add-item text
/// buffer. Every setting it shows is read from and written to parent.settingsManager while the
/// panel is drawn.
/// </summary>
public class ConfigLibSupport
{
    readonly Mod                   mod;
    MinimalCompassModSystem        parent;
    ICoreClientAPI                 capi;

    /// <summary>
    /// Set when the top margin or icon size changes. While it is true, the apply button is drawn;
    /// pressing it runs UpdateTextAndBlockInfo, which repatches the HUD, and clears the flag.
    /// </summary>
    bool toApply;

    /// <summary>
    /// Only "client" and "server" are used; the value is kept in a field because ImGui rebuilds the
    /// panel every frame.
    /// </summary>
    string tab = "client";
    string itemToAdd = "";

    public ConfigLibSupport(Mod mod, MinimalCompassModSystem parent)
    {
        this.mod    = mod;
        this.parent = parent;
    }
    /// <summary>
    /// Must run before the panel draws, since Edit and ClientSettings read capi. The panel is
    /// registered under the mod id.
    /// </summary>
    public void StartClient(ICoreClientAPI capi)
    {
        this.capi = capi;

        ConfigLibModSystem configLibMod = capi.ModLoader.GetModSystem<ConfigLibModSystem>();
        configLibMod.RegisterCustomConfig(mod.Info.ModID, EditConfig);
    }

    /// <summary>
    /// Button flags arrive from ConfigLib for the current frame. Save writes the client settings
    /// and reapplies text and HUD offsets. Defaults swaps in a fresh ClientSettings object and
    /// reapplies it. The panel is drawn after either button, so it shows the resulting values in
    /// the same frame.
    /// </summary>
    private void EditConfig(string id, ControlButtons buttons)
    {
        if (buttons.Save)
        {
            parent.settingsManager.SaveClientSettings();
            parent.UpdateTextAndBlockInfo();
        }
        if (buttons.Defaults)
        {
            parent.settingsManager.clientSettings = new();
            parent.UpdateTextAndBlockInfo();
        }
        
        Edit(id);
    }

    /// <summary>
    /// The server tab appears only when the player has controlserver, the server has answered with
    /// its settings (serverHasMod), and the server's mod version string equals the client's;
    /// otherwise only client settings are drawn. Clicking a tab button only changes the field, and
    /// the matching section is drawn below in the same frame.
    /// </summary>
    private void Edit(string id)
    {
        ClientSettings settings       = parent.settingsManager.clientSettings;

        if (capi.World.Player.Privileges.Contains(Privilege.controlserver)
                && parent.serverHasMod
                && mod.Info.Version == parent.serverVersion)
        {
            ImGui.BeginTabBar("minimalcompass-tabs");
            if (ImGui.TabItemButton((tab == "client" ? "*" : "") + " client settings"))
            {
                tab = "client";
            }
            if (ImGui.TabItemButton((tab == "server" ? "*" : "") + " server settings"))
            {
                tab = "server";
            }
            ImGui.EndTabBar();
            if (tab == "client")
            {
                ClientSettings(settings);
            }
            if (tab == "server")
            {
                ServerEdit(id);
            }
            return;
        }
        ClientSettings(settings);
    }
    /// <summary>
    /// Each control copies the current value into a local, lets ImGui edit it by ref, then writes
    /// the local back whether or not it changed. Nothing is written to disk here.
    /// </summary>
    private void ClientSettings(ClientSettings settings)
    {
        if (toApply)
        {
            if (ImGui.Button("apply visual changes"))
            {
                parent.UpdateTextAndBlockInfo();
                toApply = false;
            }
        }

        bool showDirections           = settings.showDirections;
        ImGui.Checkbox("show directions (N, S, E, W)", ref showDirections);
        parent.settingsManager.clientSettings.showDirections = showDirections;

        bool showMoreDirections           = settings.showMoreDirections;
        ImGui.Checkbox("show more directions (NE, SE, SW, NW)", ref showMoreDirections);
        parent.settingsManager.clientSettings.showMoreDirections = showMoreDirections;

        bool showWaypoints            = settings.showWaypoints;
        ImGui.Checkbox("show waypoints", ref showWaypoints);
        parent.settingsManager.clientSettings.showWaypoints = showWaypoints;

        // Turning waypoints off clears the compass text at once, as the hotkey toggle does.
        if (!showWaypoints)
        {
            parent.text.Clear();
        }

        bool showCenterLine           = settings.showCenterLine;
        ImGui.Checkbox("show center line", ref showCenterLine);
        parent.settingsManager.clientSettings.showCenterLine = showCenterLine;

        bool showText                 = settings.showText;
        ImGui.Checkbox("show focused waypoint name / distance", ref showText);
        parent.settingsManager.clientSettings.showText = showText;

        bool hideCompass              = settings.hideCompass;
        ImGui.Checkbox("hide the whole compass", ref hideCompass);
        parent.settingsManager.clientSettings.hideCompass = hideCompass;

        if (hideCompass)
        {
            parent.text.Clear();
        }

        bool showUnpinned             = settings.showUnpinned;
        ImGui.Checkbox("also show unpinned waypoints", ref showUnpinned);
        parent.settingsManager.clientSettings.showUnpinned = showUnpinned;

        // The pinned override only matters when unpinned waypoints are shown and a distance cap
        // exists, so the checkbox is hidden otherwise; the stored value is kept meanwhile.
        if (settings.maxWpDistance > 0 && settings.showUnpinned)
        {
            bool pinnedAlwaysShow = settings.pinnedAlwaysShow;
            ImGui.Checkbox("always show pinned waypoints", ref pinnedAlwaysShow);
            parent.settingsManager.clientSettings.pinnedAlwaysShow = pinnedAlwaysShow;
        }

        if (parent.cartographerSupport.Enabled)
        {
            bool showSharedWpOwner    = settings.showSharedWpOwner;
            ImGui.Checkbox("(Cartographer) show owner of shared waypoint", ref showSharedWpOwner);
            parent.settingsManager.clientSettings.showSharedWpOwner = showSharedWpOwner;
        }

        ImGui.NewLine();

        string[] shadowColors          = ["black", "white"];
        string   shadowColor           = settings.waypointShadowColor;
        if (ImGui.BeginCombo("waypoint shadow color", shadowColor))
        {
            foreach (var color in shadowColors)
            {
                if (ImGui.Selectable(color)) shadowColor = color;
            }
            ImGui.EndCombo();
        }
        parent.settingsManager.clientSettings.waypointShadowColor = shadowColor;
        
        string[] backgrounds           = ["none", "simple", "solid"];
        string   background            = settings.backgroundTexture;
        if (ImGui.BeginCombo("background style", background))
        {
            foreach (var bg in backgrounds)
            {
                if (ImGui.Selectable(bg)) background = bg;
            }
            ImGui.EndCombo();
        }
        parent.settingsManager.clientSettings.backgroundTexture = background;
        
        if (settings.backgroundTexture == "solid")
        {
            float backgroundOpacity       = settings.backgroundOpacity;
            ImGui.SliderFloat("background opacity", ref backgroundOpacity, 0.2f, 0.8f);
            parent.settingsManager.clientSettings.backgroundOpacity = backgroundOpacity;
        }

        ImGui.NewLine();

        // The horizontal margin can reach half the current frame width: with a 1920-pixel frame
        // the slider runs from 0 to 960.
        int halfWidth                 = capi.Render.FrameWidth / 2;
        int horizontalMargin          = settings.horizontalMargin;
        ImGui.SliderInt("horizontal margin", ref horizontalMargin, 0, halfWidth);
        parent.settingsManager.clientSettings.horizontalMargin = horizontalMargin;

        
        int verticalOffset            = settings.verticalOffset;
        int verticalOffsetBefore      = verticalOffset;
        ImGui.SliderInt("top margin", ref verticalOffset, 0, 256);
        parent.settingsManager.clientSettings.verticalOffset = verticalOffset;

        // A top margin change does not apply immediately; it only arms the apply button, because
        // applying means repatching the block info HUD through Patcher.
        if (verticalOffset != verticalOffsetBefore)
        {
            toApply = true;
        }

        float textSize                = settings.textSize;
        float textSizeBefore          = textSize;
        ImGui.SliderFloat("text size", ref textSize, (float)GuiStyle.SmallFontSize, (float)GuiStyle.SubNormalFontSize);
        parent.settingsManager.clientSettings.textSize = textSize;
        
        // Unlike margin and icon size, text size is pushed to the compass text in the frame it
        // changes.
        if (textSize != textSizeBefore)
        {
            parent.text.SetTextSize(textSize);
        }
        
        float iconScale               = settings.iconScale;
        float iconScaleBefore         = iconScale;
        ImGui.SliderFloat("icon size", ref iconScale, 0.75f, 1.5f);
        parent.settingsManager.clientSettings.iconScale = iconScale;
        
        if (iconScale != iconScaleBefore)
        {
            toApply                       = true;
        }

        ImGui.NewLine();

        // The minimum is forced to at least 4 and, when a maximum above 4 is set, kept below it:
        // with a maximum of 10, typing 12 stores 9.
        int minWpDistance             = settings.minWpDistance;
        ImGui.InputInt("minimum waypoint distance", ref minWpDistance);
        if (minWpDistance < 4)
        {
            minWpDistance             = 4;
        }
        if (settings.maxWpDistance > 4 && minWpDistance >= settings.maxWpDistance)
        {
            minWpDistance             = settings.maxWpDistance - 1;
        }
        parent.settingsManager.clientSettings.minWpDistance = minWpDistance;
        
        int maxWpDistance             = settings.maxWpDistance;
        ImGui.InputInt("maximum waypoint distance", ref maxWpDistance);
        if (settings.showUnpinned && settings.pinnedAlwaysShow)
        {
            ImGui.Text("(only for unpinned waypoints)");
        }
        ImGui.Text("(leave at 0 for no maxium distance)");
        // These clamps make the input's step buttons jump over the disallowed values 1 to 9.
        // Stepping up from 0 gives 1, which becomes 10, and stepping down from 10 gives 9, which
        // becomes 0, meaning no maximum. Typed values from 1 to 8 also become 10, negatives become
        // 0, and anything over 256000 is capped.
        if (maxWpDistance >= 1 && maxWpDistance < 9)
        {
            maxWpDistance             = 10;
        }
        if (maxWpDistance == 9)
        {
            maxWpDistance             = 0;
        }
        if (maxWpDistance < 0)
        {
            maxWpDistance             = 0;
        }
        if (maxWpDistance > 256000)
        {
            maxWpDistance             = 256000;
        }
        // A non-zero maximum must exceed the minimum: with a minimum of 50, entering 30 stores 51.
        if (maxWpDistance > 0 && maxWpDistance <= settings.minWpDistance)
        {
            maxWpDistance             = settings.minWpDistance + 1;
        }
        parent.settingsManager.clientSettings.maxWpDistance = maxWpDistance;

        // These options appear only when Patcher found another mod patching the block info HUD.
        // Patcher and StartClientSide read them only during client start, so changes here act on
        // the next start.
        if (!parent.canPatchHud)
        {
            ImGui.NewLine();
            
            bool overrideHudCheck     = settings.overrideHudCheck;
            ImGui.Checkbox("bypass hud check", ref overrideHudCheck);
            parent.settingsManager.clientSettings.overrideHudCheck = overrideHudCheck;

            bool ignoreHudWarnings    = settings.ignoreHudWarnings;
            ImGui.Checkbox("ignore hud warnings", ref ignoreHudWarnings);
            parent.settingsManager.clientSettings.ignoreHudWarnings = ignoreHudWarnings;
        }
    }
    /// <summary>
    /// Edits change the local copy of the server settings, and each change sends the whole
    /// ServerSettings object to the server. The server checks the privilege, replaces its copy and
    /// broadcasts it to every client. Save and load only ask the server to write or reread its own
    /// file.
    /// </summary>
    private void ServerEdit(string id)
    {
        ServerSettings settings       = parent.settingsManager.serverSettings;

        if (ImGui.Button("save to file"))
        {
            ServerInternalCommand comm = new() { command = "save" };
            parent.clientChannel.SendPacket(comm);
        }
        ImGui.SameLine();
        if (ImGui.Button("load from file"))
        {
            ServerInternalCommand comm = new() { command = "load" };
            parent.clientChannel.SendPacket(comm);
        }

        HashSet<string> items = parent.settingsManager.serverSettings.requiredItems;

        ImGui.TextWrapped("");

        bool requiresItem             = settings.requiresItem;
        bool requiresItemCheck        = requiresItem;

        ImGui.Checkbox("requires item to show compass", ref requiresItem);

        // A packet is sent only when the checkbox actually changed, so the settings are not resent
        // every frame.
        if (requiresItemCheck != requiresItem)
        {
            parent.settingsManager.serverSettings.requiresItem = requiresItem;
            parent.SendServerSettings();
        }
        ImGui.TextWrapped("");
        ImGui.TextWrapped("required items");
        ImGui.BeginChild("scrolling");
        string toRemove = null;
        foreach (var item in items)
        {
            ImGui.TextWrapped(item);
            ImGui.SameLine();
            // Each row's button gets its own ImGui id; the item is removed after the loop, not
            // while the set is being enumerated.
            if (ImGui.Button("remove##" + item))
            {
                toRemove = item;
            }
            ImGui.Separator();
        }
        ImGui.EndChild();
        if (toRemove != null)
        {
            parent.settingsManager.serverSettings.requiredItems.Remove(toRemove);
            parent.SendServerSettings();
        }

        ImGui.InputTextWithHint("", "new item (code)", ref itemToAdd, 256);
        ImGui.SameLine();
        if (ImGui.Button("add item"))
        {
            // Whitespace-only input is ignored. Because the collection is a set, adding a code
            // that is already present changes nothing, but the settings are still sent.
            if (itemToAdd.Trim().Length > 0)
            {
                parent.settingsManager.serverSettings.requiredItems.Add(itemToAdd);
                parent.SendServerSettings();
                itemToAdd = "";
            }
        }
        ImGui.SameLine();
        if (ImGui.Button("add held"))
        {
            // Uses the active hotbar slot's code in the same domain:path form that CheckHeldItem
            // compares against.
            string truename = MinimalCompassModSystem.SlotItemTrueName(capi.World.Player.InventoryManager.ActiveHotbarSlot);
            parent.settingsManager.serverSettings.requiredItems.Add(truename);
            parent.SendServerSettings();
        }
        ImGui.TextWrapped("(use '.edi' to toggle displaying the item codes when hovering them on the inventory, they are in the 'modId:itemId' format)");
    }
}
