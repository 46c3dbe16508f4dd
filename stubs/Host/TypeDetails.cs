// Stand-in for more of the engine's type loader: variant groups, the block and item properties the
// mods read (solid sides, matter state, replaceability, tool) and entity types from entities/ JSON.
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace Host
{
    public static partial class TypeLoader
    {
        /// <summary>One type per combination of the "variantgroups" states, its code extended by each state in turn.</summary>
        static IEnumerable<JObject> Variants(JObject json)
        {
            var combos = new List<List<(string group, string state)>> { new() };
            // Every group multiplies with the groups before it, so this stub always builds the
            // full cross product; the engine also honours other combine modes and allowed or
            // skipped variant lists.
            foreach (var group in json["variantgroups"] as JArray ?? new JArray())
                combos = combos.SelectMany(c => group["states"].Select(s => c.Append(((string)group["code"], (string)s)).ToList())).ToList();
            foreach (var combo in combos)
            {
                var copy = (JObject)json.DeepClone();
                copy["code"] = (string)json["code"] + string.Concat(combo.Select(c => "-" + c.state));
                var variant = json["variant"] as JObject ?? new JObject();
                foreach (var (group, state) in combo) variant[group] = state;
                copy["variant"] = variant.DeepClone();
                yield return copy;
            }
        }

        static void ReadDetails(CollectibleObject obj, JObject json)
        {
            if (json["tool"] != null) obj.Tool = Enum.Parse<EnumTool>((string)json["tool"], true);
            obj.Durability = (int?)json["durability"] ?? 0;
            if (obj.CombustibleProps == null && json["combustibleProps"] is JObject burning) obj.CombustibleProps = new CombustibleProperties
            {
                BurnDuration = (float?)burning["burnDuration"] ?? 0, BurnTemperature = (int?)burning["burnTemperature"] ?? 0,
                MeltingPoint = (int?)burning["meltingPoint"] ?? 0, RequiresContainer = (bool?)burning["requiresContainer"] ?? true, SmeltedRatio = (int?)burning["smeltedRatio"] ?? 1,
                SmeltedStack = burning["smeltedStack"] is JObject smelted
                    ? new JsonItemStack { Type = Enum.Parse<EnumItemClass>((string)smelted["type"] ?? "item", true), Code = AssetLocation.Create((string)smelted["code"]), StackSize = (int?)smelted["stacksize"] ?? 1 }
                    : null
            };
            if (obj is not Block block) return;
            // Only the "all" key is read in this stub; the engine also accepts keys for single
            // faces and for groups of faces.
            if (json["sideSolid"]?["all"] != null) Array.Fill(block.SideSolid, (bool)json["sideSolid"]["all"]);
            if (json["matterState"] != null) block.MatterState = Enum.Parse<EnumMatterState>((string)json["matterState"], true);
        }

        static void LoadEntityTypes(CoreApi api)
        {
            foreach (var asset in api.AssetsImpl.GetMany("entities/"))
            {
                var json = JObject.Parse(asset.ToText());
                api.WorldImpl.EntityTypes.Add(new EntityProperties
                {
                    Code = AssetLocation.Create((string)json["code"], asset.Location.Domain),
                    Class = (string)json["class"],
                    Attributes = new JsonObject(json["attributes"]),
                    BehaviorsJson = (json["behaviors"] as JArray ?? new JArray()).Select(b => new JsonObject(b)).ToArray()
                });
            }
        }
    }
}
