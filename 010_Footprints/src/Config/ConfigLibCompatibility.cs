/*
 * Adds two ConfigLib pages, one for the server settings and one for the client settings, and draws
 * them with ImGui. ConfigLib calls each page's callback with the pressed control buttons. The
 * callback first handles Save, Restore and Defaults, then redraws every widget from the current
 * Core settings object and writes each widget's value straight back into it. Server settings are
 * saved by sending them as JSON to the server, while client settings are written to the local
 * file. Selection indexes and add-box text live on the instance between frames, and both pages
 * share the materials pair.
 */
using System.Collections.Generic;
using System.Linq;
using ConfigLib;
using Footprints.src.behaviors.server;
using Footprints.src.configs;
using ImGuiNET;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace Footprints.src.Config;

public class ConfigLibCompatibility
{
  /// <summary>
  /// Localisation key prefixes: a setting's label key is this prefix plus the property name, and
  /// its tooltip key is the hint prefix plus the same name.
  /// </summary>
  private const string settingPrefix = "footprints:Config.Setting.";
  private const string hintPrefix = "footprints:Config.Hint.";
  /// <summary>
  /// List box selections and add-box text kept across frames and passed by ref to DrawWhitelist.
  /// </summary>
  private int selectedMaterial = 0;
  private int selectedAnimal = 0;
  private string materialToAdd = "";
  private string animalToAdd = "";

  public ConfigLibCompatibility(ICoreAPI api)
  {
    // The lambdas capture api, so each page's callback gets it without storing it on the instance.
    api.ModLoader.GetModSystem<ConfigLibModSystem>(true).RegisterCustomConfig(Lang.Get("footprints:footprints-server"), (id, buttons) => EditConfigServer(id, buttons, api));
    api.ModLoader.GetModSystem<ConfigLibModSystem>(true).RegisterCustomConfig(Lang.Get("footprints:footprints-client"), (id, buttons) => EditConfigClient(id, buttons, api));
  }

  private void EditConfigServer(string id, ControlButtons buttons, ICoreAPI api)
  {
    // Save writes no file here. The whole server config goes to the server, which checks
    // privilege, stores it and rebroadcasts it in ClientServerConfigSync.OnServerReceivedConfig.
    if (buttons.Save)
    {
      ClientServerConfigSync.NetworkApiConfigClientServerSync configPacket = new()
      {
        ConfigData = JsonConvert.SerializeObject(Core.ConfigServer)
      };

      // Uses the stored client channel once it is set, otherwise fetches the channel by name from
      // the client API.
      if (ClientServerConfigSync.clientChannel != null)
      {
        ClientServerConfigSync.clientChannel.SendPacket(configPacket);
      }
      else
      {
        ((ICoreClientAPI)api).Network.GetChannel(ClientServerConfigSync.Channel).SendPacket(configPacket);
      }
    }

    if (buttons.Restore)
    {
      if (Core.OriginalConfigServer != null)
      {
        // The JSON round trip makes a separate copy. Later edits on the page change only the copy,
        // leaving the snapshot from the server untouched for the next Restore.
        ConfigServer? restoredConfig = JsonConvert.DeserializeObject<ConfigServer>(JsonConvert.SerializeObject(Core.OriginalConfigServer));
        if (restoredConfig != null)
        {
          Core.ConfigServer = restoredConfig;
        }
      }
      else
      {
        // Without a snapshot from the server, this falls back to the local server file, which
        // ReadConfig also rewrites.
        Core.ConfigServer = ModConfig.ReadConfig<ConfigServer>(api, "Footprints-Server.json");
      }
    }

    if (buttons.Defaults)
    {
      // With no previous config, the two-argument constructor gives the initializer defaults at
      // the current version.
      Core.ConfigServer = new ConfigServer(api);
    }

    // The buttons are handled before drawing, so a button's result shows in the same frame.
    if (Core.ConfigServer != null)
    {
      BuildSettingsServer(Core.ConfigServer, id, api);
    }
  }

