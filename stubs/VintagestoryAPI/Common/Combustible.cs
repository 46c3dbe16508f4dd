// Stand-in for the engine's combustible properties and JSON item stacks: what an item smelts, bakes or burns into.
using Newtonsoft.Json;

namespace Vintagestory.API.Common
{
    public enum EnumSmeltType { Smelt, Fire, Bake, Cook, Convert }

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
