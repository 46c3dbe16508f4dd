// Stand-in for the engine's climate readings at a position.
namespace Vintagestory.API.Common
{
    public enum EnumGetClimateMode { WorldGenValues, NowValues, ForSuppliedDateValues, ForSuppliedDate_TemperatureOnly, ForSuppliedDate_TemperatureRainfallOnly }

    public class ClimateCondition
    {
        public float Temperature;
        public float WorldGenTemperature;
        public float Rainfall;
        public float WorldgenRainfall;
        public float Fertility;
        public float ForestDensity;
    }
}