  private void EditConfigClient(string id, ControlButtons buttons, ICoreAPI api)
  {
    if (buttons.Save)
    {
      // The file is written from a migrated clone made by ModConfig, not from this object itself.
      ModConfig.WriteConfig(api, "Footprints-Client.json", Core.ConfigClient);
    }

    if (buttons.Restore)
    {
      // Reads the file back, discarding unsaved edits. A missing or unreadable file is replaced
      // with defaults.
      Core.ConfigClient = ModConfig.ReadConfig<ConfigClient>(api, "Footprints-Client.json");
    }

    if (buttons.Defaults)
    {
      Core.ConfigClient = new ConfigClient(api);
    }

    if (Core.ConfigClient != null)
    {
      BuildSettingsClient(Core.ConfigClient, id);
    }
  }

  private void BuildSettingsServer(ConfigServer config, string id, ICoreAPI api)
  {
    ImGui.Indent();
    config.AffectPlayer = OnCheckBox(id, config.AffectPlayer, nameof(config.AffectPlayer));
    config.AffectAnimals = OnCheckBox(id, config.AffectAnimals, nameof(config.AffectAnimals));
    ImGui.Unindent();
    // The two top settings are always drawn; the rest only while this header is expanded.
    if (ImGui.CollapsingHeader(Lang.Get($"{settingPrefix}Tab.PartialControlled")))
    {
      ImGui.Indent();
      config.BroadcastServerConfigs = OnCheckBox(id, config.BroadcastServerConfigs, nameof(config.BroadcastServerConfigs));
      config.PlayerFootprintLifespan = OnInputInt(id, config.PlayerFootprintLifespan, nameof(config.PlayerFootprintLifespan));
      config.AnimalFootprintLifespan = OnInputInt(id, config.AnimalFootprintLifespan, nameof(config.AnimalFootprintLifespan));
      DrawWhitelist(id, "Materials", "SurfaceMaterials", hintPrefix, settingPrefix, "Block Code", ref selectedMaterial, ref materialToAdd, config.SurfaceMaterials);
      // On the server side, the current values go out to all clients each time this section is
      // drawn open, not only on Save.
      if (api.Side == EnumAppSide.Server)
      {
        PlayerFootprintsSync.serverChannel.BroadcastPacket(new PlayerFootprintsSync.NetworkApiConfigAffectPlayerMsg()
        {
          value = config.AffectPlayer
        });
        ServerConfigsSync.serverChannel.BroadcastPacket(new ServerConfigsSync.NetworkApiConfigServerSync()
        {
          BroadcastServerConfigs = config.BroadcastServerConfigs,
          PlayerFootprintLifespan = config.PlayerFootprintLifespan,
          AnimalFootprintLifespan = config.AnimalFootprintLifespan,
          SurfaceMaterials = config.SurfaceMaterials
        });
      }
      ImGui.Unindent();
    }
  }

