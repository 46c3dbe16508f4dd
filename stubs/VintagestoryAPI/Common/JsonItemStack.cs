// Stand-in for the engine's JsonItemStack: a stack as written in JSON assets (recipes, drops), resolved against a world.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public class JsonItemStack
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public int StackSize = 1;
        [JsonConverter(typeof(JsonObjectConverter))]
        public JsonObject Attributes;
        [JsonIgnore]
        public ItemStack ResolvedItemstack;

        /// <summary>Finds the block or item of this code in the world; false when there is none.</summary>
        public bool Resolve(IWorldAccessor resolver, string sourceForErrorLogging = null, bool printWarningOnError = true)
        {
            if (Type == EnumItemClass.Block)
            {
                var block = resolver.GetBlock(Code);
                ResolvedItemstack = block == null ? null : new ItemStack(block, StackSize);
            }
            else
            {
                var item = resolver.GetItem(Code);
                ResolvedItemstack = item == null ? null : new ItemStack(item, StackSize);
            }
            if (ResolvedItemstack == null && printWarningOnError) resolver.Logger.Warning("{0}: cannot resolve {1} {2}", sourceForErrorLogging, Type, Code);
            return ResolvedItemstack != null;
        }
    }

    /// <summary>Reads a JSON value into a JsonObject (null stays null) and writes it back.</summary>
    public class JsonObjectConverter : JsonConverter<JsonObject>
    {
        public override JsonObject ReadJson(JsonReader reader, Type objectType, JsonObject existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var token = JToken.ReadFrom(reader);
            return token.Type == JTokenType.Null ? null : new JsonObject(token);
        }

        public override void WriteJson(JsonWriter writer, JsonObject value, JsonSerializer serializer)
            => (value?.Token ?? JValue.CreateNull()).WriteTo(writer);
    }
}
