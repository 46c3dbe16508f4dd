// Stand-in for the engine's Block and BlockBehavior: placing, breaking, picking and the block's name and info.
using System;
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
            => Drops == null ? new[] { new ItemStack(this) } : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(Drops, d => d.Resolve(world, "drops of " + Code)), d => d.ResolvedItemstack.Clone()));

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

        /// <summary>The light the block gives, as hue, saturation, value.</summary>
        public byte[] LightHsv = new byte[3];

        public virtual byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null) => LightHsv;

        /// <summary>The extra cost for a creature to path through this block; 0 for none.</summary>
        public virtual float GetTraversalCost(BlockPos pos, EnumAICreatureType creatureType) => 0;

        public T GetBlockEntity<T>(BlockPos position) where T : BlockEntity => api?.World.BlockAccessor.GetBlockEntity(position) as T;

        /// <summary>The hints shown while looking at the placed block.</summary>
        public virtual Vintagestory.API.Client.WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
            => new Vintagestory.API.Client.WorldInteraction[0];

        /// <summary>A block next to this one changed.</summary>
        public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibPos) { }

        /// <summary>What breaking the block drops, from its "drops" JSON; null drops the block itself.</summary>
        public BlockDropItemStack[] Drops;

        public BlockEntityBehaviorType[] BlockEntityBehaviors = new BlockEntityBehaviorType[0];

        /// <summary>An entity bumped into the placed block (isImpact: it landed or hit it).</summary>
        public virtual void OnEntityCollide(IWorldAccessor world, Vintagestory.API.Common.Entities.Entity entity, BlockPos pos, BlockFacing facing, Vec3d collideSpeed, bool isImpact) { }

        /// <summary>Mining progress: the resistance left after this step.</summary>
        public virtual float OnGettingBroken(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter)
            => remainingResistance - dt;

        public BlockSounds Sounds = new BlockSounds();

        /// <summary>Boxes, relative to the block's corner, that entities collide with; null for none.</summary>
        public Cuboidf[] CollisionBoxes = { Cuboidf.Default() };

        /// <summary>
        /// Right-click on the placed block: the behaviors that handle it decide; unless one prevents the default, the block
        /// entity handles it too. True when it was handled (then step and stop follow).
        /// </summary>
        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            bool result = false, preventDefault = false;
            foreach (var behavior in BlockBehaviors)
            {
                var handled = EnumHandling.PassThrough;
                bool used = behavior.OnBlockInteractStart(world, byPlayer, blockSel, ref handled);
                if (handled != EnumHandling.PassThrough) result = used;
                if (handled == EnumHandling.PreventDefault || handled == EnumHandling.PreventSubsequent) preventDefault = true;
                if (handled == EnumHandling.PreventSubsequent) break;
            }
            if (preventDefault) return result;
            return (world.BlockAccessor.GetBlockEntity(blockSel.Position)?.OnPlayerRightClick(byPlayer, blockSel) ?? false) || result;
        }
        public CompositeShape Shape;
        /// <summary>Which faces are solid, by BlockFacing index; all six unless the JSON says otherwise.</summary>
        public bool[] SideSolid = { true, true, true, true, true, true };

        public virtual bool CanAttachBlockAt(IBlockAccessor blockAccessor, Block block, BlockPos pos, BlockFacing blockFace, Cuboidi attachmentArea = null) => SideSolid[blockFace.Index];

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

        public float Resistance = 2f;
        public EnumMatterState MatterState = EnumMatterState.Solid;
        /// <summary>9999 for air: from 6000 up, a block may be placed over this one.</summary>
        public int Replaceable;

        public virtual bool IsLiquid() => MatterState == EnumMatterState.Liquid;

        /// <summary>Air (or a block at least as replaceable as the other) gives way to the other block.</summary>
        public virtual bool IsReplacableBy(Block block) => BlockId == 0 || Replaceable >= 6000 && Replaceable > block.Replaceable || IsLiquid() && block.IsLiquid();
        public System.Collections.Generic.Dictionary<string, Vintagestory.API.Client.CompositeTexture> Textures = new System.Collections.Generic.Dictionary<string, Vintagestory.API.Client.CompositeTexture>();

        public EnumBlockMaterial BlockMaterial;
        public EnumDrawType DrawType = EnumDrawType.Cube;

        /// <summary>Air has no boxes; other blocks have their collision boxes (a full cube by default).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => Id == 0 ? null : CollisionBoxes;

        /// <summary>How well a face keeps a room sealed: 0 for what is not a full cube; for a cube, sound 10 and heat -1 for earth and stone, else 1.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual int GetRetention(BlockPos pos, BlockFacing facing, EnumRetentionType type)
        {
            if (Id == 0 || DrawType != EnumDrawType.Cube) return 0;
            if (type == EnumRetentionType.Sound) return 10;
            return BlockMaterial is EnumBlockMaterial.Soil or EnumBlockMaterial.Stone or EnumBlockMaterial.Ore or EnumBlockMaterial.Ceramic ? -1 : 1;
        }

        public Cuboidf[] SelectionBoxes;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => Id == 0 ? null : SelectionBoxes ?? CollisionBoxes;

        /// <summary>Whether the given block may hang on, or stand on, this block's face: a full cube's faces carry anything.</summary>
        public virtual bool CanAttachBlockAt(IBlockAccessor blockAccessor, Block block, BlockPos pos, BlockFacing blockFace) => Id != 0 && DrawType == EnumDrawType.Cube;


        /// <summary>A dash-separated part of the code, counted from the right.</summary>
        public string LastCodePart(int posFromRight = 0)
        {
            var parts = Code.Path.Split('-');
            return posFromRight < parts.Length ? parts[parts.Length - 1 - posFromRight] : null;
        }

        /// <summary>The code with its last parts replaced by the given ones.</summary>
        public AssetLocation CodeWithParts(params string[] components)
        {
            var parts = Code.Path.Split('-');
            Array.Copy(components, 0, parts, parts.Length - components.Length, components.Length);
            return new AssetLocation(Code.Domain, string.Join("-", parts));
        }

        /// <summary>The code with one variant's value swapped for another.</summary>
        public AssetLocation CodeWithVariant(string type, string value)
        {
            var parts = Code.Path.Split('-');
            int index = Variant.TryGetValue(type, out var current) ? Array.LastIndexOf(parts, current) : -1;
            if (index < 0) return Code.Clone();
            parts[index] = value;
            return new AssetLocation(Code.Domain, string.Join("-", parts));
        }

        /// <summary>The horizontal face toward the player, then up or down by where the block face was clicked.</summary>
        public static BlockFacing[] SuggestedHVOrientation(IPlayer byPlayer, BlockSelection blockSel)
        {
            var entity = byPlayer?.Entity;
            BlockFacing horizontal = BlockFacing.NORTH;
            if (entity != null)
            {
                double dx = entity.Pos.X - (blockSel.Position.X + 0.5), dz = entity.Pos.Z - (blockSel.Position.Z + 0.5);
                horizontal = Math.Abs(dx) > Math.Abs(dz) ? (dx > 0 ? BlockFacing.EAST : BlockFacing.WEST) : (dz > 0 ? BlockFacing.SOUTH : BlockFacing.NORTH);
            }
            return new[] { horizontal, blockSel.HitPosition != null && blockSel.HitPosition.Y < 0.5 ? BlockFacing.DOWN : BlockFacing.UP };
        }
    }

    /// <summary>A block entity behavior named in a block's JSON, with its properties.</summary>
    public class BlockEntityBehaviorType
    {
        public string Name;
        public JsonObject properties;
    }

    public class BlockDropItemStack : JsonItemStack { }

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

        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) => false;
    }
}