  /// <summary>
  /// Each property is reassigned every frame from its widget, so an edit takes effect in
  /// Core.ConfigClient at once, before any Save.
  /// </summary>
  private void BuildSettingsClient(ConfigClient config, string id)
  {
    ImGui.Indent();
    config.FootprintEffect = OnCheckBox(id, config.FootprintEffect, nameof(config.FootprintEffect));
    config.DebugLogging = OnCheckBox(id, config.DebugLogging, nameof(config.DebugLogging));
    config.AcceptServerConfig = OnCheckBox(id, config.AcceptServerConfig, nameof(config.AcceptServerConfig));
    ImGui.Unindent();
    if (ImGui.CollapsingHeader(Lang.Get($"{settingPrefix}Tab.Rendering")))
    {
      ImGui.Indent();
      config.LowResolution = OnCheckBox(id, config.LowResolution, nameof(config.LowResolution));
      config.FootprintOpacity = OnInputFloat(id, config.FootprintOpacity, nameof(config.FootprintOpacity));
      config.RenderDistance = OnInputInt(id, config.RenderDistance, nameof(config.RenderDistance));
      config.MaxFootprints = OnInputInt(id, config.MaxFootprints, nameof(config.MaxFootprints));
      config.MaxVisibleFootprints = OnInputInt(id, config.MaxVisibleFootprints, nameof(config.MaxVisibleFootprints));
      config.MinimalDistance = OnInputFloat(id, config.MinimalDistance, nameof(config.MinimalDistance));
      config.RequireSneaking = OnCheckBox(id, config.RequireSneaking, nameof(config.RequireSneaking));
      config.SneakFadeInSpeed = OnInputFloat(id, config.SneakFadeInSpeed, nameof(config.SneakFadeInSpeed));
      config.SneakFadeOutSpeed = OnInputFloat(id, config.SneakFadeOutSpeed, nameof(config.SneakFadeOutSpeed));
      ImGui.Unindent();
    }
    if (ImGui.CollapsingHeader(Lang.Get($"{settingPrefix}Tab.Players")))
    {
      ImGui.Indent();
      config.TogglePlayers = OnCheckBox(id, config.TogglePlayers, nameof(config.TogglePlayers));
      config.ToggleWhenSneaking = OnCheckBox(id, config.ToggleWhenSneaking, nameof(config.ToggleWhenSneaking));
      config.PlayerFootprintLifespan = OnInputInt(id, config.PlayerFootprintLifespan, nameof(config.PlayerFootprintLifespan));
      config.CustomPlayerPrints = OnCheckBox(id, config.CustomPlayerPrints, nameof(config.CustomPlayerPrints));
      config.CustomPlayerTextureWidth = OnInputInt(id, config.CustomPlayerTextureWidth, nameof(config.CustomPlayerTextureWidth));
      config.CustomPlayerTextureHeight = OnInputInt(id, config.CustomPlayerTextureHeight, nameof(config.CustomPlayerTextureHeight));
      ImGui.Unindent();
    }
    if (ImGui.CollapsingHeader(Lang.Get($"{settingPrefix}Tab.Lores")))
    {
      ImGui.Indent();
      config.ToggleLoreMonster = OnCheckBox(id, config.ToggleLoreMonster, nameof(config.ToggleLoreMonster));
      ImGui.Unindent();
    }
    if (ImGui.CollapsingHeader(Lang.Get($"{settingPrefix}Tab.Animals")))
    {
      ImGui.Indent();
      config.ToggleAnimals = OnCheckBox(id, config.ToggleAnimals, nameof(config.ToggleAnimals));
      config.ToggleDomesticated = OnCheckBox(id, config.ToggleDomesticated, nameof(config.ToggleDomesticated));
      config.BabySize = OnCheckBox(id, config.BabySize, nameof(config.BabySize));
      config.AnimalFootprintLifespan = OnInputInt(id, config.AnimalFootprintLifespan, nameof(config.AnimalFootprintLifespan));
      config.MinimalStepDistance = OnInputFloat(id, config.MinimalStepDistance, nameof(config.MinimalStepDistance));
      ImGui.Unindent();
    }
    if (ImGui.CollapsingHeader(Lang.Get($"{settingPrefix}Tab.Extras")))
    {
      ImGui.Indent();
      DrawWhitelist(id, "Materials", "SurfaceMaterials", hintPrefix, settingPrefix, "Block Code", ref selectedMaterial, ref materialToAdd, config.SurfaceMaterials);
      ImGui.Unindent();
      ImGui.Separator();
      // The animal whitelist below is drawn whether or not this toggle is on.
      config.ToggleAnimalsWhitelist = OnCheckBox(id, config.ToggleAnimalsWhitelist, nameof(config.ToggleAnimalsWhitelist));

      ImGui.Indent();
      DrawWhitelist(id, "Animals", "AnimalsWhitelist", hintPrefix, settingPrefix, "Entity Code", ref selectedAnimal, ref animalToAdd, config.AnimalsWhitelist);
      ImGui.Unindent();
    }
  }

  private static bool OnCheckBox(string id, bool value, string name)
  {
    bool result = value;
    // ImGui hides text after ## but uses it in the widget ID, so the name and page id keep widgets
    // distinct even when two labels translate alike.
    ImGui.Checkbox($"{Lang.Get($"{settingPrefix}{name}")}##{name}-{id}", ref result);
    ImGui.SetItemTooltip(Lang.Get($"{hintPrefix}{name}"));
    // ImGui changes result only on the frame the box is clicked; otherwise the input value comes
    // back.
    return result;
  }

