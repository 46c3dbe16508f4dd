// Stand-in for the engine's climate, light and map region data read at a position.
using Vintagestory.API.Datastructures;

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

        public ClimateCondition Clone() => (ClimateCondition)MemberwiseClone();
    }

    public enum EnumLightLevelType { OnlyBlockLight, OnlySunLight, MaxLight, MaxTimeOfDayLight, TimeOfDaySunLight, Sunbrightness }

    public interface IMapRegion
    {
        IntDataMap2D ForestMap { get; set; }
    }
}

namespace Vintagestory.API.Datastructures
{
    /// <summary>A square map of values with a padding border, read by normalized position.</summary>
    public class IntDataMap2D
    {
        public int[] Data = new int[0];
        public int Size;
        public int TopLeftPadding;
        public int BottomRightPadding;

        public int InnerSize => Size - TopLeftPadding - BottomRightPadding;

        public int GetInt(int x, int z) => Data[z * Size + x];

        /// <summary>Each color channel lerped bilinearly between the four values around the position.</summary>
        public int GetUnpaddedColorLerpedForNormalizedPos(float x, float z)
        {
            float fx = x * InnerSize, fz = z * InnerSize;
            int x0 = (int)fx, z0 = (int)fz;
            float dx = fx - x0, dz = fz - z0;
            int Get(int ix, int iz) => GetInt(System.Math.Min(Size - 1, ix + TopLeftPadding), System.Math.Min(Size - 1, iz + TopLeftPadding));
            int result = 0;
            for (int shift = 0; shift <= 24; shift += 8)
            {
                float top = (Get(x0, z0) >> shift & 0xff) * (1 - dx) + (Get(x0 + 1, z0) >> shift & 0xff) * dx;
                float bottom = (Get(x0, z0 + 1) >> shift & 0xff) * (1 - dx) + (Get(x0 + 1, z0 + 1) >> shift & 0xff) * dx;
                result |= ((int)(top * (1 - dz) + bottom * dz) & 0xff) << shift;
            }
            return result;
        }
    }
}
