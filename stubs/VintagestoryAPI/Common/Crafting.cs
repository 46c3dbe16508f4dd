// Stand-in for the engine's recipes, tool modes, and the material, draw and room-sealing kinds of blocks.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public interface IRecipeBase
    {
        AssetLocation Name { get; }
    }

    /// <summary>One choice of a tool's modes.</summary>
    public class SkillItem
    {
        public AssetLocation Code;
        public string Name;
        public string Description;
        public System.Action<Cairo.Context, int, int, float, float, double[]> RenderHandler;
        public override string ToString() => Name ?? Code?.ToString();

        /// <summary>
        /// The client API argument is ignored and nothing is drawn here; the handler only forwards
        /// its arguments to onDrawIcon, unlike the engine, which uses the client API to render the
        /// icon.
        /// </summary>
        public SkillItem WithIcon(Vintagestory.API.Client.ICoreClientAPI capi, Vintagestory.API.Client.DrawSkillIconDelegate onDrawIcon)
        {
            RenderHandler = (cr, x, y, w, h, color) => onDrawIcon(cr, x, y, w, h, color);
            return this;
        }
    }

    public enum EnumRetentionType { Heat, Sound }

    public enum EnumBlockMaterial { Air, Soil, Gravel, Sand, Wood, Leaves, Stone, Ore, Liquid, Snow, Ice, Metal, Mantle, Plant, Glass, Ceramic, Cloth, Lava, Brick, Fire, Meta, Other }

    public enum EnumDrawType { BlockLayer_1, BlockLayer_2, BlockLayer_3, BlockLayer_4, BlockLayer_5, BlockLayer_6, BlockLayer_7, JSONAndWater, JSONAndSnowLayer, TransparentCube, SurfaceLayer, JSON, Empty, Cube, Transparent, Liquid, TopSoil, CrossAndSnowlayer, CrossAndSnowlayer_2, CrossAndSnowlayer_3, CrossAndSnowlayer_4, SidesAndBase }
}