  private static int OnInputInt(string id, int value, string name, int minValue = 0)
  {
    int result = value;
    // The buttons step by 1, or by 10 with the fast step.
    ImGui.InputInt($"{Lang.Get($"{settingPrefix}{name}")}##{name}-{id}", ref result, 1, 10);
    ImGui.SetItemTooltip(Lang.Get($"{hintPrefix}{name}"));
    // Only the lower end is clamped: typing -5 with the default minimum returns 0, and no upper
    // limit applies.
    return result >= minValue ? result : minValue;
  }

  private static float OnInputFloat(string id, float value, string name, float minValue = 0f)
  {
    float result = value;
    // The buttons step by 0.01, or by 1 with the fast step.
    ImGui.InputFloat($"{Lang.Get($"{settingPrefix}{name}")}##{name}-{id}", ref result, 0.01f, 1f);
    ImGui.SetItemTooltip(Lang.Get($"{hintPrefix}{name}"));
    return result >= minValue ? result : minValue;
  }

  private static IEnumerable<string> OnInputTextMultiline(string id, IEnumerable<string> values, string name)
  {
    // Joins entries one per line, so [a, b] becomes "a\nb". The empty case is handled first
    // because Aggregate without a seed throws on an empty sequence.
    string valuesString = values.Any() ? values.Aggregate((first, second) => first + "\n" + second) : "";
    ImGui.InputTextMultiline($"{Lang.Get($"{settingPrefix}{name}")}##{name}-{id}", ref valuesString, 256, new(0, 0));
    // Blank lines are dropped, so "a\n\nb" gives [a, b]. Lines are neither trimmed nor
    // de-duplicated.
    return valuesString.Split('\n', System.StringSplitOptions.RemoveEmptyEntries).AsEnumerable();
  }

  private static void DrawWhitelist(string id, string suffix, string label, string hintPrefix, string settingPrefix, string inputHint, ref int selectedIndex, ref string itemToAdd, List<string> list)
  {
    ImGui.Indent();

    // Add stays disabled while the box is empty or holds an entry already listed, so a duplicate
    // cannot be added here. The text is not cleared after adding, so the button turns disabled
    // right after use.
    bool disabled = (itemToAdd == "" || list.Contains(itemToAdd));
    if (disabled)
      ImGui.BeginDisabled();
    if (ImGui.Button(Lang.Get($"footprints:Add{suffix}")))
    {
      list.Add(itemToAdd);
      // Selects the entry just added, which is the last one.
      selectedIndex = list.IndexOf(itemToAdd);
    }
    if (disabled)
      ImGui.EndDisabled();

    ImGui.SameLine();

    // Remove is disabled at one item, so the list is never emptied here. selectedIndex may point
    // past the end (both pages share the materials selection, and Defaults or Restore can shorten
    // the list); Remove then takes the last item.
    bool removeDisabled = (list.Count <= 1);
    if (removeDisabled)
      ImGui.BeginDisabled();
    if (ImGui.Button(Lang.Get($"footprints:Remove{suffix}")))
    {
      if (selectedIndex >= list.Count)
      {
        selectedIndex = list.Count - 1;
      }
      string itemToRemove = list.ElementAt(selectedIndex);
      list.Remove(itemToRemove);
      if (selectedIndex >= list.Count)
      {
        selectedIndex = list.Count - 1;
      }
    }
    if (removeDisabled)
      ImGui.EndDisabled();

    ImGui.SameLine();
    // The hidden label, built from page id and suffix, keeps the input boxes distinct. Input is
    // limited to 512.
    ImGui.InputTextWithHint($"##{id}{suffix}", Lang.Get(inputHint), ref itemToAdd, 512);
    ImGui.SameLine();
    ImGui.Text("(?)");
    ImGui.SetItemTooltip(Lang.Get($"{hintPrefix}{label}"));

    // The array is taken after the buttons ran, so an add or remove shows in this same frame.
    string[] items = [.. list];
    // A click in the list box writes the new index into selectedIndex, which Remove reads on a
    // later frame.
    ImGui.ListBox(Lang.Get($"{settingPrefix}{label}"), ref selectedIndex, items, items.Length);

    ImGui.Unindent();
  }
}
