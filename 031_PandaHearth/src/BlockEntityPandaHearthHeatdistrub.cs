using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace PandaHearth
{
    /// <summary>
    /// Heat distributor: passes on the heat of the fire beneath it to the blocks around it.
    /// </summary>
    public class BlockEntityPandaHearthHeatdistrub : BlockEntity
    {
        private const float DEGREES_PER_HEAT = 30f;

        /// <summary>
        /// Output in degrees: the heat strength of the heat source directly below, 30 degrees per
        /// point, and never below 20.
        /// </summary>
        public float GetThermalOutput()
        {
            BlockPos below = Pos.DownCopy(1);
            if (Api.World.BlockAccessor.GetBlockEntity(below) is not IHeatSource source) return 20f;
            return Math.Max(20f, source.GetHeatStrength(Api.World, below, Pos) * DEGREES_PER_HEAT);
        }
    }
}
