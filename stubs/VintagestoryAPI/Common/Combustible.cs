// Stand-in for the engine's combustible properties and JSON item stacks: what an item smelts, bakes or burns into.
using Newtonsoft.Json;

namespace Vintagestory.API.Common
{
    public enum EnumSmeltType { Smelt, Fire, Bake, Cook, Convert }

    /// <summary>A stack named in JSON by type and code, resolved to an item stack of a world.</summary>
    public class JsonItemStack
    {
        public EnumItemClass Type;
        [JsonIgnore] public AssetLocation Code;
        public int StackSize = 1;
        [JsonIgnore] public ItemStack ResolvedItemstack;

        [JsonProperty("code")]
        string CodeText { get => Code?.ToString(); set => Code = value == null ? null : new AssetLocation(value); }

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

    public class CombustibleProperties
    {
        public int BurnTemperature;
        public float BurnDuration;
        public int HeatResistance = 500;
        public int MeltingPoint;
        public float MeltingDuration;
        public int SmeltedRatio = 1;
        public EnumSmeltType SmeltingType;
        public JsonItemStack SmeltedStack;
        public bool RequiresContainer = true;
        public int MaxTemperature;
    }
}
