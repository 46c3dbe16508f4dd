// Stand-in for the engine's reading of a type's properties from its JSON: where a block or item may be
// stored, and a block's matter state (liquids and gases have no collision boxes) and sounds.
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace Host
{
    public static class BlockProperties
    {
        public static void Read(Block block, JObject json)
        {
            if (Enum.TryParse<EnumMatterState>((string)json["matterState"], true, out var state)) block.MatterState = state;
            if (block.MatterState != EnumMatterState.Solid) block.CollisionBoxes = null;
            var sounds = json["sounds"] as JObject;
            if (sounds == null) return;
            block.Sounds.Walk = Sound(sounds["walk"], block);
            block.Sounds.Place = Sound(sounds["place"], block);
            block.Sounds.Break = Sound(sounds["break"], block);
            block.Sounds.Hit = Sound(sounds["hit"], block);
        }

        public static void ReadCollectible(CollectibleObject obj, JObject json)
        {
            if (json["storageFlags"] is JToken flags) obj.StorageFlags = flags.Type == JTokenType.Integer ? (EnumItemStorageFlags)(int)flags : Enum.Parse<EnumItemStorageFlags>((string)flags, true);
        }

        static AssetLocation Sound(JToken code, Block block) => code == null ? null : AssetLocation.Create((string)code, block.Code.Domain);
    }
}
