// Stand-in for the ConfigLib settings mod: its settings page is a client command. A mod's page is
// described by its asset config/configlib.json ({ "file": "<config file>", "settings": ["Name", ...] });
// `.configlib <domain>` shows the page with the values in the file, `.configlib <domain> <setting> <value>`
// changes one: ConfigLib writes the file and raises SettingChanged, which mods use to take the value live.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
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

    public class ConfigLibModSystem : ModSystem
    {
        readonly Dictionary<string, Config> configs = new();

        public event Action<string, IConfig, ISetting> SettingChanged;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public override void AssetsLoaded(ICoreAPI api)
        {
            foreach (var asset in api.Assets.GetMany("config/configlib.json"))
            {
                var json = JObject.Parse(asset.ToText());
                configs[asset.Location.Domain] = new Config(api, asset.Location.Domain, (string)json["file"], json["settings"]?.ToObject<List<string>>() ?? new List<string>());
            }
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            var parsers = api.ChatCommands.Parsers;
            api.ChatCommands.Create("configlib")
                .WithDescription("Shows or changes a mod's settings")
                .WithArgs(parsers.Word("domain"), parsers.OptionalWord("setting"), parsers.OptionalAll("value"))
                .HandleWith(args =>
                {
                    if (!configs.TryGetValue((string)args[0], out var config)) return TextCommandResult.Error("No settings page for " + args[0]);
                    if (args[1] is not string code)
                        return TextCommandResult.Success(string.Join("\n", config.SettingCodes.Select(c => c + ": " + config.GetSetting(c).Value)));
                    var setting = config.Set(code, (string)args[2] ?? "");
                    if (setting == null) return TextCommandResult.Error("No setting " + code + " for " + config.Domain);
                    SettingChanged?.Invoke(config.Domain, config, setting);
                    return TextCommandResult.Success(setting.YamlCode + " = " + setting.Value);
                });
        }
    }
}
