// Stand-in for the engine's save game: world data and player mod data by key, the world's placed blocks
// with their block entities' trees, chunk mod data and the calendar, kept in the data folder (savegame.json)
// so a restart with the same folder finds them again.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Host
{
    public class SaveGameData : ISaveGame
    {
        public Dictionary<string, byte[]> Data = new();
        public Dictionary<string, Dictionary<string, byte[]>> PlayerModdata = new();
        public Dictionary<string, Dictionary<string, object>> PlayerAttributes = new();
        public string SavegameIdentifier = Guid.NewGuid().ToString();
        /// <summary>Each placed block by code, with its block entity's tree; chunk mod data by chunk ("x,y,z"); the calendar's hours.</summary>
        public List<SavedBlock> Blocks = new();
        public Dictionary<string, Dictionary<string, byte[]>> ChunkModdata = new();
        public double? TotalHours;

        public class SavedBlock
        {
            public int X, Y, Z;
            public string Code;
            public JObject Tree;
        }

        /// <summary>Keeps the server world: its blocks, each block entity's tree as the block entity writes it, and the chunks' mod data.</summary>
        public void KeepWorld(GameWorld world, double totalHours)
        {
            Blocks = world.AllBlocks.Select(b =>
            {
                var be = world.GetBlockEntity(b.pos);
                var tree = new TreeAttribute();
                be?.ToTreeAttributes(tree);
                return new SavedBlock { X = b.pos.X, Y = b.pos.Y, Z = b.pos.Z, Code = b.block.Code.ToString(), Tree = be == null ? null : (JObject)ToJson(tree)[1] };
            }).ToList();
            ChunkModdata = world.Chunks.Where(c => c.Value.ModData.Count > 0)
                .ToDictionary(c => c.Key.X + "," + c.Key.Y + "," + c.Key.Z, c => new Dictionary<string, byte[]>(c.Value.ModData));
            TotalHours = totalHours;
        }

        /// <summary>An attribute as [type, value]: a tree's value holds its attributes, a stack's its class, code, size and attributes.</summary>
        static JArray ToJson(IAttribute attribute) => attribute switch
        {
            ITreeAttribute tree => new JArray("tree", new JObject(tree.Select(p => new JProperty(p.Key, ToJson(p.Value))))),
            ItemstackAttribute { value: { Collectible: not null } stack } => new JArray("stack", new JObject(
                new JProperty("class", stack.Class.ToString()), new JProperty("code", stack.Collectible.Code.ToString()),
                new JProperty("size", stack.StackSize), new JProperty("attributes", ToJson(stack.Attributes)))),
            ItemstackAttribute => new JArray("stack", null),
            _ => new JArray(attribute.GetType().FullName, attribute.GetValue() == null ? JValue.CreateNull() : JToken.FromObject(attribute.GetValue()))
        };

        /// <summary>Reads an attribute back, its stacks resolved in the world by code.</summary>
        public static IAttribute FromJson(JArray json, IWorldAccessor world)
        {
            switch ((string)json[0])
            {
                case "tree":
                    var tree = new TreeAttribute();
                    foreach (var p in ((JObject)json[1]).Properties()) tree[p.Name] = FromJson((JArray)p.Value, world);
                    return tree;
                case "stack":
                    if (json[1] is not JObject s) return new ItemstackAttribute(null);
                    var code = new AssetLocation((string)s["code"]);
                    CollectibleObject collectible = (string)s["class"] == nameof(EnumItemClass.Block) ? world.GetBlock(code) : world.GetItem(code);
                    if (collectible == null) return new ItemstackAttribute(null);
                    return new ItemstackAttribute(new ItemStack(collectible, (int)s["size"]) { Attributes = (ITreeAttribute)FromJson((JArray)s["attributes"], world) });
                default:
                    var ctor = typeof(IAttribute).Assembly.GetType((string)json[0]).GetConstructors().First(c => c.GetParameters().Length == 1);
                    return (IAttribute)ctor.Invoke(new[] { json[1].ToObject(ctor.GetParameters()[0].ParameterType) });
            }
        }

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

        /// <summary>
        /// Brings the saved world back on the server: chunk mod data, every block, then each block entity read from its tree before it
        /// is initialized (it is not placed again). The client gets the chunks' mod data (as the game sends a chunk with its data), the
        /// blocks and block entity trees, then each chunk column loads (as "chunk load" does: the server's event, and the client's chunks
        /// newly loaded with their mod data).
        /// </summary>
        void RestoreWorld()
        {
            var world = Server.WorldImpl;
            var chunks = Save.ChunkModdata.Select(c => (at: c.Key.Split(',').Select(int.Parse).ToArray(), data: c.Value)).Select(c => (pos: new Vec3i(c.at[0], c.at[1], c.at[2]), c.data)).ToList();
            foreach (var (pos, data) in chunks)
                foreach (var (key, value) in data) world.GetWorldChunk(pos).ModData[key] = Client.WorldImpl.GetWorldChunk(pos).ModData[key] = value;
            var codes = world.BlockList.Where(b => b.Code != null).GroupBy(b => b.Code.ToString()).ToDictionary(g => g.Key, g => g.First());
            var placed = Save.Blocks.Where(b => codes.ContainsKey(b.Code)).Select(b => (pos: new BlockPos(b.X, b.Y, b.Z), block: codes[b.Code], b.Tree)).ToList();
            foreach (var (pos, block, _) in placed) world.LoadBlock(block.BlockId, pos);
            foreach (var (pos, block, tree) in placed)
                if (block.EntityClass != null && tree != null) world.SpawnBlockEntity(block.EntityClass, pos, null, (ITreeAttribute)SaveGameData.FromJson(new JArray("tree", tree), world));
            foreach (var (pos, block, _) in placed)
            {
                Client.WorldImpl.SetBlockFromServer(block.BlockId, pos);
                world.MarkBlockEntityDirty(pos);
            }
            var columns = chunks.Select(c => (c.pos.X, c.pos.Z)).Concat(placed.Select(b => (b.pos.X / GameWorld.ChunkSize, b.pos.Z / GameWorld.ChunkSize)));
            foreach (var (x, z) in columns.Distinct()) Chunk(true, new[] { x, z });
        }
    }

    public partial class GameWorld
    {
        /// <summary>Sets a saved block as it was, with no block event.</summary>
        public void LoadBlock(int blockId, BlockPos pos) => blocks[pos.Copy()] = blockId;
    }

    public partial class Player
    {
        public byte[] GetModdata(string key) => host.Save.ModdataOf(PlayerUID).GetValueOrDefault(key);
        public void SetModdata(string key, byte[] data) => host.Save.ModdataOf(PlayerUID)[key] = data;
        public void RemoveModdata(string key) => host.Save.ModdataOf(PlayerUID).Remove(key);
        public Vintagestory.API.Common.EntitySelection CurrentEntitySelection { get; set; }
    }
}
