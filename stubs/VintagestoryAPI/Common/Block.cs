// Stand-in for the engine's Block and BlockBehavior: placing, breaking, picking and the block's name and info.
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public partial class Block : CollectibleObject
    {
        public int BlockId { get => Id; set => Id = value; }
        public string EntityClass;
        public BlockBehavior[] BlockBehaviors = new BlockBehavior[0];
        public override EnumItemClass ItemClass => EnumItemClass.Block;

        public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
        {
            if (!CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;
            return DoPlaceBlock(world, byPlayer, blockSel, itemstack);
        }

        public virtual bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode)
        {
            if (world.BlockAccessor.GetBlockId(blockSel.Position) != 0) { failureCode = "notreplaceable"; return false; }
            foreach (var behavior in BlockBehaviors)
            {
                var handled = EnumHandling.PassThrough;
                if (!behavior.CanPlaceBlock(world, byPlayer, blockSel, ref handled, ref failureCode)) return false;
                if (handled == EnumHandling.PreventSubsequent) break;
            }
            return true;
        }

        /// <summary>Behaviors that handle the placement decide it; otherwise the block is set here.</summary>
        public virtual bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            bool result = true, preventDefault = false;
            foreach (var behavior in BlockBehaviors)
            {
                var handled = EnumHandling.PassThrough;
                bool placed = behavior.DoPlaceBlock(world, byPlayer, blockSel, byItemStack, ref handled);
                if (handled != EnumHandling.PassThrough) { result &= placed; preventDefault = true; }
                if (handled == EnumHandling.PreventSubsequent) return result;
            }
            if (preventDefault) return result;
            world.BlockAccessor.SetBlock(BlockId, blockSel.Position, byItemStack);
            return true;
        }

        public virtual void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack byItemStack = null)
        {
            foreach (var behavior in BlockBehaviors)
            {
                var handled = EnumHandling.PassThrough;
                behavior.OnBlockPlaced(world, blockPos, ref handled);
                if (handled == EnumHandling.PreventSubsequent) return;
            }
            if (EntityClass != null) world.BlockAccessor.SpawnBlockEntity(EntityClass, blockPos, byItemStack);
        }

        /// <summary>Runs the behaviors, then drops what GetDrops gives and clears the position.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            bool preventDefault = false;
            foreach (var behavior in BlockBehaviors)
            {
                var handled = EnumHandling.PassThrough;
                behavior.OnBlockBroken(world, pos, byPlayer, ref handled);
                if (handled == EnumHandling.PreventDefault) preventDefault = true;
                if (handled == EnumHandling.PreventSubsequent) return;
            }
            if (preventDefault) return;
            world.BlockAccessor.GetBlockEntity(pos)?.OnBlockBroken(byPlayer);
            if (world.Side == EnumAppSide.Server)
            {
                foreach (var drop in GetDrops(world, pos, byPlayer, dropQuantityMultiplier) ?? new ItemStack[0])
                {
                    world.SpawnItemEntity(drop, new Vec3d(pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5));
                }
            }
            world.BlockAccessor.SetBlock(0, pos);
        }

        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
            => new[] { new ItemStack(this) };

        public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            foreach (var behavior in BlockBehaviors)
            {
                var handled = EnumHandling.PassThrough;
                behavior.OnBlockRemoved(world, pos, ref handled);
                if (handled == EnumHandling.PreventSubsequent) return;
            }
            if (EntityClass != null) world.BlockAccessor.RemoveBlockEntity(pos);
        }

        /// <summary>The stack a pick-block gives: the last stack a behavior returns, else one of this block.</summary>
        public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
        {
            ItemStack stack = null;
            foreach (var behavior in BlockBehaviors)
            {
                var handled = EnumHandling.PassThrough;
                stack = behavior.OnPickBlock(world, pos, ref handled) ?? stack;
                if (handled == EnumHandling.PreventSubsequent) break;
            }
            return stack ?? new ItemStack(this);
        }

        public virtual string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
        {
            var sb = new StringBuilder(GetHeldItemName(new ItemStack(this)));
            foreach (var behavior in BlockBehaviors) behavior.GetPlacedBlockName(sb, world, pos);
            return sb.ToString();
        }

        /// <summary>The block info text: the block entity's lines, then each behavior's text.</summary>
        public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        {
            var sb = new StringBuilder();
            world.BlockAccessor.GetBlockEntity(pos)?.GetBlockInfo(forPlayer, sb);
            foreach (var behavior in BlockBehaviors) sb.Append(behavior.GetPlacedBlockInfo(world, pos, forPlayer));
            return sb.ToString();
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            foreach (var behavior in BlockBehaviors) dsc.Append(behavior.GetHeldBlockInfo(world, inSlot));
        }

        public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
        public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) { }
        /// <summary>How easily another block replaces this one (air 9999; above 6000 counts as free space).</summary>
        public int Replaceable;
        public System.Collections.Generic.Dictionary<string, Vintagestory.API.Client.CompositeTexture> Textures = new System.Collections.Generic.Dictionary<string, Vintagestory.API.Client.CompositeTexture>();
        public CompositeShape Shape;
        public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos) { }
        /// <summary>Which faces (by BlockFacing.Index) are solid: all six by default.</summary>
        public bool[] SideSolid = { true, true, true, true, true, true };

        public virtual bool CanAttachBlockAt(IBlockAccessor blockAccessor, Block block, BlockPos pos, BlockFacing blockFace, Cuboidi attachmentArea = null) => SideSolid[blockFace.Index];

        /// <summary>This block's code with one variant part changed, or null when the code has no such part.</summary>
        public AssetLocation CodeWithVariant(string type, string value)
        {
            if (!Variant.TryGetValue(type, out var current)) return null;
            var parts = Code.Path.Split('-');
            int at = System.Array.LastIndexOf(parts, current);
            if (at < 0) return null;
            parts[at] = value;
            return new AssetLocation(Code.Domain, string.Join("-", parts));
        }

        /// <summary>The horizontal facing toward the player, then its opposite.</summary>
        public static BlockFacing[] SuggestedHVOrientation(IPlayer byPlayer, BlockSelection blockSel)
        {
            var player = byPlayer?.Entity?.Pos;
            var pos = blockSel.Position;
            double dx = (player?.X ?? pos.X + 0.5) - (pos.X + 0.5), dz = (player?.Z ?? pos.Z + 0.5) - (pos.Z + 0.5);
            var facing = System.Math.Abs(dx) > System.Math.Abs(dz) ? (dx > 0 ? BlockFacing.EAST : BlockFacing.WEST) : (dz > 0 ? BlockFacing.SOUTH : BlockFacing.NORTH);
            return new[] { facing, facing.Opposite };
        }

        /// <summary>Particles the block gives off on the client, from its JSON.</summary>
        public AdvancedParticleProperties[] ParticleProperties;

        public virtual bool ShouldReceiveClientParticleTicks(IWorldAccessor world, IPlayer byPlayer, BlockPos pos, out bool isWindAffected)
        {
            isWindAffected = false;
            return ParticleProperties != null && ParticleProperties.Length > 0;
        }

        public virtual void OnAsyncClientParticleTick(IAsyncParticleManager manager, BlockPos pos, float windAffectednessAtPos, float secondsTicking)
        {
            foreach (var particles in ParticleProperties ?? new AdvancedParticleProperties[0])
            {
                particles.basePos.Set(pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5);
                manager.Spawn(particles);
            }
        }

        /// <summary>A full cube unless the type says otherwise.</summary>
        public Cuboidf[] CollisionBoxes = { new Cuboidf(0, 0, 0, 1, 1, 1) };
        public float Resistance = 2f;
        public EnumMatterState MatterState = EnumMatterState.Solid;

        public virtual bool IsLiquid() => MatterState == EnumMatterState.Liquid;

        /// <summary>Air (or a block at least as replaceable as the other) gives way to the other block.</summary>
        public virtual bool IsReplacableBy(Block block) => BlockId == 0 || Replaceable >= 6000 && Replaceable > block.Replaceable || IsLiquid() && block.IsLiquid();
    }

    public abstract class BlockBehavior : CollectibleBehavior
    {
        public Block block;

        protected BlockBehavior(Block block) : base(block) { this.block = block; }

        public virtual void GetPlacedBlockName(StringBuilder sb, IWorldAccessor world, BlockPos pos) { }
        public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer) => "";
        public virtual string GetHeldBlockInfo(IWorldAccessor world, ItemSlot inSlot) => "";
        public virtual bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling, ref string failureCode) => true;
        public virtual bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack, ref EnumHandling handling) => false;
        public virtual void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ref EnumHandling handling) { }
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, ref EnumHandling handling) { }
        public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos, ref EnumHandling handling) { }

        /// <summary>By default a stack of this block, which a later behavior may change.</summary>
        public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos, ref EnumHandling handling) => new ItemStack(block);
    }
}
