/*
 * Makes the panning machine a consumer on a mechanical power network. While it is part of a
 * network it caps that network's speed. It also sets the axis direction used to draw its turning
 * parts from the block's "side" variant. Resistance comes from the mod config, falling back to
 * 0.085 when no config is loaded.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;

namespace PanningMachine
{
    internal class BEBehaviorPanningMachine : BEBehaviorMPBase
    {
        public BEBehaviorPanningMachine(BlockEntity blockentity) : base(blockentity)
        {
        }

        public override float GetResistance()
        {
            return PanningMachineModSystem.Config?.MechanicalResistance ?? 0.085f;
        }

        public override void JoinNetwork(MechanicalNetwork network)
        {
            base.JoinNetwork(network);

            // The product of speed, GearedRatio and 1.6 is kept at or below 1 by dividing it out.
            // For example, speed 1 with GearedRatio 1 gives 1.6, so both speeds become 0.625. A
            // null network gives 0 and leaves everything unchanged.
            float gearedRatio = network == null ? 0 : MathF.Abs(network.Speed * GearedRatio) * 1.6f;
            if (gearedRatio > 1f)
            {
                network!.Speed /= gearedRatio;
                network!.clientSpeed /= gearedRatio;
            }
        }

        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
        {
            base.OnTesselation(mesher, tesselator);

            int[] axisSign;
            switch (BlockFacing.FromCode(Block.Variant["side"])!.Index)
            {
                // North and south facings turn about the X axis and east and west facings turn
                // about the Z axis, each with sign -1.
                case 0: // BlockFacing.indexNORTH 
                    axisSign = new int[] { -1, 0, 0 };
                    break;
                case 1: // BlockFacing.indexEAST
                    axisSign = new int[] { 0, 0, -1 };
                    break;
                case 2: // BlockFacing.indexSOUTH
                    axisSign = new int[] { -1, 0, 0 };
                    break;
                case 3: // BlockFacing.indexWEST
                    axisSign = new int[] { 0, 0, -1 };
                    break;
                default: // Should Not Occur
                    axisSign = new int[] { -1, 0, 0 };
                    break;
            }

            AxisSign = axisSign;
            // Returns true after the base mesh and AxisSign are set up.
            return true;
        }
    }
}
