// Stand-in for the engine's save game: world data and player mod data by key, kept in the data
// folder (savegame.json) so a restart with the same folder finds them again.
using Newtonsoft.Json;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace Host
{
    public class SaveGameData : ISaveGame
    {
        public Dictionary<string, byte[]> Data = new();
        public Dictionary<string, Dictionary<string, byte[]>> PlayerModdata = new();
        public Dictionary<string, Dictionary<string, object>> PlayerAttributes = new();
        public string SavegameIdentifier = Guid.NewGuid().ToString();

        /// <summary>Keeps the plain values of a player entity's watched attributes, as the saved player entity does.</summary>
        public void KeepPlayerAttributes(string playerUid, ITreeAttribute tree)
            => PlayerAttributes[playerUid] = tree.Where(p => p.Value?.GetValue() is string or int or long or float or double or bool)
                .ToDictionary(p => p.Key, p => p.Value.GetValue());

        public void RestorePlayerAttributes(string playerUid, ITreeAttribute tree)
        {
            foreach (var (key, value) in PlayerAttributes.GetValueOrDefault(playerUid) ?? new())
            {
                switch (value)
                {
                    case string s: tree.SetString(key, s); break;
                    case bool b: tree.SetBool(key, b); break;
                    case long or int: tree.SetLong(key, Convert.ToInt64(value)); break;
                    default: tree.SetDouble(key, Convert.ToDouble(value)); break;
                }
            }
        }

        public byte[] GetData(string name) => Data.GetValueOrDefault(name);
        public void StoreData(string name, byte[] value) => Data[name] = value;

        public Dictionary<string, byte[]> ModdataOf(string playerUid)
        {
            if (!PlayerModdata.TryGetValue(playerUid, out var data)) PlayerModdata[playerUid] = data = new();
            return data;
        }

        static string FileIn(string dataPath) => Path.Combine(dataPath, "savegame.json");

        public static SaveGameData Load(string dataPath)
        {
            var file = FileIn(dataPath);
            return File.Exists(file) ? JsonConvert.DeserializeObject<SaveGameData>(File.ReadAllText(file)) : new SaveGameData();
        }

        public void Write(string dataPath) => File.WriteAllText(FileIn(dataPath), JsonConvert.SerializeObject(this));
    }

    public class ServerConfig : IServerConfig
    {
        public bool AllowPvP { get; set; } = true;
    }

    public partial class GameHost
    {
        SaveGameData save;
        public SaveGameData Save => save ??= SaveGameData.Load(DataPath);
    }

    public partial class Player
    {
        public byte[] GetModdata(string key) => host.Save.ModdataOf(PlayerUID).GetValueOrDefault(key);
        public void SetModdata(string key, byte[] data) => host.Save.ModdataOf(PlayerUID)[key] = data;
        public void RemoveModdata(string key) => host.Save.ModdataOf(PlayerUID).Remove(key);
        public Vintagestory.API.Common.EntitySelection CurrentEntitySelection { get; set; }
    }
}
