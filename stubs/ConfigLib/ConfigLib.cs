// Stand-in for the ConfigLib settings mod. A mod's settings page is a client command, in two kinds:
// - described by its asset config/configlib.json ({ "file": "<config file>", "settings": ["Name", ...] }):
//   `.configlib <domain>` shows the page with the values in the file, `.configlib <domain> <setting> <value>`
//   changes one: ConfigLib writes the file and raises SettingChanged, which mods use to take the value live;
// - registered by the mod (RegisterCustomConfig) and drawn with ImGui each frame: `.configlib <page> [save|restore|defaults]`
//   draws one frame of the page, pressing the named button; `.configlib` alone lists these pages.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ImGuiNET;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ConfigLib
{
    public interface IConfig
    {
        string Domain { get; }
        string ConfigFile { get; }
        ISetting GetSetting(string code);
    }

    public interface ISetting
    {
        string YamlCode { get; }
        object Value { get; }

        /// <summary>Sets the field or property named after the setting on the given config object.</summary>
        void AssignSettingValue(object target);
    }

    public class Setting : ISetting
    {
        public Setting(string code, object value) { YamlCode = code; Value = value; }

        public string YamlCode { get; }
        public object Value { get; set; }

        public void AssignSettingValue(object target)
        {
            var type = target.GetType();
            var property = type.GetProperty(YamlCode, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property != null) { property.SetValue(target, Convert(Value, property.PropertyType)); return; }
            var field = type.GetField(YamlCode, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            field?.SetValue(target, Convert(Value, field.FieldType));
        }

        static object Convert(object value, Type type) => value is IConvertible ? System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture) : value;
    }

    public class Config : IConfig
    {
        readonly ICoreAPI api;
        public readonly List<string> SettingCodes;

        public Config(ICoreAPI api, string domain, string configFile, List<string> settingCodes)
        {
            this.api = api; Domain = domain; ConfigFile = configFile; SettingCodes = settingCodes;
        }

        public string Domain { get; }
        public string ConfigFile { get; }

        JObject Load() => api.LoadModConfig<JObject>(ConfigFile) ?? new JObject();

        public ISetting GetSetting(string code)
        {
            var name = SettingCodes.FirstOrDefault(c => string.Equals(c, code, StringComparison.OrdinalIgnoreCase));
            return name == null ? null : new Setting(name, Load()[name]?.ToObject<object>());
        }

        /// <summary>Writes the new value into the config file and returns the changed setting.</summary>
        public ISetting Set(string code, string text)
        {
            var name = SettingCodes.FirstOrDefault(c => string.Equals(c, code, StringComparison.OrdinalIgnoreCase));
            if (name == null) return null;
            var file = Load();
            var old = file[name];
            object value = old?.Type switch
            {
                JTokenType.Boolean => bool.Parse(text),
                JTokenType.Integer => long.Parse(text, CultureInfo.InvariantCulture),
                JTokenType.Float => double.Parse(text, CultureInfo.InvariantCulture),
                _ => text
            };
            file[name] = JToken.FromObject(value);
            api.StoreModConfig(file, ConfigFile);
            return new Setting(name, value);
        }
    }

    public class ControlButtons
    {
        public bool Save;
        public bool Restore;
        public bool Defaults;
        public bool Reload;
    }

    public class ConfigLibModSystem : ModSystem
    {
        readonly Dictionary<string, Config> configs = new();

        public event Action<string, IConfig, ISetting> SettingChanged;

        public override void AssetsLoaded(ICoreAPI api)
        {
            foreach (var asset in api.Assets.GetMany("config/configlib.json"))
            {
                var json = JObject.Parse(asset.ToText());
                configs[asset.Location.Domain] = new Config(api, asset.Location.Domain, (string)json["file"], json["settings"]?.ToObject<List<string>>() ?? new List<string>());
            }
        }

        readonly Dictionary<string, Action<string, ControlButtons>> pages = new Dictionary<string, Action<string, ControlButtons>>();
        static bool resolverSet;

        public IEnumerable<string> Domains => pages.Keys;

        public void RegisterCustomConfig(string domain, Action<string, ControlButtons> drawDelegate) => pages[domain] = drawDelegate;

        public override void StartClientSide(ICoreClientAPI api)
        {
            api.ChatCommands.Create("configlib")
                .WithDescription("Shows or changes a mod's settings, or draws one frame of a registered settings page")
                .WithArgs(api.ChatCommands.Parsers.OptionalAll("domain [setting value] | page [save|restore|defaults]"))
                .HandleWith(args =>
                {
                    var words = ((string)args[0] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (words.Count > 0 && configs.TryGetValue(words[0], out var config))
                    {
                        if (words.Count == 1)
                            return TextCommandResult.Success(string.Join("\n", config.SettingCodes.Select(c => c + ": " + config.GetSetting(c).Value)));
                        var setting = config.Set(words[1], string.Join(" ", words.Skip(2)));
                        if (setting == null) return TextCommandResult.Error("No setting " + words[1] + " for " + config.Domain);
                        SettingChanged?.Invoke(config.Domain, config, setting);
                        return TextCommandResult.Success(setting.YamlCode + " = " + setting.Value);
                    }
                    string button = words.Count > 0 && new[] { "save", "restore", "defaults" }.Contains(words[^1]) ? words[^1] : null;
                    if (button != null) words.RemoveAt(words.Count - 1);
                    var page = string.Join(" ", words);
                    if (!pages.TryGetValue(page, out var draw))
                        return words.Count > 0 && pages.Count == 0 ? TextCommandResult.Error("No settings page for " + page) : TextCommandResult.Success("Pages: " + string.Join(", ", pages.Keys));
                    var buttons = new ControlButtons { Save = button == "save", Restore = button == "restore", Defaults = button == "defaults" };
                    try
                    {
                        DrawFrame(page, draw, buttons);
                    }
                    catch (Exception e) when (e is DllNotFoundException || e is TypeInitializationException || e is EntryPointNotFoundException)
                    {
                        return TextCommandResult.Error("ImGui's native library (cimgui) is not available on this machine (" + RuntimeInformation.ProcessArchitecture + "): the page can't be drawn");
                    }
                    return TextCommandResult.Success("Drew page " + page);
                });
        }

        /// <summary>
        /// Creates a fresh ImGui context for each command, with a fixed 1280 by 720 display and the
        /// default font atlas built. It draws the page once and then destroys the context, so no
        /// window state or input carries over from one command to the next. ConfigLib instead draws
        /// its pages every frame in a window that stays open.
        /// </summary>
        static void DrawFrame(string page, Action<string, ControlButtons> draw, ControlButtons buttons)
        {
            SetResolver();
            var context = ImGui.CreateContext();
            try
            {
                var io = ImGui.GetIO();
                io.DisplaySize = new System.Numerics.Vector2(1280, 720);
                io.Fonts.AddFontDefault();
                io.Fonts.GetTexDataAsRGBA32(out IntPtr _, out int _, out int _);
                ImGui.NewFrame();
                ImGui.Begin(page);
                draw(page, buttons);
                ImGui.End();
                ImGui.Render();
            }
            finally
            {
                ImGui.DestroyContext(context);
            }
        }

        /// <summary>ImGui.NET's native library ships under runtimes/&lt;rid&gt;/native beside the assembly.</summary>
        static void SetResolver()
        {
            if (resolverSet) return;
            resolverSet = true;
            NativeLibrary.SetDllImportResolver(typeof(ImGui).Assembly, (name, assembly, path) =>
            {
                var dir = Path.GetDirectoryName(typeof(ImGui).Assembly.Location);
                var rid = (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux") + "-" + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
                var native = Directory.Exists(Path.Combine(dir, "runtimes", rid, "native")) ? Directory.GetFiles(Path.Combine(dir, "runtimes", rid, "native")).FirstOrDefault(f => Path.GetFileName(f).Contains(name)) : null;
                return native != null ? NativeLibrary.Load(native) : IntPtr.Zero;
            });
        }
    }
}

namespace ImGuiNET
{
    /// <summary>ImGui calls newer than the ImGui.NET package served here, which ConfigLib's own ImGui offers the mods.</summary>
    public static class ImGuiNewerCalls
    {
        extension(ImGui)
        {
            /// <summary>A tooltip for the last item, shown while it is hovered.</summary>
            public static void SetItemTooltip(string text)
            {
                // Shows the tooltip as soon as the item is hovered. ImGui's own SetItemTooltip
                // tests hovering with its tooltip flags, which by default wait a short delay with
                // the mouse held still.
                if (ImGui.IsItemHovered()) ImGui.SetTooltip(text);
            }
        }
    }
}
