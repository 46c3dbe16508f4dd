// Stand-in for the engine's climate: the conditions at a position.
namespace Vintagestory.API.Common
{
    public enum EnumGetClimateMode { WorldGenValues, NowValues, ForSuppliedDateValues, ForSuppliedDate_TemperatureOnly, ForSuppliedDate_TemperatureRainfallOnly }

    public class ClimateCondition
    {
        /// <summary>°C</summary>
        public float Temperature;
        public float Rainfall;
        public float WorldgenRainfall;
        public float WorldGenTemperature;
        public float Fertility;
        public float ForestDensity;
    }
}
