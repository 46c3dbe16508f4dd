// Stand-in for the engine's container plumbing: a block's interfaces, right-clicking a block,
// stacks as bytes, inventory access and the attributes that stack comparison ignores.
using System.IO;
using System.Linq;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.API.Common
{
    /// <summary>A block entity that holds an inventory.</summary>
    public interface IBlockEntityContainer
    {
        IInventory Inventory { get; }
        string InventoryClassName { get; }
    }

    public partial class Block
    {
        /// <summary>The block itself or its block entity, when either implements T.</summary>
        public virtual T GetInterface<T>(IWorldAccessor world, BlockPos pos) where T : class
            => this as T ?? world.BlockAccessor.GetBlockEntity(pos) as T;

        /// <summary>A right-click on the placed block; by default the block entity handles it.</summary>
        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
            => world.BlockAccessor.GetBlockEntity(blockSel.Position)?.OnPlayerRightClick(byPlayer, blockSel) ?? false;
    }

    public abstract partial class BlockEntity
    {
        public virtual bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel) => false;
    }

    public abstract partial class CollectibleObject
    {
        /// <summary>The collectible itself or its first behavior that implements T.</summary>
        public T GetCollectibleInterface<T>() where T : class
            => this as T ?? CollectibleBehaviors.OfType<T>().FirstOrDefault();
    }

    public partial class ItemStack
    {
        /// <summary>The stack as bytes: class, id, size and attributes.</summary>
        public byte[] ToBytes()
        {
            using var ms = new MemoryStream();
            using var writer = new BinaryWriter(ms);
            writer.Write((int)Class);
            writer.Write(Id);
            writer.Write(StackSize);
            writer.Write(Attributes.ToString());
            writer.Flush();
            return ms.ToArray();
        }
    }

    public abstract partial class InventoryBase
    {
        public virtual bool CanPlayerAccess(IPlayer player, EntityPos position) => true;

        /// <summary>Points every stack at the given world's blocks and items.</summary>
        public void ResolveBlocksOrItems(IWorldAccessor world)
        {
            foreach (var slot in this) slot.Itemstack?.ResolveBlockOrItem(world);
        }
    }
}

namespace Vintagestory.API.Datastructures
{
    public partial class TreeAttribute
    {
        public void Clear() => attributes.Clear();
    }
}
