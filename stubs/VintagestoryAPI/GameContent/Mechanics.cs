// Stand-in for the base game's mechanical power: blocks that connect to a power network, the block
// entity behavior that joins one, the network itself (it turns at a speed), and the multiblock part
// that points at its principal block.
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent.Mechanics
{
    public interface IMechanicalPowerBlock
    {
        bool HasMechPowerConnectorAt(IWorldAccessor world, BlockPos pos, BlockFacing face, BlockMPBase forBlock);
        void DidConnectAt(IWorldAccessor world, BlockPos pos, BlockFacing face);
    }

    public abstract class BlockMPBase : Block, IMechanicalPowerBlock
    {
        public abstract bool HasMechPowerConnectorAt(IWorldAccessor world, BlockPos pos, BlockFacing face, BlockMPBase forBlock);
        public abstract void DidConnectAt(IWorldAccessor world, BlockPos pos, BlockFacing face);

        /// <summary>After placing: joins the network of the neighbour it was connected to, if that one has one.</summary>
        public virtual void WasPlaced(IWorldAccessor world, BlockPos ownPos, BlockFacing connectedOnFacing)
        {
            if (connectedOnFacing == null) return;
            var neighbour = world.BlockAccessor.GetBlockEntity(ownPos.AddCopy(connectedOnFacing))?.GetBehavior<BEBehaviorMPBase>();
            if (neighbour?.Network != null) world.BlockAccessor.GetBlockEntity(ownPos)?.GetBehavior<BEBehaviorMPBase>()?.JoinNetwork(neighbour.Network);
        }
    }

    /// <summary>Angled gears; their facings are the letters of the "orientation" variant.</summary>
    public class BlockAngledGears : BlockMPBase
    {
        public BlockFacing[] Facings
        {
            get
            {
                Variant.TryGetValue("orientation", out var letters);
                var facings = new List<BlockFacing>();
                foreach (char c in letters ?? "") if (BlockFacing.FromFirstLetter(c) is { } f) facings.Add(f);
                return facings.ToArray();
            }
        }

        public override bool HasMechPowerConnectorAt(IWorldAccessor world, BlockPos pos, BlockFacing face, BlockMPBase forBlock) => System.Array.IndexOf(Facings, face) >= 0;
        public override void DidConnectAt(IWorldAccessor world, BlockPos pos, BlockFacing face) { }
    }

    /// <summary>Members turning together at one speed.</summary>
    public class MechanicalNetwork
    {
        public long NetworkId;
        public float Speed;
        public float clientSpeed;
        public readonly List<BEBehaviorMPBase> Members = new List<BEBehaviorMPBase>();

        public float TotalResistance
        {
            get { float total = 0; foreach (var member in Members) total += member.GetResistance(); return total; }
        }
    }

    public class BEBehaviorMPBase : BlockEntityBehavior
    {
        public MechanicalNetwork Network;
        public float GearedRatio = 1;
        public int[] AxisSign = { 1, 0, 0 };

        public BEBehaviorMPBase(BlockEntity blockentity) : base(blockentity) { }

        public virtual float GetResistance() => 0;

        /// <summary>Leaves the old network and joins the given one.</summary>
        public virtual void JoinNetwork(MechanicalNetwork network)
        {
            Network?.Members.Remove(this);
            Network = network;
            network?.Members.Add(this);
        }

        public virtual void LeaveNetwork() => JoinNetwork(null);
    }

    /// <summary>The block entity of a multiblock's extra part: Principal is the position of the main block.</summary>
    public class BEMPMultiblock : BlockEntity
    {
        BlockPos principal;

        public BlockPos Principal
        {
            get => principal;
            set { principal = value; MarkDirty(); }
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            if (principal == null) return;
            tree.SetInt("cx", principal.X);
            tree.SetInt("cy", principal.Y);
            tree.SetInt("cz", principal.Z);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            principal = tree.HasAttribute("cx") ? new BlockPos(tree.GetInt("cx"), tree.GetInt("cy"), tree.GetInt("cz")) : null;
        }
    }

    public class BlockLargeGear3m : Block { }
}
