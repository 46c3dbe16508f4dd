using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VSRoofing
{
    public enum AutoRoofType { Normal, Eave, Ridge }

    public enum AutoSlopeCornerType { None, Outer, Inner }

    /// <summary>Which block of a slope's run this is, from the top; cast to int it is a column of the offset table.</summary>
    public enum AutoSlopePlacement { Upper, Middle, Lower }

    public enum EaveVariant { None, Left, Right }

    /// <summary>Slope 1..5: 1 to 3 blocks long for one block of rise (3, 2, 1), or 2 to 3 blocks tall for one of run (4, 5).</summary>
    public struct AutoSlopeInfo
    {
        public int Slope;
        public AutoSlopePlacement Placement;
    }

    public struct AutoSlopeCornerInfo
    {
        public int Slope;
        public AutoSlopePlacement Placement;
        public string Direction;
        public EaveVariant SideEaveVariant;

        public static explicit operator AutoSlopeInfo(AutoSlopeCornerInfo info) => new AutoSlopeInfo { Slope = info.Slope, Placement = info.Placement };
    }

    public class AutoRoofShape
    {
        public AssetLocation Base;
        public int[] Rows;
        public int Columns;
    }

    public class AutoRoofMaterialTexture
    {
        public int Index;
        public string TextureCode;
    }

    public class AutoRoofMaterialVariantTextures
    {
        public int Index;
        public Dictionary<string, CompositeTexture> Textures;
    }

    /// <summary>A roof covering: the materials that make it, in order, and its textures.</summary>
    public class AutoRoofVariant
    {
        public string Key;
        public AutoRoofShape Shape;
        public string[] Materials;
        public string ColorTextureCode;
        public Dictionary<string, CompositeTexture> Textures;
        public Dictionary<string, AutoRoofMaterialTexture> TexturesFromMaterial;
        public Dictionary<string, AutoRoofMaterialVariantTextures> TexturesByMaterial;
    }

    /// <summary>The frame a roof block is built on before any material is added.</summary>
    public class AutoRoofFrame
    {
        public string Key;
        public AssetLocation Shape;
        public string ColorTextureCode;
        public Dictionary<string, CompositeTexture> Textures;
        public Dictionary<string, AutoRoofMaterialTexture> TexturesFromMaterial;
        public Dictionary<string, AutoRoofMaterialVariantTextures> TexturesByMaterial;
    }

    public class AutoRoofMaterialCollection
    {
        public ItemStack Primary;
    }

    public static class Utils
    {
        /// <summary>Values within epsilon of 0 become 0.</summary>
        public static float ZeroClamp(float value, float epsilon) => System.Math.Abs(value) < epsilon ? 0 : value;

        /// <summary>Values within epsilon of 0 or 1 become 0 or 1.</summary>
        public static float Snap01(float value, float epsilon) => System.Math.Abs(value) < epsilon ? 0 : System.Math.Abs(value - 1) < epsilon ? 1 : value;
    }
}
