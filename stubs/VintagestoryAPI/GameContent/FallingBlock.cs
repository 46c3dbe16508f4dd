// Stand-in for the base game's falling block entity: carries a block and its block entity's tree down until it lands.
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class EntityBlockFalling : Entity
    {
        public Block Block;
        public BlockPos initialPos;
        public TreeAttribute blockEntityAttributes;
        public AssetLocation fallSound;
        public float impactDamageMul, dustIntensity;
        public bool canFallSideways;
        public float maxSpawnHeightForParticles = 1;
        /// <summary>Whether the block at the start position is removed when the fall begins.</summary>
        public bool DoRemoveBlock = true;
        long listenerId;

        /// <summary>Takes a snapshot of the block entity's tree as it is now.</summary>
        public EntityBlockFalling(Block block, BlockEntity blockEntity, BlockPos initialPos, AssetLocation fallSound, float impactDamageMul, bool canFallSideways, float dustIntensity)
        {
            Code = new AssetLocation("blockfalling");
            Block = block;
            this.initialPos = initialPos.Copy();
            this.fallSound = fallSound;
            this.impactDamageMul = impactDamageMul;
            this.canFallSideways = canFallSideways;
            this.dustIntensity = dustIntensity;
            if (blockEntity != null)
            {
                blockEntityAttributes = new TreeAttribute();
                blockEntity.ToTreeAttributes(blockEntityAttributes);
            }
            Pos.SetPos(initialPos.X + 0.5, initialPos.Y, initialPos.Z + 0.5);
            ServerPos.SetPos(Pos.X, Pos.Y, Pos.Z);
        }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (api.Side != EnumAppSide.Server) return;
            if (DoRemoveBlock) api.World.BlockAccessor.SetBlock(0, initialPos);
            listenerId = api.Event.RegisterGameTickListener(OnFallTick, 50);
        }

        /// <summary>Drops one block a tick while the block below is free space (ground at y 0).</summary>
        void OnFallTick(float dt)
        {
            var accessor = World.BlockAccessor;
            var pos = new BlockPos(initialPos.X, (int)System.Math.Round(Pos.Y), initialPos.Z);
            var below = pos.DownCopy();
            if (below.Y >= 1 && accessor.GetBlock(below).Replaceable > 6000)
            {
                Pos.Y = ServerPos.Y = below.Y;
                return;
            }
            Api.Event.UnregisterGameTickListener(listenerId);
            Alive = false;
            Land(pos);
        }

        /// <summary>Lands on a block entity of the same block that takes the contents (its MergeWith(TreeAttribute)),
        /// else sets the block here with the carried tree.</summary>
        void Land(BlockPos pos)
        {
            var accessor = World.BlockAccessor;
            var beBelow = accessor.GetBlockEntity(pos.DownCopy());
            if (blockEntityAttributes != null && beBelow != null && accessor.GetBlock(pos.DownCopy()).Code == Block.Code)
            {
                var merge = beBelow.GetType().GetMethod("MergeWith", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(TreeAttribute) }, null);
                if (merge != null && (bool)merge.Invoke(beBelow, new object[] { blockEntityAttributes })) return;
            }
            if (accessor.GetBlock(pos).Replaceable <= 6000) return;
            accessor.SetBlock(Block.Id, pos);
            var be = accessor.GetBlockEntity(pos);
            if (be == null || blockEntityAttributes == null) return;
            blockEntityAttributes.SetInt("posx", pos.X);
            blockEntityAttributes.SetInt("posy", pos.Y);
            blockEntityAttributes.SetInt("posz", pos.Z);
            be.FromTreeAttributes(blockEntityAttributes, World);
            be.MarkDirty(true);
        }
    }
}
